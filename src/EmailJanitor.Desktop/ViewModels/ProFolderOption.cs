/*
 * Represents one destination choice for a candidate: a built-in Pro folder, Trash, or a custom
 * folder name. It also turns a candidate into the matching move request. The private constructor
 * limits instances to LockedDefaults, Trash and CreateCustom.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed record ProFolderOption
{
    private ProFolderOption(ProFolder? value, string displayName, bool isCustom, bool isTrash)
    {
        Value = value;
        DisplayName = displayName;
        IsCustom = isCustom;
        IsTrash = isTrash;
    }

    public static ProFolderOption Trash { get; } =
        new(null, "Trash", isCustom: false, isTrash: true);

    public ProFolder? Value { get; }
    public string DisplayName { get; }
    public bool IsCustom { get; }
    public bool IsTrash { get; }
    /// <summary>
    /// One option for each entry of ProFolderNames.All, in that order, with the shared Trash
    /// instance appended last.
    /// </summary>
    public static IReadOnlyList<ProFolderOption> LockedDefaults { get; } =
        ProFolderNames.All.Select(folder => new ProFolderOption(folder,
            ProFolderNames.GetDisplayName(folder), false, false))
            .Append(Trash)
            .ToArray();

    /// <summary>
    /// Invalid names throw ArgumentException with the policy's message, and DisplayName stores the
    /// normalized name.
    /// </summary>
    public static ProFolderOption CreateCustom(string folderName)
    {
        if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(
                folderName, out var normalized, out var error))
        {
            throw new ArgumentException(error, nameof(folderName));
        }
        return new ProFolderOption(null, normalized, true, false);
    }

    public OrganizationMoveRequest CreateMoveRequest(
        OrganizationCandidate candidate,
        bool isPostRunCorrection = false)
    {
        // Trash is checked first because the Trash option also has no Value.
        if (IsTrash)
        {
            return OrganizationMoveRequest.CreateTrash(
                candidate, isPostRunCorrection);
        }
        // A built-in folder uses the enum overload, and a custom option passes its DisplayName as
        // the folder name.
        return Value.HasValue
            ? new OrganizationMoveRequest(
                candidate, Value.Value, isPostRunCorrection)
            : new OrganizationMoveRequest(
                candidate, DisplayName, isPostRunCorrection);
    }

    /// <summary>
    /// Returns DisplayName, so controls that show the object directly display the folder name.
    /// </summary>
    public override string ToString() => DisplayName;
}
