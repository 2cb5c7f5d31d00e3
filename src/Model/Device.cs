using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LinkTo.Model
{
    /// <summary>
    /// A device on a communications interface; DeviceId is the name it is opened by (the serial port).
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        private string _hardwareDeviceId = string.Empty;
        private string _manufacturer = string.Empty;
        private string _softwareVersion = string.Empty;
        private DeviceStatus _status;
        private DeviceClass _supportedDevice;

        public Device(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string HardwareDeviceId { get => _hardwareDeviceId; set => Set(ref _hardwareDeviceId, value); }

        public string Manufacturer { get => _manufacturer; set => Set(ref _manufacturer, value); }

        public string SoftwareVersion { get => _softwareVersion; set => Set(ref _softwareVersion, value); }

        public DeviceStatus Status { get => _status; set => Set(ref _status, value); }

        public DeviceClass SupportedDevice { get => _supportedDevice; set => Set(ref _supportedDevice, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    /// <summary>
    /// The text description of the communications interface eg serial port or USB
    /// </summary>
    public enum InterfaceType
    {
        /// <summary>
        /// Unknown interface type
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Serial interface
        /// </summary>
        Serial = 1,
        /// <summary>
        /// USB interface
        /// </summary>
        Usb = 2,
        /// <summary>
        /// Bluetooth interface
        /// </summary>
        Bluetooth = 3,
        /// <summary>
        /// Virtual interface
        /// </summary>
        Virtual = 4        
    }

    /// <summary>
    /// Device hardware type so we know how to communicate with the device
    /// </summary>
    public enum DeviceClass
    {
        /// <summary>
        /// Default
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// RFIDInc reader (http://www.rfidinc.com/)
        /// </summary>
        RfidIncReader = 1,
        /// <summary>
        /// Impinj reader (http://www.impinj.com/)
        /// </summary>
        ImpinjReader = 2        
    }

    /// <summary>
    /// The state of a device or of the service managing the devices.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// The numeric values are explicit, so adding a new status means appending a new number
        /// rather than renumbering existing members.
        /// </summary>
        PreInitialize = 0,
        Initializing = 1,
        /// <summary>
        /// Ready and Busy are the only statuses here that describe a device which is both connected
        /// and usable.
        /// </summary>
        Ready = 2,
        Busy = 3,
        Disconnected = 4,
        NotResponding = 5,
        Unknown = 6,
        /// <summary>
        /// InitializeFailed, IncompatibleDevice and ReconfigurationFailed are failure outcomes that
        /// are kept separate from Disconnected and NotResponding.
        /// </summary>
        InitializeFailed = 7,
        IncompatibleDevice = 8,
        /// <summary>
        /// Reconfiguring sits between Ready and either Ready again or ReconfigurationFailed when
        /// the settings change.
        /// </summary>
        Reconfiguring = 9,
        ReconfigurationFailed = 10
    }

    /// <summary>
    /// The mode in which a reader transfers scanned tags to target application.
    /// </summary>
    public enum TransferMode
    {
        /// <summary>
        /// Default, do nothing
        /// </summary>
        None = 0,
        /// <summary>
        /// Target tag read by reader copied onto clipboard.
        /// </summary>
        Clipboard = 1,
        /// <summary>
        /// Characters of target tag read by reader sent to foreground application.
        /// </summary>
        SendKeys = 2,
        /// <summary>
        /// Target tag transferred to named pipe.
        /// </summary>
        NamedPipe = 3
    }
}
