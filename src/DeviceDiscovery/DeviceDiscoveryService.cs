/*
 * Contracts for device discovery: a service that can be started, a manager that turns connection
 * notifications into Device added or removed events and lists existing devices, and a dispatcher
 * that runs actions on a known thread.
 */
using LinkTo.Configuration;
using System;
using System.Management;
using System.Threading.Tasks;
using LinkTo.Model;

namespace LinkTo.DeviceDiscovery
{
    /// <summary>
    /// Implementations define equality, so two separate connection objects can be treated as the
    /// same device.
    /// </summary>
    public interface IDeviceConnection : IEquatable<IDeviceConnection>
    {
        string DeviceId { get; }
        string DeviceName { get; }
    }

    public interface IDeviceInterfaceManager
    {
        event EventHandler<Model.Device> DeviceAdded;
        event EventHandler<Model.Device> DeviceRemoved;
        void NotifyDeviceAdded(IDeviceConnection deviceConnectionInfo);
        void NotifyDeviceRemoved(IDeviceConnection deviceConnectionInfo);
        System.Collections.Generic.IEnumerable<Device> ExistingDevices { get; }
    }

    public interface IDeviceDiscoveryService
    {
        void Start();
    }

    public interface IThreadDispatcher
    {
        Task ExecuteActionOnKnownThreadAsync(Action action);
        void ExecuteActionOnKnownThread(Action action);
    }
}
