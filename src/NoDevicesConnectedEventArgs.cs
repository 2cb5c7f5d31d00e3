/*
 * Event arguments that carry a settable cancellation token to handlers.
 */
using Serilog;

namespace LinkTo;

public class NoDevicesConnectedEventArgs : EventArgs
{
    public CancellationToken CancellationToken { get; set; }
}
