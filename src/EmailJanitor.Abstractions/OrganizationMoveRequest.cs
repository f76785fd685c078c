/*
 * Describes where one organization candidate should be moved. There are four destination kinds: a
 * standard folder, a validated custom folder name, Trash, or a restore to a folder given by its
 * full name. The two public constructors cover standard and custom folders, and the private ones
 * are reached only through CreateTrash and CreateRestore. Each path sets DestinationFolderName to
 * a display name. The kind is read back from which fields were set, and IsCustomDestination is
 * inferred from the others being absent.
 */
namespace EmailJanitor.Abstractions
{
    public sealed record OrganizationMoveRequest
    {
        /// <summary>
        /// Display name stored for every Trash destination, since Trash has no folder value of its
        /// own.
        /// </summary>
        private const string TrashDisplayName = "Trash";
        private readonly OrganizationCandidate candidate;
        private readonly ProFolder? destinationFolder;
        private readonly string destinationFolderName;
        private readonly bool isTrashDestination;
        private readonly bool isRestoreDestination;
        private readonly string? restoreDestinationFolderFullName;
        private readonly bool isPostRunCorrection;

        public OrganizationMoveRequest(OrganizationCandidate candidate, ProFolder destinationFolder, bool isPostRunCorrection = false)
        {
            this.candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
            this.destinationFolder = destinationFolder;
            // The display name is derived from the folder, so callers never supply it separately
            // for standard destinations.
            destinationFolderName = ProFolderNames.GetDisplayName(destinationFolder);
            this.isPostRunCorrection = isPostRunCorrection;
        }

        public OrganizationMoveRequest(OrganizationCandidate candidate, string customDestinationFolderName, bool isPostRunCorrection = false)
        {
            this.candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
            // The policy decides both validity and the stored form. A rejected name throws
            // ArgumentException carrying the policy's own error text. An accepted name is kept
            // normalized, so DestinationFolderName may differ from the raw input.
            // destinationFolder stays null here, which IsCustomDestination depends on.
            if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(customDestinationFolderName, out var normalized, out var error))
            {
                throw new ArgumentException(error, nameof(customDestinationFolderName));
            }

            destinationFolderName = normalized;
            this.isPostRunCorrection = isPostRunCorrection;
        }

        /// <summary>
        /// The bool parameter keeps this signature distinct from the public constructors.
        /// CreateTrash always passes true.
        /// </summary>
        private OrganizationMoveRequest(OrganizationCandidate candidate, bool trashDestination, bool isPostRunCorrection)
        {
            this.candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
            isTrashDestination = trashDestination;
            destinationFolderName = TrashDisplayName;
            this.isPostRunCorrection = isPostRunCorrection;
        }

        /// <summary>
        /// Restore requests are always flagged as post-run corrections, whatever the caller
        /// intends, and carry both a full folder name for locating the target and a display name.
        /// </summary>
        private OrganizationMoveRequest(
            OrganizationCandidate candidate,
            string restoreDestinationFolderFullName,
            string restoreDestinationDisplayName)
        {
            this.candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
            ArgumentException.ThrowIfNullOrWhiteSpace(restoreDestinationFolderFullName);
            ArgumentException.ThrowIfNullOrWhiteSpace(restoreDestinationDisplayName);
            // Both names are trimmed after the whitespace checks, so stored values carry no
            // surrounding spaces.
            this.restoreDestinationFolderFullName = restoreDestinationFolderFullName.Trim();
            destinationFolderName = restoreDestinationDisplayName.Trim();
            isRestoreDestination = true;
            isPostRunCorrection = true;
        }

        public OrganizationCandidate Candidate => candidate;

        public ProFolder? DestinationFolder => destinationFolder;

        public string DestinationFolderName => destinationFolderName;

        public bool IsTrashDestination => isTrashDestination;

        public bool IsRestoreDestination => isRestoreDestination;

        public string? RestoreDestinationFolderFullName => restoreDestinationFolderFullName;

        public bool IsPostRunCorrection => isPostRunCorrection;

        /// <summary>
        /// A request with no standard folder, no Trash flag and no restore flag can only have come
        /// from the custom-name constructor.
        /// </summary>
        public bool IsCustomDestination => DestinationFolder is null && !IsTrashDestination && !IsRestoreDestination;

        public static OrganizationMoveRequest CreateTrash(OrganizationCandidate candidate, bool isPostRunCorrection = false)
        {
            return new OrganizationMoveRequest(candidate, true, isPostRunCorrection);
        }

        public static OrganizationMoveRequest CreateRestore(
            OrganizationCandidate candidate,
            string restoreDestinationFolderFullName,
            string restoreDestinationDisplayName)
        {
            return new OrganizationMoveRequest(candidate, restoreDestinationFolderFullName, restoreDestinationDisplayName);
        }
    }
}
