/*
 * Describes one message's proposed handling: either an Organize recommendation carrying a
 * destination folder or a Trash recommendation carrying a junk category. The public constructor
 * can only build Organize candidates, and CreateTrashRecommendation is the only public way to
 * build a Trash one. Both paths, and JSON deserialization, go through the private constructor,
 * which normalizes the sender, tidies the content-rule strings and checks that the field the kind
 * needs is present. Classification, billing and diagnostic details are init-only and are set after
 * construction through object initializers or with-expressions.
 */
using System.Text.Json.Serialization;

namespace EmailJanitor.Abstractions;

/// <summary>
/// A sender-derived proposal for which PRO category management folder should contain a
/// message.
/// </summary>
/// <remarks>
/// The candidate intentionally carries provenance and review metadata instead of being an
/// anonymous tuple. The sender address is normalized on construction so that a single,
/// stable sender identity is available.
/// </remarks>
public sealed record OrganizationCandidate
{
    /// <summary>
    /// Forwards to the private constructor with the Organize kind and no junk category, so the
    /// Organize validation there applies to every candidate built this way.
    /// </summary>
    public OrganizationCandidate(
        Guid candidateId,
        string accountId,
        Guid sessionId,
        string folderFullName,
        uint folderUidValidity,
        uint messageUid,
        string senderName,
        string senderAddress,
        string subject,
        DateTimeOffset? receivedAt,
        ProFolder proposedFolder,
        bool wasContactProtected,
        string? contentRuleDestinationName = null,
        string? contentRuleMatch = null)
        : this(
            candidateId,
            accountId,
            sessionId,
            folderFullName,
            folderUidValidity,
            messageUid,
            senderName,
            senderAddress,
            subject,
            receivedAt,
            OrganizationRecommendationKind.Organize,
            proposedFolder,
            null,
            wasContactProtected,
            contentRuleDestinationName,
            contentRuleMatch)
    {
    }

    /// <summary>
    /// System.Text.Json uses this constructor, so deserialized candidates get the same
    /// normalization and checks; the serializer sets the init-only properties after it runs.
    /// </summary>
    [JsonConstructor]
    private OrganizationCandidate(
        Guid candidateId,
        string accountId,
        Guid sessionId,
        string folderFullName,
        uint folderUidValidity,
        uint messageUid,
        string senderName,
        string senderAddress,
        string subject,
        DateTimeOffset? receivedAt,
        OrganizationRecommendationKind recommendationKind,
        ProFolder? proposedFolder,
        BasicJunkCategory? junkCategory,
        bool wasContactProtected,
        string? contentRuleDestinationName = null,
        string? contentRuleMatch = null)
    {
        CandidateId = candidateId;
        AccountId = accountId;
        SessionId = sessionId;
        FolderFullName = folderFullName;
        FolderUidValidity = folderUidValidity;
        MessageUid = messageUid;
        SenderName = senderName;
        // Only the normalized address is stored and the raw input is discarded, so candidates from
        // the same sender compare by one identity.
        SenderAddress = OrganizationIdentity.NormalizeAddress(senderAddress);
        Subject = subject;
        ReceivedAt = receivedAt;
        RecommendationKind = recommendationKind;
        ProposedFolder = proposedFolder;
        JunkCategory = junkCategory;
        WasContactProtected = wasContactProtected;
        // Null or whitespace-only values become null and others are trimmed, so "  Receipts " is
        // stored as "Receipts". This keeps WasContentRuleApplied false for blank names.
        ContentRuleDestinationName = string.IsNullOrWhiteSpace(contentRuleDestinationName)
            ? null
            : contentRuleDestinationName.Trim();
        ContentRuleMatch = string.IsNullOrWhiteSpace(contentRuleMatch)
            ? null
            : contentRuleMatch.Trim();
        // The checks run after every property is assigned, and a throw means no instance is
        // returned. Each check only requires the field that matches the kind.
        if (recommendationKind == OrganizationRecommendationKind.Organize &&
            proposedFolder is null)
        {
            throw new ArgumentException(
                "An organization recommendation requires a destination folder.",
                nameof(proposedFolder));
        }

        // A Trash recommendation without a junk category is rejected here, whichever path reached
        // this constructor.
        if (recommendationKind == OrganizationRecommendationKind.Trash &&
            junkCategory is null)
        {
            throw new ArgumentException(
                "A Trash recommendation requires a Basic junk category.",
                nameof(junkCategory));
        }
    }

    public Guid CandidateId { get; }
    public string AccountId { get; }
    public Guid SessionId { get; }
    public string FolderFullName { get; }
    public uint FolderUidValidity { get; }
    public uint MessageUid { get; }
    public string SenderName { get; }
    public string SenderAddress { get; }
    public string Subject { get; }

    /// <summary>
    /// Mail text that content rules can match against.
    /// </summary>
    public string SearchBodyText { get; init; } = string.Empty;
    public DateTimeOffset? ReceivedAt { get; }
    public OrganizationRecommendationKind RecommendationKind { get; }
    /// <summary>
    /// The template's Organize destination, or <see langword="null"/> for a
    /// Trash recommendation.
    /// </summary>
    public ProFolder? ProposedFolder { get; }
    public BasicJunkCategory? JunkCategory { get; }
    public bool WasContactProtected { get; }

    /// <summary>
    /// The content rule's final destination name, or <see langword="null"/> when
    /// no rule fired.
    /// </summary>
    public string? ContentRuleDestinationName { get; init; }
    /// <summary>
    /// This property and ContentRuleDestinationName have init setters, so an initializer or
    /// with-expression can replace them without the constructor's trimming and null mapping.
    /// </summary>
    public string? ContentRuleMatch { get; init; }

    public string? CompanyLabel { get; init; }
    /// <summary>
    /// Stays 0 unless an initializer sets it. The two strings below default to empty rather than
    /// null.
    /// </summary>
    public int ClassificationStep { get; init; }
    public string ClassificationReason { get; init; } = String.Empty;
    public string ClassificationIntent { get; init; } = "";

    /// <summary>
    /// Amount and DueDate stay null and AutoPay stays false unless set. DueDate is kept as text and
    /// is not parsed here.
    /// </summary>
    public decimal? Amount { get; init; }
    public string? DueDate { get; init; }
    public bool AutoPay { get; init; }

    /// <summary>
    /// True when the message's authenticated From/Sender domain failed DMARC.
    /// A false value covers "unknown" too.
    /// </summary>
    public bool DmarcFailed { get; init; }

    public bool IsMixedSender { get; init; }

    /// <summary>
    /// True when body inspection failed for this message within the current run.
    /// </summary>
    public bool BodyInspectionFailed { get; init; }

    public bool WasMemoryFill { get; init; }

    public bool IsSupplementalSource { get; init; }

    public bool IsSpamCleanup { get; init; }

    /// <summary>
    /// Computed on every read, so it also reflects a destination name assigned later through the
    /// init setter.
    /// </summary>
    public bool WasContentRuleApplied => !string.IsNullOrWhiteSpace(ContentRuleDestinationName);

    public bool IsTrashRecommendation =>
        RecommendationKind == OrganizationRecommendationKind.Trash;

    /// <summary>
    /// Always passes no folder, no content-rule values and wasContactProtected false. The Trash
    /// kind lets the private constructor accept the missing folder.
    /// </summary>
    public static OrganizationCandidate CreateTrashRecommendation(
        Guid candidateId,
        string accountId,
        Guid sessionId,
        string folderFullName,
        uint folderUidValidity,
        uint messageUid,
        string senderName,
        string senderAddress,
        string subject,
        DateTimeOffset? receivedAt,
        BasicJunkCategory junkCategory) =>
        new(
            candidateId,
            accountId,
            sessionId,
            folderFullName,
            folderUidValidity,
            messageUid,
            senderName,
            senderAddress,
            subject,
            receivedAt,
            OrganizationRecommendationKind.Trash,
            proposedFolder: null,
            junkCategory: junkCategory,
            wasContactProtected: false);

}
