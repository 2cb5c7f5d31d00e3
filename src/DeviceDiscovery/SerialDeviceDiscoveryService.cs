/*
 * Finds USB serial ports and reports each one added or removed to the device interface manager.
 * Start creates a hidden WPF window so a hook can receive Windows device-change messages. It then
 * enumerates the USB COM ports already present through WMI and announces them along the same add
 * path. Arrival and removal broadcasts for port-type devices then add or remove ports. A
 * dictionary keyed by port name keeps each announced connection, so removal hands the same
 * instance back to the manager. Start needs an STA thread, because it creates a window, and hook
 * callbacks then run on that same thread.
 */
using LinkTo.Configuration;
using Serilog;
using Serilog.Context;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace LinkTo.DeviceDiscovery;

public class SerialDeviceDiscoveryService(IDeviceInterfaceManager deviceInterfaceManager, ApplicationConfiguration config, ILogger logger) : IDeviceDiscoveryService
{
    /// <summary>
    /// Win32 device-change message and event codes that the hook filters on.
    /// </summary>
    private const int WM_DEVICECHANGE      = 0x0219;
    private const int DBT_DEVICEARRIVAL    = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_PORT      = 0x0003;

    /// <summary>
    /// Uses the default case-sensitive comparer, and Add throws on a repeated port name, which the
    /// catch in OnSerialDeviceAdded logs.
    /// </summary>
    private readonly Dictionary<string, SerialDeviceConnection> _portNameToConnectionMapping = [];

    public void Start()
    {
        // EnsureHandle creates the native window handle without showing the window, which is all
        // the hook needs.
        HwndSource? source = HwndSource.FromHwnd(new WindowInteropHelper(new InvisibleWpfWindow()).EnsureHandle());
        source?.AddHook(new HwndSourceHook(WndProc));

        // Ports plugged in before start-up send no arrival message, so they are announced here
        // instead.
        foreach(SerialDeviceDetails serialDevice in GetUsbComPorts())
        {
            OnSerialDeviceAdded(serialDevice.PortName);
        }

        logger.Information("Watching for Serial Device events");
    }

    private record SerialDeviceDetails(string PortName, string DeviceId);

    /// <summary>
    /// Always returns zero and never sets handled, so other hooks still receive every message.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if(msg != WM_DEVICECHANGE)
        {
            return IntPtr.Zero;
        }

        switch(wParam.ToInt32())
        {
            case DBT_DEVICEARRIVAL:
            case DBT_DEVICEREMOVECOMPLETE:
                // Only the common header is read first, to learn the device type before the same
                // buffer is read as the larger port structure.
                Dbt.DEV_BROADCAST_HDR hdr = new();
                Marshal.PtrToStructure(lParam, hdr);
                if(hdr.dbch_devicetype == DBT_DEVTYP_PORT)
                {
                    Dbt.DEV_BROADCAST_PORT_W port = new();
                    Marshal.PtrToStructure(lParam, port);
                    // The port name is a fixed UTF-16 buffer, so it is cut at the first NUL,
                    // turning "COM5\0\0…" into "COM5".
                    string deviceName = Encoding.Unicode.GetString(port.dbcp_name);
                    int     terminatorCharIndex = deviceName.IndexOf('\0');
                    if(terminatorCharIndex != -1)
                    {
                        deviceName = deviceName.Substring(0, terminatorCharIndex);
                    }

                    if(wParam.ToInt32() == DBT_DEVICEARRIVAL)
                    {
                        OnSerialDeviceAdded(deviceName);
                    }
                    else if(wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE)
                    {
                        OnSerialDeviceRemoved(deviceName);
                    }
                }

                break;
        }

        return IntPtr.Zero;
    }

    private void OnSerialDeviceAdded(string portName)
    {
        try
        {
            // Only serial attached USB devices
            if(!portName.StartsWith("COM"))
            {
                return;
            }

            // If a port name is specified then only connect to that port
            if(!string.IsNullOrEmpty(config.PortName) && !portName.Equals(config.PortName, StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Information("Ignoring device on port {PortName} given configured port {ConfigPortName}", portName, config.PortName);
                return;
            }

            logger.Verbose("Device added on port {PortName}", portName);
            using IDisposable logContext = LogContext.PushProperty("COMPort", portName);
            SerialDeviceConnection deviceConnection = new(portName);

            // Storing happens before notifying, so if Add throws on a duplicate the manager is not
            // told.
            _portNameToConnectionMapping.Add(portName, deviceConnection);
            deviceInterfaceManager.NotifyDeviceAdded(deviceConnection);
        }
        catch(Exception ex)
        {
            logger.Error(ex, "Error in OnSerialDeviceAdded");
        }
    }

    private void OnSerialDeviceRemoved(string portName)
    {
        // Ports that were filtered out or never added are ignored without logging.
        if(_portNameToConnectionMapping.TryGetValue(portName, out SerialDeviceConnection? deviceConnection))
        {
            logger.Verbose("Device removed from port {PortName}", portName);
            using IDisposable logContext = LogContext.PushProperty("COMPort", deviceConnection.DeviceId);
            _portNameToConnectionMapping.Remove(portName);
            deviceInterfaceManager.NotifyDeviceRemoved(deviceConnection);
        }
    }

    private IEnumerable<SerialDeviceDetails> GetUsbComPorts()
    {
        // Queries all PnP entities and keeps names containing both "USB" and "COM", then takes the
        // text inside the parentheses. For example, "USB Serial Device (COM3)" has "(COM" at index
        // 18, giving Substring(19, 24 − 18 − 2 = 4) = "COM3".
        IEnumerable<SerialDeviceDetails> devices = from System.Management.ManagementBaseObject device
                                                   in new System.Management.ManagementClass("Win32_PnPEntity").GetInstances()
                                                   let name = device.GetPropertyValue("Name")?.ToString() ?? string.Empty
                                                   where name.Contains("USB")
                                                      && name.Contains("COM")
                                                   let portName = name.Substring(name.IndexOf("(COM", StringComparison.Ordinal) + 1,
                                                                                 name.Length
                                                                               - name.IndexOf("(COM", StringComparison.Ordinal)
                                                                               - 2)
                                                   let deviceId = device.GetPropertyValue("DeviceID").ToString()
                                                   select new SerialDeviceDetails(portName, deviceId);

        // Count() runs the deferred WMI query here, and the caller's loop runs it again.
        logger.Information("Found {Count} USB COM devices", devices.Count());
        return devices;
    }

    /// <summary>
    /// A zero-size, minimized, borderless window kept out of the taskbar; it is never shown and
    /// exists only to own a message handle.
    /// </summary>
    private class InvisibleWpfWindow : Window
    {
        public InvisibleWpfWindow()
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
            Width = 0;
            Height = 0;
            WindowStyle = WindowStyle.None;
        }
    }
}
