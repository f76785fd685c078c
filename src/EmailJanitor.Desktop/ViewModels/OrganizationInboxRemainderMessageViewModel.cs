/*
 * Wraps one validated inbox-remainder message for display, turning its sender fields, receipt time
 * and reason code into ready-to-show strings. The constructor rejects null or invalid messages, so
 * every property can read Message without further checks.
 */
using System.Globalization;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Inbox-remainder row; all text is inert mailbox data.</summary>
public sealed class OrganizationInboxRemainderMessageViewModel
{
    public OrganizationInboxRemainderMessageViewModel(OrganizationInboxRemainderMessage message)
    {
        // Null is checked before IsValid is read, so a null argument raises ArgumentNullException
        // rather than a NullReferenceException.
        Message = message ?? throw new ArgumentNullException(nameof(message));
        if (!message.IsValid)
            throw new ArgumentException("Inbox remainder message details must be valid.", nameof(message));
    }

    public OrganizationInboxRemainderMessage Message { get; }

    public string Sender =>
        !string.IsNullOrWhiteSpace(Message.SenderAddress)
        && !string.Equals(Message.SenderName, Message.SenderAddress, StringComparison.OrdinalIgnoreCase)
            ? $"{Message.SenderName} · {Message.SenderAddress}"
            : Message.SenderName;

    public string Subject => Message.Subject;
    /// <summary>
    /// The time is moved to the local zone and formatted with the current culture, so month names
    /// and the AM/PM marker follow user settings.
    /// </summary>
    public string Received => Message.ReceivedAt is { } received
        ? received.ToLocalTime().ToString("MMM d, yyyy · h:mm tt", CultureInfo.CurrentCulture)
        : "Received time unavailable";

    /// <summary>
    /// Any reason value not listed here falls to the generic last message instead of throwing.
    /// </summary>
    public string Reason => Message.Reason switch
    {
        OrganizationInboxRemainderReason.ArrivedOrAppearedAfterScan => "Arrived after this run was scanned",
        OrganizationInboxRemainderReason.LeftUnselected => "Left unselected during review",
        OrganizationInboxRemainderReason.CurrentDayProtected => "After today's cutoff",
        OrganizationInboxRemainderReason.MissingReceivedDate => "Received date could not be safely verified",
        OrganizationInboxRemainderReason.ExcludedJunkOrClutter => "Excluded from this run by existing safety policy",
        OrganizationInboxRemainderReason.DeletedFlagged => "Already marked deleted on the server",
        OrganizationInboxRemainderReason.MissingSenderMetadata => "Sender details were unavailable during scan",
        _ => "Left in Inbox for another verified server-side reason"
    };
}
