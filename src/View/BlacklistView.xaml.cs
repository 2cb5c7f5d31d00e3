/*
 * Lets the user switch an RFID reader on, collect the tags it scans and send chosen tags to the
 * blacklist. The start button calls TurnOnDevice, which connects the reader service and subscribes
 * to its read stream on the UI thread, so each tag read reaches OnTagRead. Each read restarts an
 * inactivity timer. When that timer fires, or the view unloads, TurnOffDevice disconnects and
 * unsubscribes. The reader service is resolved in OnInitialized, so TurnOnDevice depends on that
 * step having run first.
 */
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autofac;
using LinkTo.Configuration;
using LinkTo.Model;
using LinkTo.Services;
using MaterialDesignThemes.Wpf;
using Serilog;
using Serilog.Context;

namespace LinkTo.View;

public partial class BlacklistView : INotifyPropertyChanged
{
    private bool _isDeviceStarted;
    /// <summary>
    /// Holds earlier scans, not the one in LastScannedTagLabel; OnTagRead keeps it to at most four
    /// entries.
    /// </summary>
    private readonly List<DigitalTagId> _blacklistItems = new();
    private IRfidReaderService? _rfidReaderService;
    private readonly DispatcherTimer _timer;
    private IDisposable? _subscription;
    private CancellationTokenRegistration _readerReturnRegistration;

    public bool IsDeviceStarted
    {
        get => _isDeviceStarted;
        set
        {
            _isDeviceStarted = value;
            OnPropertyChanged();
        }
    }

    public BlacklistView()
    {
        InitializeComponent();
        // Binding to the view itself lets the XAML read IsDeviceStarted, which raises
        // PropertyChanged on every set.
        DataContext = this;

        int timeOut = ApplicationDefaultSettings.MaxDeviceActiveTimePeriod;

        // The config value is used only when it lies strictly between 0 and the maximum; 0,
        // negative or too large values fall back to the maximum.
        if (App.Config.DeviceActiveTimePeriod > 0 && App.Config.DeviceActiveTimePeriod < ApplicationDefaultSettings.MaxDeviceActiveTimePeriod)
            timeOut = App.Config.DeviceActiveTimePeriod;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(timeOut) };
        _timer.Tick += Timer_Tick;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        TurnOffDevice();
        Unloaded -= OnUnloaded;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        TurnOffDevice();
    }

    private void TurnOnDevice()
    {
        // The plain NFC icon doubles as the "running" state, since ScanTagButton_OnClick treats
        // any content other than "START" as a request to stop.
        ScanTagButton.Content = new PackIcon
        {
            Kind = PackIconKind.NfcVariant,
            Height = 150,
            Width = 150
        };

        _rfidReaderService!.NoDevicesConnected += OnNoReadersAvailable;
        _rfidReaderService.Connect(true);

        // Reads are switched to the UI thread's synchronization context because OnTagRead updates
        // controls. This context is captured here, so TurnOnDevice must be called from the UI
        // thread.
        _subscription = _rfidReaderService.ReadStream
            .ObserveOn(SynchronizationContext.Current!)
            .OfType<TagReadMessage>()
            .Select(response => response.TagId)
            .Select(async tagId =>
             {
                 try
                 {
                     await OnTagRead(tagId);
                 }
                 catch (Exception exc)
                 {
                     Log.Error(exc, "Error handling scanned tag");
                 }
             }).Subscribe();

        IsDeviceStarted = true;
        // Starts the inactivity timeout; OnTagRead restarts it on each read.
        _timer.Start();
    }

    private void TurnOffDevice()
    {
        _rfidReaderService?.Disconnect();
        _subscription?.Dispose();
        if (_rfidReaderService != null)
            _rfidReaderService.NoDevicesConnected -= OnNoReadersAvailable;
        // A default registration disposes as a no-op, so this works even if no reader loss was
        // ever reported.
        _readerReturnRegistration.Dispose();
        
        // Restores the literal "START" text that ScanTagButton_OnClick compares against.
        ScanTagButton.Content = "START";
        IsDeviceStarted = false;
        _timer.Stop();
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        _rfidReaderService = App.Container.Resolve<IRfidReaderService>();
    }

    private void OnNoReadersAvailable(object? sender, NoDevicesConnectedEventArgs e)
    {
        ScanTagButton.Content = new PackIcon
        {
            Kind = PackIconKind.NfcVariantOff,
            Height = 150,
            Width = 150,
            Foreground = Brushes.Red
        };

        // Red icon stays until the event's token is cancelled, then the normal icon returns,
        // unless the reader was switched off first.
        _readerReturnRegistration = e.CancellationToken.Register(() =>
        {
            ScanTagButton.Content = new PackIcon
            {
                Kind = PackIconKind.NfcVariant,
                Height = 150,
                Width = 150
            };
        });
    }

    private void ScanTagButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Decides by the button's content rather than IsDeviceStarted: only the string "START"
        // turns the reader on.
        if (((Button)sender).Content.ToString() == "START")
            TurnOnDevice();
        else
            TurnOffDevice();
    }

    private async Task OnTagRead(string tagId)
    {
        using (LogContext.PushProperty("TagId", tagId))
        {
            if (string.IsNullOrEmpty(tagId))
            {
                Log.Warning("Scanned tag skipped due to empty tag Id");
                return;
            }

            await SoundEffect.PlaySoundAsync(App.Config.OnRead.AudioIndicator);

            // Stop then Start resets the countdown, so the reader stays on while tags keep
            // arriving.
            _timer.Stop();
            _timer.Start();
            AddToBlackListButton.Visibility = Visibility.Visible;
            // The label's Tag stores the previous scan time; it is null before the first scan, so
            // the first read adds no history entry.
            if (LastScannedTagLabel.Tag != null)
                _blacklistItems.Add(new DigitalTagId(LastScannedTagLabel.Text, (DateTime)LastScannedTagLabel.Tag));

            LastScannedTagLabel.Text = tagId;
            LastScannedTagLabel.Tag = DateTime.Now;
            LastScannedTimeLabel.Text = DateTime.Now.ToLongTimeString();

            // Checked after adding, so the list never exceeds four: with four items, adding a
            // fifth drops index 0, the oldest.
            if (_blacklistItems.Count == 5)
                _blacklistItems.RemoveAt(0);

            // The source is cleared before it is reassigned, so the view re-reads the list in
            // newest-first order.
            lvDigitalTag.ItemsSource = null;
            lvDigitalTag.ItemsSource = _blacklistItems.OrderByDescending(t => t.ScanTime);
        }
    }

    private async void AddToBlackListButton_OnClick(object sender, RoutedEventArgs e)
    {
        await AddToBlacklist(LastScannedTagLabel.Text);
    }

    private async void AddToBlackListButton_OnListItemClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is DigitalTagId tag)
            await AddToBlacklist(tag.TagId);
    }

    private async Task AddToBlacklist(string tag)
    {
        var res = MessageBox.Show("Are you sure you want this tag to be added to the blacklist? \nBlacklisted tags are not displayed when scanned", "Add To Blacklist", MessageBoxButton.YesNo, MessageBoxImage.Question);

        // Closing the box counts as No, since a Yes/No box offers only these two results.
        if (res == MessageBoxResult.No)
            return;

        // A new queue is created for each call and assigned to the snackbar at the end. If AddItem
        // returns false, the queue stays empty and nothing is shown.
        var messages = new SnackbarMessageQueue(ApplicationDefaultSettings.SnackBarDuration);

        if (BlacklistService.IsBlacklisted(tag))
            messages.Enqueue("The tag is already blacklisted");
        else
            if (await BlacklistService.AddItem(tag))
                messages.Enqueue("Added to blacklist");

        Snackbar.MessageQueue = messages;
    }

    #region Notify Property Change

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
