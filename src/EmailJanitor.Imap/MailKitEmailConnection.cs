/*
 * Declares private data shapes for folder moves: an immutable identity snapshot of a source
 * message, a mutable per-message work item that gathers destination and confirmation state, and
 * records for a destination UID and a verified move.
 */
using EmailJanitor.Abstractions;
using MailKit;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection : IEmailConnection, IAsyncDisposable, IBasicCleaningService, IOrganizationService, IOrganizationMailboxReader
{
    private sealed record OrganizationMoveVerification(UniqueId DestinationUid);

    /// <summary>
    /// Every field is nullable, so a message missing any header or attribute can still be
    /// described; record equality compares all five values.
    /// </summary>
    private sealed record OrganizationMoveIdentity(
        string? MessageId,
        uint? Size,
        string? SenderAddress,
        string? Subject,
        DateTimeOffset? InternalDate);

    private sealed class OrganizationMoveWorkItem
    {
        /// <summary>
        /// Rejects a null request or identity and a null, empty or whitespace-only destination
        /// name, so every work item names a target folder.
        /// </summary>
        public OrganizationMoveWorkItem(
            OrganizationMoveRequest request,
            UniqueId sourceUid,
            OrganizationMoveIdentity identity,
            string destinationFolderFullName)
        {
            Request = request
                ?? throw new ArgumentNullException(nameof(request));
            SourceUid = sourceUid;
            Identity = identity
                ?? throw new ArgumentNullException(nameof(identity));
            DestinationFolderFullName = string.IsNullOrWhiteSpace(
                destinationFolderFullName)
                ? throw new ArgumentException(
                    "A destination folder is required.",
                    nameof(destinationFolderFullName))
                : destinationFolderFullName;
        }

        public OrganizationMoveRequest Request { get; }

        public UniqueId SourceUid { get; }

        public OrganizationMoveIdentity Identity { get; }

        /// <summary>
        /// Built fresh on each read and keeps only the Message-ID, dropping size, sender, subject
        /// and date.
        /// </summary>
        public MoveMessageIdentity MoveIdentity =>
            new(Identity.MessageId);

        public string DestinationFolderFullName { get; }

        /// <summary>
        /// These settable properties start null, false or zero.
        /// </summary>
        public UniqueId? DestinationUid { get; set; }

        public uint? DestinationUidValidity { get; set; }

        public uint? DestinationUidFloor { get; set; }

        public bool ServerAcknowledged { get; set; }

        public bool Processed { get; set; }

        public bool Verified { get; set; }

        public int FinalTruthConfirmations { get; set; }

        public int SafeRetryConfirmations { get; set; }

        public int AmbiguousPresenceChecks { get; set; }
    }

    private sealed record VerifiedOrganizationMove(
        UniqueId SourceUid,
        UniqueId DestinationUid,
        MoveMessageIdentity Identity,
        Guid CandidateId,
        string DestinationFolderFullName,
        bool IsTrashDestination);
}
