using Microsoft.Maui.Dispatching;

namespace HeadlessHost;

/// <summary>
/// Stand-in for the platform's UI dispatcher, which plain net10.0 lacks: work runs at once on the
/// calling thread, delayed work on the thread pool.
/// </summary>
public sealed class HeadlessDispatcher : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => false;

    public bool Dispatch(Action action)
    {
        action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("no timers headless");

    public IDispatcher GetForCurrentThread() => this;
}
