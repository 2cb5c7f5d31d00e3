/*
 * Contracts for an asynchronous configuration monitor and for reading RFID reader settings with a
 * change notification.
 */
using System;
using System.Threading.Tasks;

namespace LinkTo.Configuration
{
    public interface IConfigurationManager
    {
        Task MonitorAsync();
    }

    public interface IRfidReaderConfiguration
    {       
        RfidReaderConfiguration RfidReader { get; }

        event EventHandler ConfigurationChanged;
    }
}
