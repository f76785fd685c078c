using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>The user's own Organization folders, per account.</summary>
public interface ICustomOrganizationFolderStore
{
    /// <summary>
    /// Names load as a list and save as a whole collection, not as upserts and removals like the
    /// rule and memory stores below.
    /// </summary>
    Task<IReadOnlyList<string>> LoadAsync(string accountId, CancellationToken cancellationToken);

    Task SaveAsync(string accountId, IReadOnlyCollection<string> folderNames, CancellationToken cancellationToken);
}

/// <summary>Learned "sender to Trash" rules, per account.</summary>
public interface IOrganizationTrashRuleStore
{
    /// <summary>
    /// Rules load as a set, so two equal rules count once.
    /// </summary>
    Task<IReadOnlySet<OrganizationTrashRule>> LoadAsync(string accountId, CancellationToken cancellationToken);

    Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationTrashRule> upserts,
        IReadOnlyCollection<OrganizationTrashRule> removals,
        CancellationToken cancellationToken);
}

/// <summary>Remembered sender destinations ("From now on"), per account, keyed by memory key.</summary>
public interface IOrganizationSenderMemoryStore
{
    Task<IReadOnlyDictionary<string, OrganizationSenderMemory>> LoadAsync(string accountId, CancellationToken cancellationToken);

    /// <summary>
    /// Upserts carry whole entries, while removals name only memory keys, the same keys LoadAsync
    /// returns.
    /// </summary>
    Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationSenderMemory> upserts,
        IReadOnlyCollection<string> removeMemoryKeys,
        CancellationToken cancellationToken);
}

/// <summary>Whether the first-run notice of Organization was shown for an account.</summary>
public interface IOrganizationFirstRunNoticeStore
{
    Task<bool> HasBeenShownAsync(string accountId, CancellationToken cancellationToken);

    Task MarkShownAsync(string accountId, CancellationToken cancellationToken);
}

/// <summary>The current-day protection cutoff, per account.</summary>
public interface IOrganizationDailyCutoffStore
{
    TimeOnly DefaultCutoff { get; }

    Task<TimeOnly> LoadAsync(string accountId, CancellationToken cancellationToken);

    Task SaveAsync(string accountId, TimeOnly cutoff, CancellationToken cancellationToken);
}

/// <summary>The Daily review schedule, per account.</summary>
public interface IOrganizationDailyScheduleStore
{
    OrganizationDailyScheduleSettings DefaultSettings { get; }

    Task<OrganizationDailyScheduleSettings> LoadAsync(string accountId, CancellationToken cancellationToken);

    Task SaveAsync(string accountId, OrganizationDailyScheduleSettings settings, CancellationToken cancellationToken);
}

/// <summary>The Windows task that starts the program for an account's Daily review while it is closed.</summary>
public interface IWindowsDailyScheduleTaskService
{
    /// <summary>Creates or updates the account's daily task when enabled with closed-app launch; removes it otherwise.</summary>
    Task ConfigureAsync(string accountId, TimeOnly time, bool enabled, bool allowWhileClosed, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the account's task whatever the schedule settings, unlike ConfigureAsync, which
    /// removes it only when disabled or not allowed while closed.
    /// </summary>
    Task RemoveAsync(string accountId, CancellationToken cancellationToken);
}
