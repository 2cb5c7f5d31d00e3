namespace LinkTo.DeviceDiscovery;

/// <summary>
/// A serial port, known by its port name.
/// </summary>
public class SerialDeviceConnection(string portName) : IDeviceConnection
{
    public string DeviceId { get; } = portName;

    public string DeviceName => DeviceId;

    public bool Equals(IDeviceConnection? other) => other != null && DeviceId == other.DeviceId;

    public override bool Equals(object? obj) => obj is IDeviceConnection other && Equals(other);

    public override int GetHashCode() => DeviceId.GetHashCode();
}
