using System.Windows.Threading;

namespace EmailJanitor.Windows;

/// <summary>An <see cref="IProgress{T}"/> that hands each report, in order, to the given WPF dispatcher's thread.</summary>
public sealed class DispatcherProgress<T> : IProgress<T>
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<T> _handler;

    public DispatcherProgress(Dispatcher dispatcher, Action<T> handler)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// BeginInvoke queues the call and returns at once; reports queued at the same priority run in
    /// the order given.
    /// </summary>
    public void Report(T value) => _dispatcher.BeginInvoke(_handler, value);
}
