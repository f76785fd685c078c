// STAND-IN for Windows Task Scheduler, which these (Linux) machines lack. Tests only: it records the daily
// task each account would have (created when enabled with closed-app launch, removed otherwise).
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Stubs;

public sealed class RecordingDailyScheduleTaskService : IWindowsDailyScheduleTaskService
{
    private readonly Dictionary<string, TimeOnly> _tasks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The daily start time of each account's task.</summary>
    public IReadOnlyDictionary<string, TimeOnly> Tasks
    {
        get { lock (_tasks) return new Dictionary<string, TimeOnly>(_tasks, StringComparer.OrdinalIgnoreCase); }
    }

    public Task ConfigureAsync(string accountId, TimeOnly time, bool enabled, bool allowWhileClosed, CancellationToken cancellationToken)
    {
        lock (_tasks)
        {
            if (enabled && allowWhileClosed) _tasks[accountId.Trim()] = time;
            else _tasks.Remove(accountId.Trim());
        }

        return Task.CompletedTask;
    }

    public Task RemoveAsync(string accountId, CancellationToken cancellationToken)
    {
        lock (_tasks) _tasks.Remove(accountId.Trim());
        return Task.CompletedTask;
    }
}
