/*
 * Presents one validated mailbox preview message as display strings: a combined sender, the
 * subject, a local receive time and the read state.
 */
using System.Globalization;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Read-only mailbox preview row; text is inert display data.</summary>
public sealed class OrganizationMailboxMessageViewModel
{
    public OrganizationMailboxMessageViewModel(OrganizationMailboxMessage message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        if (!message.IsValid)
            throw new ArgumentException("Mailbox message preview must be valid.", nameof(message));
    }

    public OrganizationMailboxMessage Message { get; }
    public uint MessageUid => Message.MessageUid;

    /// <summary>
    /// The address is appended only when it is present and differs from the name ignoring case;
    /// otherwise the name alone is shown.
    /// </summary>
    public string Sender =>
        !string.IsNullOrWhiteSpace(Message.SenderAddress)
        && !string.Equals(Message.SenderName, Message.SenderAddress, StringComparison.OrdinalIgnoreCase)
            ? $"{Message.SenderName} · {Message.SenderAddress}"
            : Message.SenderName;

    public string Subject => Message.Subject;
    /// <summary>
    /// A null ReceivedAt shows "Date unavailable"; otherwise the time is shifted to local time
    /// before formatting with the current culture.
    /// </summary>
    public string Received => Message.ReceivedAt is { } received
        ? received.ToLocalTime().ToString("MMM d, yyyy · h:mm tt", CultureInfo.CurrentCulture)
        : "Date unavailable";

    public string ReadStatus => Message.IsRead ? "Read" : "Unread";
    /// <summary>
    /// IsUnread is the boolean inverse of IsRead, while ReadStatus carries the same state as text.
    /// </summary>
    public bool IsUnread => !Message.IsRead;
}
