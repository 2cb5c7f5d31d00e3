/*
 * Runs the main window of a tray-resident RFID tag reader. Turning the device on connects the
 * reader service, subscribes once to its read stream and starts an inactivity timer that turns the
 * device off again. Each tag read goes through OnTagReadAsync, which drops empty, blacklisted and
 * (in batch mode) repeated IDs, updates the count and the recent-tag list, then sends the
 * formatted ID by keystrokes, clipboard or named pipe as configured. Closing the window only hides
 * it to the tray unless the Exit menu set _isAppShutdown first. The window is its own DataContext,
 * and its bindable properties raise PropertyChanged through Set.
 */
using Autofac;
using LinkTo.Configuration;
using LinkTo.Model;
using LinkTo.Services;
using LinkTo.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LinkTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by the Exit menu item, so that MainWindow_Closing lets a real shutdown close
        /// the window instead of hiding it to the tray.
        /// </summary>
        private bool _isAppShutdown;
        private IRfidReaderService _rfidReaderService;
        private SettingsWindow _settingsDialog;
        /// <summary>
        /// Turns the device off after a period with no reads; OnTagReadAsync restarts it on every
        /// accepted tag.
        /// </summary>
        private readonly DispatcherTimer _readerActivityTimer;
        /// <summary>
        /// Holds the callback that restores the connected status when a reader returns; it is
        /// disposed before each re-registration and on turn-off, so at most one is pending.
        /// Disposing the default value does nothing.
        /// </summary>
        private CancellationTokenRegistration _readerReturnRegistration;
        /// <summary>
        /// Win32 non-client left-button-down message and caption hit-test code, used by Move_window
        /// to let the system drag the borderless window.
        /// </summary>
        public const int WmNclbuttondown = 0xA1;
        public const int HtCaption = 0x2;
        private bool _isDeviceStarted;
        private bool _isMinimizeColumnVisible;
        private DigitalTagId _lastScannedTag;
        private bool _showPipeState;
        private bool _isNamedPipeConnected;
        private bool _isBatchMode;
        private int _scannedTagCount;
        private string _scannedTagCountMessage;

        [DllImport("user32.dll")]
        public static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public bool IsDeviceStarted
        {
            get => _isDeviceStarted;
            set => Set(ref _isDeviceStarted, value);
        }

        public bool IsMinimizeColumnVisible
        {
            get => _isMinimizeColumnVisible;
            set => Set(ref _isMinimizeColumnVisible, value);
        }

        public DigitalTagId LastScannedTag
        {
            get => _lastScannedTag;
            set => Set(ref _lastScannedTag, value);
        }

        public bool ShowPipeState
        {
            get => _showPipeState;
            set => Set(ref _showPipeState, value);
        }

        public bool IsNamedPipeConnected
        {
            get => _isNamedPipeConnected;
            set => Set(ref _isNamedPipeConnected, value);
        }

        public bool IsBatchMode
        {
            get => _isBatchMode;
            set => Set(ref _isBatchMode, value);
        }

        public int ScannedTagCount
        {
            get => _scannedTagCount;
            set
            {
                Set(ref _scannedTagCount, value);
                // Singular only for exactly one: 0 gives "0 tags read", 1 gives "1 tag read", 3
                // gives "3 tags read".
                ScannedTagCountMessage = $"{value} tag{(value == 1 ? string.Empty : "s")} read";
            }
        }

        public string ScannedTagCountMessage
        {
            get => _scannedTagCountMessage;
            set => Set(ref _scannedTagCountMessage, value);
        }

        /// <summary>
        /// Earlier tags, newest first; the current tag lives in LastScannedTag, not here, and the
        /// list is capped at five entries.
        /// </summary>
        public ObservableCollection<DigitalTagId> Items { get; } = new();
        private readonly NamedPipeClient _pipeClient = new();
        /// <summary>
        /// IDs already accepted in the current scanning session, used only in batch mode to drop
        /// repeats; cleared on each turn-on and by ClearList.
        /// </summary>
        private HashSet<string> TagBatch { get; } = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;

            appIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/arrows-blue.png"));
            AppMinimizeButton.Visibility = Visibility.Hidden;
            IsMinimizeColumnVisible = false;

            // The configured period is used only when strictly between zero and the maximum; zero,
            // negatives or values at or above the maximum fall back to the maximum. For example, a
            // configured 30 with a larger maximum gives a 30-second timer.
            var timeOut = ApplicationDefaultSettings.MaxDeviceActiveTimePeriod;

            if (App.Config.DeviceActiveTimePeriod > 0 && App.Config.DeviceActiveTimePeriod < ApplicationDefaultSettings.MaxDeviceActiveTimePeriod)
                timeOut = App.Config.DeviceActiveTimePeriod;

            ShowPipeState = App.Config.OnRead.TransferMode == TransferMode.NamedPipe;
            IsBatchMode = App.Config.OnRead.UseBatchMode;

            _readerActivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(timeOut) };
            _readerActivityTimer.Tick += ReaderActivityTimerTick;

            // Starting minimized hides the window straight away and tells the user through the
            // tray balloon that the app is still running.
            if(ApplicationDefaultSettings.StartUpMinimize)
            {
                Hide();
                ShowStandardBalloon();
            }

            if (ApplicationDefaultSettings.StartUpAutoScan)
            {
                // Delay start up to allow startup delay
                System.Threading.Thread.Sleep(1500);
                TurnOnDevice();
            }

            // Reflects whether the auto-scan above actually started the device.
            MenuItemStopScan.IsEnabled = IsDeviceStarted;
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            this.Closing += MainWindow_Closing;
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            _rfidReaderService.Disconnect();
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Title = "Closing backend resources";
            
            // Any close other than the one started by Exit is cancelled and turned into
            // hide-to-tray, so scanning goes on in the background.
            if (!_isAppShutdown)
            {
                e.Cancel = true;
                Hide();
                ShowStandardBalloon();
            }
        }

        /// <inheritdoc />
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            _rfidReaderService = App.Container.Resolve<IRfidReaderService>();
        }

        private void ReaderActivityTimerTick(object sender, EventArgs e)
        {
            TurnOffDevice();
        }

        /// <summary>
        /// Shows connected or disconnected state on both the scan button and the tray icon; the
        /// disconnected icon is drawn red.
        /// </summary>
        private void SetReaderStatus(bool connected)
        {
            if (connected)
            {
                ScanTagButton.Content = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.ShieldSearch, Height = 150, Width = 150 };
                TaskbarIcon.IconSource = new BitmapImage(new Uri(@"pack://application:,,,/Resources/arrows-green.ico"));
            }
            else
            {
                ScanTagButton.Content = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.ShieldOffOutline, Height = 150, Width = 150, Foreground = Brushes.Red };
                TaskbarIcon.IconSource = new BitmapImage(new Uri(@"pack://application:,,,/Resources/AppLogo.ico"));
            }
        }

        /// <summary>
        /// Raised by the service when no reader is attached; the status goes red until the service
        /// cancels the event's token.
        /// </summary>
        private void OnNoReadersAvailable(object sender, NoDevicesConnectedEventArgs e)
        {
            SetReaderStatus(false);
            // When the service cancels the token, a reader has come back, so the status returns to
            // connected, unless scanning was stopped first.
            _readerReturnRegistration.Dispose();
            _readerReturnRegistration = e.CancellationToken.Register(() => SetReaderStatus(true));
        }

        private void ScanTagButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Compares the button's content with the text TurnOffDevice puts there, so "START"
            // means the device is off.
            if (((Button)sender).Content.ToString() == "START")
                TurnOnDevice();
            else
                TurnOffDevice();
        }

        /// <summary>
        /// Keeps the read stream subscribed once across repeated turn-on and turn-off cycles.
        /// </summary>
        private bool IsSubscribed { get; set; }

        private void TurnOnDevice()
        {
            // Removing before adding leaves exactly one handler attached, however many times the
            // device is turned on.
            _rfidReaderService.NoDevicesConnected -= OnNoReadersAvailable;
            _rfidReaderService.NoDevicesConnected += OnNoReadersAvailable;

            // Connect RFID Reader
            if (!_rfidReaderService.Connect(true))
            {
                // On a failed connect, nothing else is started: no subscription, timer, menu
                // change or pipe connection.
                SetReaderStatus(false);
                return;
            }

            SetReaderStatus(true);

            if (!IsSubscribed)
            {
                // ObserveOn the context current at subscription time runs the handlers on that
                // context, which OnTagReadAsync needs to touch Items, the clipboard and the timer.
                // Each tag becomes a task that is not awaited by the subscription, so failures are
                // caught and logged inside the lambda rather than ending the stream.
                _rfidReaderService.ReadStream
                    .ObserveOn(SynchronizationContext.Current)
                    .OfType<TagReadMessage>()
                    .Select(response => response.TagId)
                    .Select(async (string tagId) =>
                    {
                        try
                        {
                            await OnTagReadAsync(tagId).ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex, "Error handling scanned tag");
                        }
                    })
                    .Subscribe();
                IsSubscribed = true;
            }

            IsDeviceStarted = true;

            _readerActivityTimer?.Start();

            MenuItemStartScan.IsEnabled = false;
            MenuItemStopScan.IsEnabled = true;

            // A new session starts an empty batch, so a tag read in an earlier session is accepted
            // again.
            TagBatch.Clear();

            // A failed pipe connection leaves IsNamedPipeConnected false; scanning still runs, and
            // OnTagReadAsync then skips the pipe send for every tag.
            if (!IsNamedPipeConnected && App.Config.OnRead.TransferMode == TransferMode.NamedPipe)
            {
                try
                {
                    _pipeClient.Connect();
                    IsNamedPipeConnected = true;
                    Serilog.Log.Verbose<string>("Connected to named pipe {PipeName}", App.Config.OnRead.NamedPipeName);
                }
                catch (TimeoutException ex)
                {
                    Serilog.Log.Warning(ex, "Failed to connect to named pipe {PipeName}", App.Config.OnRead.NamedPipeName);
                    //... then ignore and allow processing
                }
            }
        }

        private async Task OnTagReadAsync(string tagId)
        {
            // Attaches the tag ID to every log event written in this method; disposed when the
            // method returns.
            using var tagIdProvider = Serilog.Context.LogContext.PushProperty("TagId", tagId);

            if (string.IsNullOrEmpty(tagId))
            {
                Serilog.Log.Warning("Scanned tag skipped due to empty tag Id");
                return;
            }

            if (BlacklistService.IsBlacklisted(tagId))
            {
                Serilog.Log.Warning("Scanned tag skipped as it is blacklisted");
                return;
            }

            // Outside batch mode repeats are counted and transferred like new tags.
            if (IsBatchMode)
            {
                if (TagBatch.Contains(tagId))
                {
                    Serilog.Log.Information("Scanned tag skipped as it is already in the batch");
                    return;
                }

                TagBatch.Add(tagId);
            }

            ScannedTagCount++;

            // Stopping then starting restarts the full interval after the sound, so the device
            // turns off only after a whole period with no accepted reads.
            await SoundEffect.PlaySoundAsync(App.Config.OnRead.AudioIndicator);

            //Reset activity timer
            _readerActivityTimer.Stop();
            _readerActivityTimer.Start();

            // The previous tag is pushed to the front of the history before being replaced; when
            // the list reaches six entries the oldest, at index 5, is dropped, leaving five.
            if (LastScannedTag != null)
            {
                Items.Insert(0, LastScannedTag);

                if (Items.Count == 6)
                    Items.RemoveAt(5);
            }

            LastScannedTag = new DigitalTagId(tagId, DateTime.Now);

            Serilog.Log.Information("Scanned tag {TagId}");
            var formattedTagId = GetFormattedTagId(LastScannedTag);

            // Only one transfer mode runs per tag; the pipe send also needs a live connection.
            if (App.Config.OnRead.TransferMode == TransferMode.SendKeys)
            {
                System.Windows.Forms.SendKeys.SendWait(formattedTagId);
            }
            else if (App.Config.OnRead.TransferMode == TransferMode.Clipboard)
            {
                Clipboard.SetText(formattedTagId);
            }
            else if (App.Config.OnRead.TransferMode == TransferMode.NamedPipe && IsNamedPipeConnected)
            {
                _pipeClient.SendMessage(formattedTagId);
            }
        }

        private void TurnOffDevice()
        {
            // Tolerates a missing reader service, since this runs from the timer, the settings
            // dialog and the stop menu item.
            _rfidReaderService?.Disconnect();
            if (_rfidReaderService != null)
                _rfidReaderService.NoDevicesConnected -= OnNoReadersAvailable;
            _readerReturnRegistration.Dispose();
            // Puts back the text that ScanTagButton_OnClick checks to decide to turn on.
            ScanTagButton.Content = "START";
            TaskbarIcon.IconSource = new BitmapImage(new Uri(@"pack://application:,,,/Resources/AppLogo.ico"));
            IsDeviceStarted = false;
            _readerActivityTimer.Stop();
            MenuItemStopScan.IsEnabled = false;
            MenuItemStartScan.IsEnabled = true;

            if(IsNamedPipeConnected)
            {
                _pipeClient.Disconnect();
                IsNamedPipeConnected = false;
                Serilog.Log.Verbose<string>("Disconnected from named pipe {PipeName}", App.Config.OnRead.NamedPipeName);
            }
        }

        /// <summary>
        /// With no format configured the raw ID is returned. Placeholders match case-insensitively;
        /// for example, format "{tagid}{Tab}" with tag "ABC" gives "ABC" followed by a tab
        /// character.
        /// </summary>
        private static string GetFormattedTagId(DigitalTagId tid)
        {
            if (!string.IsNullOrWhiteSpace(App.Config.OnRead.TransferFormat))
            {
                return App.Config.OnRead.TransferFormat
                    .Replace("{TagId}", tid.TagId, StringComparison.InvariantCultureIgnoreCase)
                    .Replace("{Tab}", "\t", StringComparison.InvariantCultureIgnoreCase)
                    .Replace("{CarriageReturn}", "\r", StringComparison.InvariantCultureIgnoreCase)
                    .Replace("{Newline}", "\n", StringComparison.InvariantCultureIgnoreCase)
                    ;
            }

            return tid.TagId;
        }

        private void CopyToClipboard_OnClick(object sender, RoutedEventArgs e)
        {
            // Each history row's button carries its tag in Tag; the raw ID is copied without the
            // transfer format.
            var tid = (sender as Button)?.Tag as DigitalTagId;
            if (tid != null)
                Clipboard.SetText(tid.TagId);
        }

        private void OpenSettings_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSettingWindow();
        }

        private void MenuItemExit_OnClick(object sender, RoutedEventArgs e)
        {
            _isAppShutdown = true;
            Application.Current.Shutdown();
        }

        private void MenuItemSettings_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSettingWindow();
        }

        private void OpenSettingWindow()
        {
            // Turn off device to allow configuration to be changed
            TurnOffDevice();

            // A dialog already open means this call came in while it was showing, so no second one
            // is created.
            if (_settingsDialog != null)
                return;

            _settingsDialog = new SettingsWindow(this);
            // Clearing the field on close lets a later call open a fresh dialog.
            _settingsDialog.Closed += (a, d) => _settingsDialog = null;
            _settingsDialog.SettingsFrame.Navigate(new Uri(@"View/SettingsView.xaml", UriKind.Relative));
            // ShowDialog blocks until the dialog closes, so the settings read below are the newly
            // saved ones.
            _settingsDialog.ShowDialog();

            // Update UI based on new settings
            ShowPipeState = App.Config.OnRead.TransferMode == TransferMode.NamedPipe;
            IsBatchMode = App.Config.OnRead.UseBatchMode;
        }

        private void CopyLastScannedTagToClipboardButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (LastScannedTag == null)
                return;

            // Copies the formatted ID, unlike the history buttons, which copy the raw ID.
            Clipboard.SetText(GetFormattedTagId(LastScannedTag));
        }

        private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void TaskbarWindow_OnTrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            Show();
        }

        private void Move_window(object sender, MouseButtonEventArgs e)
        {
            // Releasing the mouse capture and then posting a caption click makes Windows start its
            // own window drag from this mouse press.
            ReleaseCapture();
            SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, WmNclbuttondown, HtCaption, 0);
        }

        private void ShowStandardBalloon()
        {
            var title = ApplicationDefaultSettings.ProductName + " Is Still Running";
            var body = ApplicationDefaultSettings.ProductName + " will carry on running in the background so that you can continue to scan tags.";
            // A balloon still showing from before is closed first, so the new one stays up.
            TaskbarIcon.HideBalloonTip();
            TaskbarIcon.ShowBalloonTip(title, body, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        private void MenuItemStartScan_OnClick(object sender, RoutedEventArgs e)
        {
            TurnOnDevice();
        }

        private void MenuItemStopScan_OnClick(object sender, RoutedEventArgs e)
        {
            TurnOffDevice();
        }

        private void MenuItemOpen_OnClick(object sender, RoutedEventArgs e)
        {
            Show();
        }

        /// <summary>
        /// Resets the history, the batch and the count together, so tags read before the clear are
        /// accepted again in batch mode.
        /// </summary>
        private void ClearList_OnClick(object sender, RoutedEventArgs e)
        {
            Items.Clear();
            TagBatch.Clear();
            ScannedTagCount = 0;
            LastScannedTag = null;
        }

        /// <summary>
        /// The close button hides to the tray, like a window close that did not come from Exit.
        /// </summary>
        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
            ShowStandardBalloon();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged under the default equality
        /// comparer; the property name comes from the calling property through CallerMemberName.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
