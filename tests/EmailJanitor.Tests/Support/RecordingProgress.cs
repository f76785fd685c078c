namespace EmailJanitor.Tests.Support;

/// <summary>Keeps every progress report at once, in order (Progress&lt;T&gt; would post them later).</summary>
public sealed class RecordingProgress<T> : IProgress<T>
{
    private readonly List<T> _reports = [];

    public IReadOnlyList<T> Reports
    {
        get
        {
            lock (_reports)
            {
                // Returns a copy, so callers can enumerate while other threads still report.
                return _reports.ToArray();
            }
        }
    }

    public void Report(T value)
    {
        lock (_reports)
        {
            _reports.Add(value);
        }
    }
}
