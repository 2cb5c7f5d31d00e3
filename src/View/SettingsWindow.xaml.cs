/*
 * Hosts the settings pages in a borderless, transparent window with its own menu and drag
 * handling. Each menu handler navigates the frame to one page and sets the heading text to match.
 * Because the window has no system title bar, a mouse press on the handler's element hands
 * dragging to Windows through two user32 calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Serilog;
using Button = System.Windows.Controls.Button;

namespace LinkTo.View
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The Win32 message for a left button press outside the client area, and the hit-test code
        /// for the caption, used together to act like a title-bar click.
        /// </summary>
        public const int WmNclbuttondown = 0xA1;
        public const int HtCaption = 0x2;

        private readonly MainWindow _mainWindow;

        public SettingsWindow(MainWindow mainWindow)
        {
            InitializeComponent();

            // Transparency needs WindowStyle None and must be set before the window is shown, so
            // both are set in the constructor.
            AllowsTransparency = true;
            WindowStyle = WindowStyle.None;

            _mainWindow = mainWindow;

            // The pack URI loads the image from resources built into the application.
            appIcon.Source =
                new BitmapImage(
                    new Uri("pack://application:,,,/Resources/arrows-blue.png"));
        }

        #region Menu Events

        private void AboutItem_OnSelected(object sender, RoutedEventArgs e)
        {
            SettingsFrame.Navigate(new Uri("View/AboutView.xaml", UriKind.Relative));
            PanelName.Text = "About";
        }

        private void BlacklistItem_OnSelected(object sender, RoutedEventArgs e)
        {
            SettingsFrame.Navigate(new Uri("View/BlacklistView.xaml", UriKind.Relative));
            PanelName.Text = "Blacklist";
        }

        private void CloseSettingsWindow_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Settings_OnSelected(object sender, RoutedEventArgs e)
        {
            SettingsFrame.Navigate(new Uri("View/SettingsView.xaml", UriKind.Relative));
            PanelName.Text = "Settings";
        }

        private void Device_OnSelected(object sender, RoutedEventArgs e)
        {
            SettingsFrame.Navigate(new Uri("View/DeviceDetailView.xaml", UriKind.Relative));
            PanelName.Text = "Device Detail";
        }

        private void Help_OnSelected(object sender, RoutedEventArgs e)
        {
            SettingsFrame.Navigate(new Uri("View/HelpView.xaml", UriKind.Relative));
            PanelName.Text = "Help";
        }

        #endregion

        #region Window Events

        private void Move_window(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The capture taken by the mouse press must be released first. Windows then runs its
            // own move loop as if the caption had been clicked, so the window follows the mouse
            // until the button is released.
            ReleaseCapture();
            var helper = new WindowInteropHelper(this);
            SendMessage(helper.Handle, WmNclbuttondown, HtCaption, 0);
        }

        [DllImport("user32.dll")]
        public static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        #endregion
    }
}
