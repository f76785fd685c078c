/*
 * Validates user-entered custom folder names and describes the outcome of deleting such a folder.
 * TryNormalizeCustomName first collapses whitespace and then applies its checks in a fixed order,
 * returning the first failure message. The normalized name is returned even when a check fails.
 * IsLockedName applies the same whitespace normalization before its lookup.
 */
namespace EmailJanitor.Abstractions;

public sealed record OrganizationFolderDeletionResult(OrganizationFolderDeletionStatus Status, int MessageCount = 0)
{
    public static OrganizationFolderDeletionResult Deleted()
        => new(OrganizationFolderDeletionStatus.Deleted);

    public static OrganizationFolderDeletionResult NotFound()
        => new(OrganizationFolderDeletionStatus.NotFound);

    /// <summary>
    /// Negative counts are clamped to zero. The other factories leave MessageCount at its default
    /// of 0.
    /// </summary>
    public static OrganizationFolderDeletionResult NotEmpty(int messageCount)
        => new(OrganizationFolderDeletionStatus.NotEmpty, Math.Max(0, messageCount));

    public static OrganizationFolderDeletionResult Blocked()
        => new(OrganizationFolderDeletionStatus.Blocked);
}

public static class OrganizationFolderNamePolicy
{
    public const int MaximumLength = 64;

    private static readonly HashSet<string> ReservedSystemNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Inbox", "Outbox", "Sent", "Sent Items", "Sent Mail", "Drafts", "Trash", "Deleted",
        "Deleted Items", "Deleted Messages", "Junk", "Junk Email", "Junk Mail", "Spam", "All Mail"
    };

    /// <summary>
    /// Names in this set are the display names of every ProFolderNames entry, compared
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> LockedNames = ProFolderNames.All
        .Select(ProFolderNames.GetDisplayName)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool TryNormalizeCustomName(
        string value,
        out string normalizedName,
        out string validationMessage)
    {
        // The output is assigned before any check, so callers see the cleaned form even on
        // failure; for example "  My   Clients " becomes "My Clients".
        normalizedName = NormalizeWhitespace(value);
        validationMessage = string.Empty;

        if (normalizedName.Length == 0)
        {
            validationMessage = "Enter a folder name.";
            return false;
        }

        // Length is measured after collapsing, so a raw input of 70 characters can pass if it
        // shrinks to 64 or fewer.
        if (normalizedName.Length > MaximumLength)
        {
            validationMessage = $"Use {MaximumLength} characters or fewer.";
            return false;
        }

        if (normalizedName is "." or "..")
        {
            validationMessage = "Choose a more specific folder name.";
            return false;
        }

        if (normalizedName.Any(char.IsControl))
        {
            validationMessage = "Control characters are not allowed.";
            return false;
        }

        if (normalizedName.IndexOfAny(['/', '\\']) >= 0)
        {
            validationMessage = "Folder names cannot contain / or \\.";
            return false;
        }

        // Locked names are tested before reserved ones, so a name in both sets gets the
        // default-set message.
        if (LockedNames.Contains(normalizedName))
        {
            validationMessage = "That folder is already included in the default set.";
            return false;
        }

        if (ReservedSystemNames.Contains(normalizedName))
        {
            validationMessage = "Choose a name that is not reserved by your email provider.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Because the same normalization runs here, "  My   Clients " and "My Clients" give the same
    /// answer.
    /// </summary>
    public static bool IsLockedName(string value)
        => LockedNames.Contains(NormalizeWhitespace(value));

    private static string NormalizeWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // A null separator array splits on any whitespace character, and RemoveEmptyEntries drops
        // the empty pieces between runs. Joining with one space therefore turns "a \t b" into "a
        // b".
        return string.Join(' ', value.Split(
            default(char[]),
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
    }
}
