// Stand-in for the Snackbar and SnackbarMessageQueue of the MaterialDesignThemes library, which the package registry
// here does not serve.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Messages wait here until a Snackbar shows them, each for the queue's duration.
/// </summary>
public class SnackbarMessageQueue(TimeSpan messageDuration)
{
    private readonly Queue<object> _messages = new();

    internal event EventHandler? MessageEnqueued;

    internal TimeSpan MessageDuration => messageDuration;

    public void Enqueue(object content)
    {
        _messages.Enqueue(content);
        MessageEnqueued?.Invoke(this, EventArgs.Empty);
    }

    internal bool TryDequeue(out object? content) => _messages.TryDequeue(out content);
}

/// <summary>
/// A label shown only while it has a message: what its queue holds when assigned, then what is enqueued later, one at a time.
/// </summary>
public class Snackbar : Label
{
    private SnackbarMessageQueue? _messageQueue;
    private bool _isShowing;

    public Snackbar()
    {
        Visibility = Visibility.Collapsed;
        Background = Brushes.DimGray;
        Foreground = Brushes.White;
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => _messageQueue;
        set
        {
            if (_messageQueue != null)
            {
                _messageQueue.MessageEnqueued -= OnMessageEnqueued;
            }

            _messageQueue = value;
            if (value != null)
            {
                value.MessageEnqueued += OnMessageEnqueued;
                ShowMessages();
            }
        }
    }

    private void OnMessageEnqueued(object? sender, EventArgs e) => ShowMessages();

    private async void ShowMessages()
    {
        if (_isShowing)
        {
            return;
        }

        _isShowing = true;
        while (_messageQueue is { } queue && queue.TryDequeue(out object? content))
        {
            Content = content;
            Visibility = Visibility.Visible;
            await Task.Delay(queue.MessageDuration);
        }

        Visibility = Visibility.Collapsed;
        Content = null;
        _isShowing = false;
    }
}
