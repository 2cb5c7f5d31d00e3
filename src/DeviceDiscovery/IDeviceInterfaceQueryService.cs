/*
 * Queries devices into an observable collection, with an optional predicate that narrows the
 * result.
 */
using LinkTo.Model;
using System;

namespace LinkTo.DeviceDiscovery
{
    public interface IDeviceInterfaceQueryService
    {       
        ObservableDeviceCollection GetDevices(Func<Device, bool> filter = null);        
    }
}
