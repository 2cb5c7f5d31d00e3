using LinkTo.Configuration;
using LinkTo.Model;
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using LinkTo.DeviceDiscovery;
using Microsoft.Win32.SafeHandles;

namespace LinkTo.Services
{
    /// <summary>
    /// Service that defines methods to discover reader devices and interact with them.
    /// </summary>
    public interface IRfidReaderService
    {
        /// <summary>
        /// Raised when no reader is attached, so the tray can report that nothing is connected.
        /// </summary>
        event EventHandler<NoDevicesConnectedEventArgs> NoDevicesConnected;

        /// <summary>
        /// Notifies the service when a USB device has been added
        /// to the operating system.
        /// </summary>
        void DeviceAdded(Device device);

        /// <summary>
        /// Notifies the service when a USB device has been removed
        /// from the operating system.
        /// </summary>
        void DeviceRemoved(Device device);

        /// <summary>
        /// Returns whether the connection succeeded; when startReading is true, tag reading begins
        /// once the reader is connected.
        /// </summary>
        bool Connect(bool startReading);
        void Disconnect();
        void GetFirmwareVersion();

        /// <summary>
        /// Stream of parsed reader messages, such as scanned tags; subscribers receive the messages
        /// as the reader produces them.
        /// </summary>
        IObservable<IReaderMessage> ReadStream { get; }

        /// <summary>
        /// Queries the device on the named serial port for its identity information.
        /// </summary>
        Task<DeviceInfoMessage> GetDeviceInfoAsync(string portName);
    }

    /// <summary>
    /// A parsed reader message: a tag read, the device information or an acknowledgement.
    /// </summary>
    public interface IReaderMessage;

    public interface IRfidResponseParser
    {
        /// <summary>
        /// Turns one raw text response from a reader into a typed message.
        /// </summary>
        IReaderMessage ParseResponse(string response);
    }

    /// <summary>
    /// The sound played on each scan; each member except None names an embedded wav resource.
    /// </summary>
    public enum ScanSound
    {
        /// <summary>
        /// No sound
        /// </summary>
        None = 0,
        /// <summary>
        /// Resource Sounds.Blip.wav
        /// </summary>
        Blip = 1,
        /// <summary>
        /// Resource Sounds.Chirp.wav
        /// </summary>
        Chirp = 2,
        /// <summary>
        /// Resource Sounds.Discover.wav
        /// </summary>
        Discover = 3,
        /// <summary>
        /// Resource Sounds.EightBit.wav
        /// </summary>
        EightBit = 4,
        /// <summary>
        /// Resource Sounds.Monitor.wav
        /// </summary>
        Monitor = 5,
        /// <summary>
        /// Resource Sounds.Notify.wav
        /// </summary>
        Notify = 6,
        /// <summary>
        /// Resource Sounds.Squeek.wav
        /// </summary>
        Squeek = 7
    }
}
