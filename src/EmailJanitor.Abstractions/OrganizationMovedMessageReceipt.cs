/*
 * Records where a message landed after a move: its destination folder, UID validity and UID, plus
 * sender and subject details. It can turn that location back into a candidate so the message can
 * be moved again from its current place.
 */
namespace EmailJanitor.Abstractions
{
    public sealed record OrganizationMovedMessageReceipt(
        Guid CandidateId,
        string AccountId,
        Guid SessionId,
        string DestinationDisplayName,
        string DestinationFolderFullName,
        uint DestinationUidValidity,
        uint DestinationMessageUid,
        string SenderName,
        string SenderAddress,
        string Subject,
        DateTimeOffset? ReceivedAt,
        string? MessageId,
        bool IsTrashDestination)
    {
        /// <summary>
        /// Zero UID values, empty Guids and blank required strings count as invalid. SenderName,
        /// Subject and MessageId are not checked.
        /// </summary>
        public bool IsValid => CandidateId != Guid.Empty
                               && !string.IsNullOrWhiteSpace(AccountId)
                               && SessionId != Guid.Empty
                               && !string.IsNullOrWhiteSpace(DestinationDisplayName)
                               && !string.IsNullOrWhiteSpace(DestinationFolderFullName)
                               && DestinationUidValidity > 0
                               && DestinationMessageUid > 0
                               && !string.IsNullOrWhiteSpace(SenderAddress);

        /// <summary>
        /// The destination becomes the new source. ProFolder.Archive and no contact protection are
        /// always passed, even for Trash receipts, and MessageId is not carried over.
        /// </summary>
        public OrganizationCandidate CreateCurrentSourceCandidate()
        {
            return new OrganizationCandidate(
                CandidateId,
                AccountId,
                SessionId,
                DestinationFolderFullName,
                DestinationUidValidity,
                DestinationMessageUid,
                SenderName,
                SenderAddress,
                Subject,
                ReceivedAt,
                ProFolder.Archive,
                wasContactProtected: false);
        }
    }
}
