/*
 * Drives an RFID reader over a serial port and publishes its parsed replies as an observable
 * stream. Device arrival and removal notifications keep a list of known devices. Connect(bool)
 * picks the first ready reader from that list, opens its port, configures power and beeper, and
 * can start a single tag read. Replies arrive through the serial event, pass through the response
 * parser and are pushed to ReadStream subscribers. When no reader is known, NoDevicesConnected
 * carries a token that is cancelled as soon as a device is added.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using LinkTo.Configuration;
using LinkTo.Model;
using Serilog;

namespace LinkTo.Services;

internal class RfidReaderService : IRfidReaderService
{
    private readonly ILogger _logger;
    private readonly IRfidResponseParser _responseParser;
    private readonly ApplicationConfiguration _config;

    private SerialPort? _serialPort;
    private readonly Subject<IReaderMessage> _dataReceived = new();
    /// <summary>
    /// Starts non-null so that the first Connect without devices can raise NoDevicesConnected. It
    /// is null between a device arriving and the next removal.
    /// </summary>
    private CancellationTokenSource? _noDevicesCancellationSource = new();
    private readonly List<Device> _existingDevices = new();
        
    public RfidReaderService(IRfidResponseParser responseParser,
        ApplicationConfiguration config, ILogger logger)
    {
        _responseParser = responseParser;
        _config = config;
        _logger = logger;
    }

    public void DeviceAdded(Device? device)
    {
        _existingDevices.Add(device);
        // Cancels the token handed out with the last NoDevicesConnected event so anyone waiting on
        // it can stop. It then drops the source, so Connect raises no further event until a
        // removal.
        _noDevicesCancellationSource?.Cancel();
        _noDevicesCancellationSource?.Dispose();
        _noDevicesCancellationSource = null;
    }

    public void DeviceRemoved(Device? device)
    {
        _existingDevices.Remove(device);
        // A fresh source is made on every removal, but the event fires only once the list is
        // empty.
        _noDevicesCancellationSource = new();
        if (_existingDevices.Count == 0)
        {
            NoDevicesConnected?.Invoke(this, new(){CancellationToken = _noDevicesCancellationSource.Token});
        }
    }

    public IObservable<IReaderMessage> ReadStream => _dataReceived;
    public event EventHandler<NoDevicesConnectedEventArgs> NoDevicesConnected;

    public bool Connect(bool startReading)
    {
        // Only devices of the RfidIncReader class with Ready status qualify, and the first match
        // in list order is used.
        var firstDevice = _existingDevices
            .Where(d => d.SupportedDevice == DeviceClass.RfidIncReader && d.Status == DeviceStatus.Ready)
            .Select(d => d.DeviceId)
            .FirstOrDefault();
        if (firstDevice == null)
        {
            var cancellationSource = _noDevicesCancellationSource;
            if (cancellationSource != null)
            {
                NoDevicesConnected?.Invoke(this, new NoDevicesConnectedEventArgs{CancellationToken = cancellationSource.Token});
            }
            return false;
        }

        var connected = Connect(firstDevice);
        if (connected && startReading)
        {
            // Tag ID reporting is switched on before the single read is requested.
            ReportTagId(true);
            SingleReport();
        }

        return connected;
    }

    public bool Connect(string portName)
    {
        if (_serialPort?.IsOpen ?? false)
            throw new InvalidOperationException("Port is already open");
            
        // Replaces any earlier port that is not open. The handler is attached before Open so that
        // replies to the setup commands below reach the parser.
        _serialPort = new SerialPort(portName)
        {
            BaudRate = 115200, Parity = Parity.None, DataBits = 8, StopBits = StopBits.One,
            ReceivedBytesThreshold = 1, Handshake = Handshake.None
        };
        _serialPort.DataReceived += SerialPort_DataReceived;
        try
        {
            _serialPort.Open();
            // Setup runs in a fixed order: enable power changes, set the configured power, then
            // silence the beeper. An exception from any of these steps, or from Open, returns
            // false.
            ToggleDbmChangeEnabled();
            SetDbm(_config.RfidReader.Power);
            EnableBeeper(false);
        }
        catch (Exception exc)
        {
            _logger.Error(exc, "Failed to connect to the reader");
            return false;
        }

        _logger.Information("Connected to port {PortName}", portName);
        return true;
    }

    public bool IsConnected => _serialPort?.IsOpen ?? false;

    public void SingleReport(int? timeoutInSeconds = null)
    {
        // The timeout is written as two digits, so 5 seconds sends [S05]. Without a timeout, [S]
        // is sent.
        var singleCommand = timeoutInSeconds != null ? $"[S{timeoutInSeconds.Value:00}]" : "[S]";
        SendCommand(singleCommand);
    }

    public void ReportTagId(bool enable)
    {
        SendCommand($"[TID{(enable ? 1 : 0)}]");
    }
    public void GetFirmwareVersion()
    {
        SendCommand("[I]");
    }

    private void GetDbm()
    {
        SendCommand("[15]");
    }

    private void EnableBeeper(bool enable)
    {
        SendCommand(enable ? "[73]" : "[83]");
    }

    private void ToggleDbmChangeEnabled()
    {
        SendCommand("[16G]");
    }

    private void SetDbm(float value)
    {
        // Values outside 21 to 30 are ignored and nothing is sent.
        if (value is < 21f or > 30f)
        {
            return;
        }

        // Power is sent in tenths as three digits, so 25 becomes [16250].
        SendCommand($"[16{value * 10:000}]");
    }

    public void Disconnect()
    {
        _logger.Information("Disconnected from port {PortName}", _serialPort?.PortName);
        _serialPort?.Dispose();
    }

    private void SendCommand(string command)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
            throw new InvalidOperationException("Port is not open");
        // WriteLine appends the port's NewLine, a line feed by default, after the command.
        _serialPort.WriteLine(command);
        _logger.Debug("Command {Command}", command);
    }

    private void SerialPort_DataReceived(object? sender, SerialDataReceivedEventArgs e)
    {
        if (sender is not SerialPort serialPort)
            return;
        // This event runs on a background thread. The pause lets the rest of a reply arrive before
        // ReadExisting takes everything buffered. Subscribers receive OnNext on this same thread.
        Thread.Sleep(250);
        var message = serialPort.ReadExisting();
          
        var response = _responseParser.ParseResponse(message);
        if (response == null)
            return;
          
        _dataReceived.OnNext(response);
    }

    public async Task<DeviceInfoMessage?> GetDeviceInfoAsync(string portName)
    {
        // Probes through a separate instance so this service's own port is untouched. If the port
        // cannot be opened, null is returned.
        var reader = new RfidReaderService(_responseParser, _config, _logger);
        if (!reader.Connect(portName))
            return null;
            
        List<DeviceInfoMessage> messages = new();
        reader.ReadStream.OfType<DeviceInfoMessage>().Subscribe(messages.Add);
        reader.GetFirmwareVersion();
        // Collects the replies that arrive within the probe timeout. The first device info message
        // is returned, or null if none came.
        await Task.Delay(_config.ProbeTimeout);
            
        reader.Disconnect();
        return messages.FirstOrDefault();
    }
}
