using System.Collections.ObjectModel;

namespace LinkTo.Model;

/// <summary>
/// The devices that a query returns.
/// </summary>
public class ObservableDeviceCollection(IEnumerable<Device> devices) : ObservableCollection<Device>(devices);
