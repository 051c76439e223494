/*
 * Tracks the latest top-level navigation id, whether a page has loaded, and a retry counter. Start
 * records the id, Complete filters stale or cancelled results, and NextRetryDelay gives the
 * back-off delay.
 */
namespace Onyx.Desktop;
internal sealed class NavigationState
{
    public ulong Current { get; private set; }
    public bool Ready { get; private set; }
    public int Retries { get; private set; }

    public void Start(ulong id) => Current = id;

    /// <summary>Returns true only when the current top-level navigation failed.</summary>
    public bool Complete(ulong id, bool success, bool cancelled)
    {
        // Results for an older id or a cancelled navigation are not reported as failures.
        if (id != Current || cancelled) return false;
        // A failure leaves Ready unchanged.
        if (success) { Ready = true; Retries = 0; }
        return !success;
    }

    /// <summary>Bounded exponential delay: 1, 2, and 4 seconds.</summary>
    public int NextRetryDelay()
    {
        // After three retries, 0 signals that no retry should follow.
        if (Retries >= 3) return 0;
        // Retries 0, 1 and 2 give 1000, 2000 and 4000 ms.
        return (1 << Retries++) * 1000;
    }

    public void ProcessExited() => Ready = false;
}
