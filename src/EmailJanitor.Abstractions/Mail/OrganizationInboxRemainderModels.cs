/*
 * Explains why messages are still visible in an inbox after an organizing pass. Each leftover
 * message carries one reason, and the summary keeps a count per reason. IsConsistent requires the
 * counts to be non-negative and to add up to the server-visible total. When a message list is
 * attached, it must also match those counts exactly.
 */
namespace EmailJanitor.Abstractions;

public sealed record OrganizationInboxRemainderMessage(
    uint MessageUid,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt,
    OrganizationInboxRemainderReason Reason)
{
    /// <summary>
    /// Only the UID, sender name and subject are checked. SenderAddress and ReceivedAt may be blank
    /// or null.
    /// </summary>
    public bool IsValid => MessageUid > 0 && !string.IsNullOrWhiteSpace(SenderName) && !string.IsNullOrWhiteSpace(Subject);
}

public sealed record OrganizationInboxRemainderSummary(
    int ServerVisibleRemaining,
    int ArrivedOrAppearedAfterScan,
    int LeftUnselected,
    int CurrentDayProtected,
    int MissingReceivedDate,
    int ExcludedJunkOrClutter,
    int DeletedFlagged,
    int MissingSenderMetadata,
    int OtherFromOriginalSnapshot,
    IReadOnlyList<OrganizationInboxRemainderMessage>? Messages = null)
{
    /// <summary>
    /// For example, 3 left unselected plus 2 protected for the current day gives 5, which must
    /// equal ServerVisibleRemaining for IsConsistent to hold.
    /// </summary>
    public int ExplainedRemaining =>
        ArrivedOrAppearedAfterScan + LeftUnselected + CurrentDayProtected +
        MissingReceivedDate + ExcludedJunkOrClutter + DeletedFlagged +
        MissingSenderMetadata + OtherFromOriginalSnapshot;

    /// <summary>
    /// A null list is never complete. Otherwise the list needs one entry per remaining message,
    /// with unique UIDs, and its per-reason tallies must equal each count field.
    /// </summary>
    public bool HasCompleteMessageDetails =>
        Messages is not null &&
        Messages.Count == ServerVisibleRemaining &&
        Messages.All(message => message.IsValid) &&
        Messages.Select(message => message.MessageUid).Distinct().Count() == Messages.Count &&
        CountReason(OrganizationInboxRemainderReason.ArrivedOrAppearedAfterScan) == ArrivedOrAppearedAfterScan &&
        CountReason(OrganizationInboxRemainderReason.LeftUnselected) == LeftUnselected &&
        CountReason(OrganizationInboxRemainderReason.CurrentDayProtected) == CurrentDayProtected &&
        CountReason(OrganizationInboxRemainderReason.MissingReceivedDate) == MissingReceivedDate &&
        CountReason(OrganizationInboxRemainderReason.ExcludedJunkOrClutter) == ExcludedJunkOrClutter &&
        CountReason(OrganizationInboxRemainderReason.DeletedFlagged) == DeletedFlagged &&
        CountReason(OrganizationInboxRemainderReason.MissingSenderMetadata) == MissingSenderMetadata &&
        CountReason(OrganizationInboxRemainderReason.OtherFromOriginalSnapshot) == OtherFromOriginalSnapshot;

    /// <summary>
    /// A missing list is acceptable, but a supplied list must pass every HasCompleteMessageDetails
    /// check.
    /// </summary>
    public bool IsConsistent =>
        ServerVisibleRemaining >= 0 &&
        ArrivedOrAppearedAfterScan >= 0 &&
        LeftUnselected >= 0 &&
        CurrentDayProtected >= 0 &&
        MissingReceivedDate >= 0 &&
        ExcludedJunkOrClutter >= 0 &&
        DeletedFlagged >= 0 &&
        MissingSenderMetadata >= 0 &&
        OtherFromOriginalSnapshot >= 0 &&
        ExplainedRemaining == ServerVisibleRemaining &&
        (Messages is null || HasCompleteMessageDetails);

    /// <summary>
    /// With no list, every reason tallies to 0.
    /// </summary>
    private int CountReason(OrganizationInboxRemainderReason reason)
        => Messages?.Count(message => message.Reason == reason) ?? 0;
}
