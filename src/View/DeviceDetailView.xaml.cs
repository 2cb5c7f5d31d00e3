/*
 * Shows details of one connected device, preferring an RFID reader and falling back to any device
 * found. UpdateDeviceInfo runs once on init and then every two seconds, copying the device's
 * fields into the bound Device object. NoDevicesConnected is set both by that poll and by the
 * reader service's NoDevicesConnected event, so the next poll can overwrite an event's value.
 */
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using LinkTo.DeviceDiscovery;
using LinkTo.Model;
using LinkTo.Services;

namespace LinkTo.View;

public partial class DeviceDetailView : INotifyPropertyChanged
{
    private IDeviceInterfaceQueryService? _deviceInterface;
    private IRfidReaderService? _rfidReaderService;
    private CompositeDisposable? _subscriptions;
    private DispatcherTimer? timer;
    
    private bool _noDevicesConnected;
    public bool NoDevicesConnected
    {
        get => _noDevicesConnected;
        set
        {
            _noDevicesConnected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A single instance is updated in place by UpdateDeviceInfo and never replaced.
    /// </summary>
    public Device Device { get; set; } = new(string.Empty);

    public DeviceDetailView()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        _deviceInterface = App.Container.Resolve<IDeviceInterfaceQueryService>();
        _rfidReaderService = App.Container.Resolve<IRfidReaderService>();
        _subscriptions = new CompositeDisposable();

        _rfidReaderService.NoDevicesConnected += OnNoReadersAvailable;
        // Filled once right away, so the view does not wait two seconds for its first data.
        UpdateDeviceInfo();

        timer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromSeconds(2)
        };

        timer.Tick += Timer_Tick;
        timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        UpdateDeviceInfo();
    }

    private void UpdateDeviceInfo()
    {
        var deviceInfo = _deviceInterface!
            .GetDevices(d => d.SupportedDevice == DeviceClass.RfidIncReader)
            .FirstOrDefault();

        // No RFID reader found, use any device available
        if (deviceInfo == null)
        {
            deviceInfo = _deviceInterface!
                .GetDevices(_ => true)
                .FirstOrDefault();
        }

        // Without a device every field falls back to an empty string or Unknown, so the display is
        // cleared and not left stale.
        Device.HardwareDeviceId = deviceInfo?.HardwareDeviceId ?? string.Empty;
        Device.Manufacturer = deviceInfo?.Manufacturer ?? string.Empty;
        Device.SoftwareVersion = deviceInfo?.SoftwareVersion ?? string.Empty;
        Device.Status = deviceInfo?.Status ?? DeviceStatus.Unknown;
        NoDevicesConnected = deviceInfo == null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _subscriptions?.Dispose();
        timer?.Stop();
        // The service is resolved in OnInitialized, which runs before the view can unload.
        _rfidReaderService!.NoDevicesConnected -= OnNoReadersAvailable;
        Unloaded -= OnUnloaded;
    }

    private void OnNoReadersAvailable(object? sender, NoDevicesConnectedEventArgs e)
    {
        NoDevicesConnected = true;

        // The flag returns to false when the event's token is cancelled; the registration is never
        // disposed, so this can still fire after the view unloads.
        e.CancellationToken.Register(() =>
        {
            NoDevicesConnected = false;
        });
    }

    #region Notify Property Change

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
