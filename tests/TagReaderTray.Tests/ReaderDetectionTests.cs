/*
 * Joins DeviceInterfaceManager and RfidReaderService as App does, over pseudo-terminals that
 * answer like a reader or stay silent. A detected reader is probed, marked Ready and then sent the
 * scan commands. Its tags arrive on ReadStream in order. A port that cannot be opened, or never
 * answers, is marked IncompatibleDevice. NoDevicesConnected is raised when there is no device at
 * all. Its token is cancelled by the next device added.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using LinkTo;
using LinkTo.Configuration;
using LinkTo.DeviceDiscovery;
using LinkTo.Model;
using LinkTo.Services;
using Serilog;
using SimulatedReader;
using Xunit;

namespace TagReaderTray.Tests;

/// <summary>
/// The device-interface manager and the reader service joined as App joins them, on pseudo-terminal readers.
/// </summary>
public class ReaderDetectionTests
{
    private const string FirstTag = "E28011700000020012345678";
    private const string SecondTag = "E28011700000020087654321";

    /// <summary>
    /// 500 is the lowest ProbeTimeout allowed, so a probe of the silent port waits only half a
    /// second before giving up.
    /// </summary>
    private readonly ApplicationConfiguration _config = new() { ProbeTimeout = 500 };
    private readonly RfidReaderService _readerService;
    private readonly DeviceInterfaceManager _manager;
    private readonly List<Device> _added = [];
    private readonly List<NoDevicesConnectedEventArgs> _noDevices = [];

    public ReaderDetectionTests()
    {
        _config.RfidReader!.Power = 25;
        _readerService = new RfidReaderService(new RfidResponseParser(_config, Log.Logger), _config, Log.Logger);
        _manager = new DeviceInterfaceManager(_readerService, Log.Logger);
        // Handlers run in the order added, so the reader service learns of the device before
        // _added records it.
        _manager.DeviceAdded += (_, device) => _readerService.DeviceAdded(device);
        _manager.DeviceRemoved += (_, device) => _readerService.DeviceRemoved(device);
        _manager.DeviceAdded += (_, device) => _added.Add(device);
        _readerService.NoDevicesConnected += (_, e) => _noDevices.Add(e);
    }

    [Fact]
    public void ReaderIsDetectedAndScansTags()
    {
        using PseudoTerminalReader reader = PseudoTerminalReader.Reader("V3.7");
        _manager.NotifyDeviceAdded(new SerialDeviceConnection(reader.PortName));

        Device device = Assert.Single(_added);
        Assert.Equal((DeviceStatus.Ready, DeviceClass.RfidIncReader), (device.Status, device.SupportedDevice));
        Assert.Equal(("RFID Inc", "V3.7"), (device.Manufacturer, device.SoftwareVersion));
        Assert.Same(device, _manager.GetDevices(d => d.SupportedDevice == DeviceClass.RfidIncReader).Single());

        BlockingCollection<string> tags = [];
        using IDisposable subscription = _readerService.ReadStream.OfType<TagReadMessage>().Subscribe(m => tags.Add(m.TagId));
        try
        {
            Assert.True(_readerService.Connect(true));
            Assert.True(SpinWait.SpinUntil(() => reader.Commands.Contains("[S]"), 5000));
            // These are the last five commands Connect sends; [S] is what makes the simulated
            // reader start sending presented tags.
            Assert.Equal(["[16G]", "[16250]", "[83]", "[TID1]", "[S]"], reader.Commands.TakeLast(5));

            reader.PresentTag(FirstTag);
            // Tags are taken one at a time, so the second tag is presented only after the first
            // has arrived.
            Assert.True(tags.TryTake(out string? first, 5000));
            reader.PresentTag(SecondTag);
            Assert.True(tags.TryTake(out string? second, 5000));
            Assert.Equal((FirstTag, SecondTag), (first, second));
        }
        finally
        {
            _readerService.Disconnect();
        }
    }

    [Fact]
    public void APortThatCannotBeOpenedIsNoReader()
    {
        _manager.NotifyDeviceAdded(new SerialDeviceConnection("/dev/ttyNoSuchReader"));

        // The probe gets no answer from a port that does not exist, just as from one that answers
        // nothing.
        Assert.Equal(DeviceStatus.IncompatibleDevice, Assert.Single(_added).Status);
    }

    [Fact]
    public void SilentPortIsNoReaderAndLastRemovalReportsNoDevices()
    {
        using PseudoTerminalReader silent = PseudoTerminalReader.Silent();
        using PseudoTerminalReader reader = PseudoTerminalReader.Reader();
        SerialDeviceConnection silentConnection = new(silent.PortName);
        SerialDeviceConnection readerConnection = new(reader.PortName);

        Assert.False(_readerService.Connect(true));
        // Connect with no device at all fails and raises NoDevicesConnected exactly once.
        CancellationToken noReader = Assert.Single(_noDevices).CancellationToken;
        _manager.NotifyDeviceAdded(silentConnection);
        Assert.True(noReader.IsCancellationRequested);
        Assert.Equal(DeviceStatus.IncompatibleDevice, Assert.Single(_added).Status);
        // Connect still fails with only an incompatible device, but raises no second
        // NoDevicesConnected, as the count below shows.
        Assert.False(_readerService.Connect(true));

        _manager.NotifyDeviceAdded(readerConnection);
        _manager.NotifyDeviceRemoved(silentConnection);
        // Removing the silent port leaves the reader, so nothing new is raised.
        Assert.Single(_noDevices);

        _manager.NotifyDeviceRemoved(readerConnection);
        Assert.Equal(DeviceStatus.Disconnected, _added[1].Status);
        Assert.Empty(_manager.GetDevices());
        // Removing the last device raises a second NoDevicesConnected with a fresh token. Any
        // device added next, even an incompatible one, cancels it.
        CancellationToken noDevice = _noDevices[1].CancellationToken;
        Assert.False(noDevice.IsCancellationRequested);

        _manager.NotifyDeviceAdded(silentConnection);
        Assert.True(noDevice.IsCancellationRequested);
    }
}
