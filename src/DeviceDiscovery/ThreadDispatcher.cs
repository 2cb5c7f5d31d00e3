/*
 * Runs actions on the WPF application's dispatcher thread in one of two ways. One queues the
 * action and returns a task that completes when it finishes. The other blocks until the action has
 * run. Both require Application.Current to exist.
 */
using System.Windows;

namespace LinkTo.DeviceDiscovery;

public class ThreadDispatcher : IThreadDispatcher
{
    public Task ExecuteActionOnKnownThreadAsync(Action action)
    {
        if(action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // The TaskCompletionSource links the queued callback to the returned task, and its result
        // object carries no meaning.
        TaskCompletionSource<object> tcs = new();
        // The task completes after the action has run; if the action throws, the task fails
        // with that exception.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        try
                                                        {
                                                            action.Invoke();
                                                            tcs.SetResult(new object());
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            tcs.SetException(e);
                                                        }
                                                    }));

        return tcs.Task;
    }

    public void ExecuteActionOnKnownThread(Action action)
    {
        if(action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // Invoke blocks the caller until the action finishes, runs it inline when already on the
        // dispatcher thread, and rethrows its exceptions to the caller.
        Application.Current.Dispatcher.Invoke(action);
    }
}
