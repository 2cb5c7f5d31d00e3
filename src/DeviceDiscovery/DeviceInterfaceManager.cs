using LinkTo.Model;
using LinkTo.Services;
using Serilog;

namespace LinkTo.DeviceDiscovery;

/// <summary>
/// Keeps the devices that discovery reports, probes each for a reader and hands it on through DeviceAdded and
/// DeviceRemoved, raised on the caller's thread.
/// </summary>
public class DeviceInterfaceManager(IRfidReaderService rfidReaderService, ILogger logger) : IDeviceInterfaceManager, IDeviceInterfaceQueryService
{
    private readonly List<Device> _existingDevices = [];

    public event EventHandler<Device>? DeviceAdded;
    public event EventHandler<Device>? DeviceRemoved;

    public IEnumerable<Device> ExistingDevices => _existingDevices;

    /// <summary>
    /// Blocks until the probe has answered or timed out, so a reader present at start-up is Ready when this returns.
    /// The probe runs on the thread pool, so it needs nothing of the calling (UI) thread.
    /// </summary>
    public void NotifyDeviceAdded(IDeviceConnection deviceConnectionInfo)
    {
        Device device = new(deviceConnectionInfo.DeviceId)
                        {
                            HardwareDeviceId = deviceConnectionInfo.DeviceName,
                            Status = DeviceStatus.Initializing
                        };
        _existingDevices.Add(device);

        DeviceInfoMessage? deviceInfo = Task.Run(() => rfidReaderService.GetDeviceInfoAsync(device.DeviceId)).GetAwaiter().GetResult();
        if (deviceInfo == null)
        {
            logger.Information("No reader answered on {PortName}", device.DeviceId);
            device.Status = DeviceStatus.IncompatibleDevice;
        }
        else
        {
            logger.Information("Reader {DeviceName} {DeviceVersion} found on {PortName}", deviceInfo.DeviceName, deviceInfo.DeviceVersion, device.DeviceId);
            device.SupportedDevice = DeviceClass.RfidIncReader;
            device.Manufacturer = deviceInfo.DeviceName;
            device.SoftwareVersion = deviceInfo.DeviceVersion;
            device.Status = DeviceStatus.Ready;
        }

        DeviceAdded?.Invoke(this, device);
    }

    public void NotifyDeviceRemoved(IDeviceConnection deviceConnectionInfo)
    {
        Device? device = _existingDevices.FirstOrDefault(d => d.DeviceId == deviceConnectionInfo.DeviceId);
        if (device == null)
        {
            return;
        }

        device.Status = DeviceStatus.Disconnected;
        _existingDevices.Remove(device);
        DeviceRemoved?.Invoke(this, device);
    }

    public ObservableDeviceCollection GetDevices(Func<Device, bool>? filter = null)
    {
        return new ObservableDeviceCollection(_existingDevices.Where(filter ?? (_ => true)));
    }
}
