// Stand-in for the TaskbarIcon of the Hardcodet.NotifyIcon.Wpf library, which the package registry here does not serve:
// a tray icon shown through Windows Forms' NotifyIcon.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    Info = System.Windows.Forms.ToolTipIcon.Info
}

/// <summary>
/// Takes no room in its window; the icon lives in the notification area from construction until the dispatcher shuts down.
/// </summary>
public class TaskbarIcon : FrameworkElement
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, OnIconSourceChanged));

    public static readonly RoutedEvent TrayMouseDoubleClickEvent =
        EventManager.RegisterRoutedEvent(nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

    private readonly NotifyIcon _notifyIcon = new();

    public TaskbarIcon()
    {
        Visibility = Visibility.Collapsed;
        _notifyIcon.MouseDoubleClick += (_, _) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
        _notifyIcon.MouseUp += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                OpenContextMenu();
            }
        };
        Dispatcher.ShutdownStarted += (_, _) => _notifyIcon.Dispose();
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public event RoutedEventHandler TrayMouseDoubleClick
    {
        add => AddHandler(TrayMouseDoubleClickEvent, value);
        remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        _notifyIcon.ShowBalloonTip(5000, title, message, (System.Windows.Forms.ToolTipIcon)symbol);
    }

    /// <summary>
    /// NotifyIcon has no call to close a balloon; taking the icon out of the tray and back closes it.
    /// </summary>
    public void HideBalloonTip()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.Visible = _notifyIcon.Icon != null;
    }

    /// <summary>
    /// The icon is read from the application resource that the source was loaded from (a pack URI).
    /// </summary>
    private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        TaskbarIcon taskbarIcon = (TaskbarIcon)d;
        string? source = e.NewValue switch
        {
            BitmapImage { UriSource: { } uri } => uri.ToString(),
            ImageSource image => image.ToString(),
            _ => null
        };

        if (source == null || Application.GetResourceStream(new Uri(source)) is not { } resource)
        {
            taskbarIcon._notifyIcon.Visible = false;
            return;
        }

        using (resource.Stream)
        {
            taskbarIcon._notifyIcon.Icon = new System.Drawing.Icon(resource.Stream);
        }

        taskbarIcon._notifyIcon.Visible = true;
    }

    private void OpenContextMenu()
    {
        if (ContextMenu == null)
        {
            return;
        }

        ContextMenu.Placement = PlacementMode.MousePoint;
        ContextMenu.IsOpen = true;

        // The menu closes on a click elsewhere only when its popup is the foreground window.
        if (PresentationSource.FromVisual(ContextMenu) is HwndSource source)
        {
            SetForegroundWindow(source.Handle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
