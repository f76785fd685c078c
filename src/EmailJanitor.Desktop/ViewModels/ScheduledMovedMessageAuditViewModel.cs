/*
 * Turns a valid moved-message receipt into fixed display text for one audit row. A blank sender
 * name falls back to the sender address, and a blank subject shows "(No subject)".
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Immutable detail row synthesized from a committed destination receipt. It
/// renders provenance and result facts only; it is not a source message and has
/// no server-side action available.
/// </summary>
public sealed class ScheduledMovedMessageAuditViewModel
{
    public ScheduledMovedMessageAuditViewModel(OrganizationMovedMessageReceipt receipt)
    {
        Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        // Invalid receipts are rejected here, so every row that gets built has passed
        // receipt.IsValid.
        if (!receipt.IsValid)
        {
            throw new ArgumentException(
                "A scheduled moved-message audit row requires a valid server-verified move receipt.",
                nameof(receipt));
        }

        CandidateId = receipt.CandidateId;
        SenderName = string.IsNullOrWhiteSpace(receipt.SenderName)
            ? receipt.SenderAddress.Trim()
            : receipt.SenderName.Trim();
        SenderAddress = receipt.SenderAddress.Trim();
        Subject = string.IsNullOrWhiteSpace(receipt.Subject)
            ? "(No subject)"
            : receipt.Subject.Trim();
        Destination = receipt.DestinationDisplayName.Trim();
        ReceivedAt = receipt.ReceivedAt;
    }

    public OrganizationMovedMessageReceipt Receipt { get; }
    public Guid CandidateId { get; }
    public string SenderName { get; }
    public string SenderAddress { get; }
    public string Subject { get; }
    public string Destination { get; }
    public DateTimeOffset? ReceivedAt { get; }
    /// <summary>
    /// Converted to local time on each read and formatted with the current culture; a missing time
    /// shows "Date unavailable".
    /// </summary>
    public string ReceivedDisplay => ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy · h:mm tt") ?? "Date unavailable";
    /// <summary>
    /// Both status texts are constants, the same for every row.
    /// </summary>
    public string AuthorizationText => "Exact sender · From now on";
    public string ServerStatusText => "Moved";
}
