/*
 * Represents one completed-run message as a selectable row that tracks whether it has been undone.
 * Sender, subject and time are copied from the receipt at construction, while the receipt itself
 * is replaced when MarkUndone supplies the restore receipt. Selection changes and undo both invoke
 * the supplied callback to notify the owner, and an undone row cannot be selected.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Single completed-run message row; rows already undone cannot be selected for Undo.</summary>
public sealed class OrganizationRunMessageViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    private OrganizationMovedMessageReceipt _receipt;
    private bool _isSelected;
    private bool _isUndone;
    private string _undoDestinationDisplayName = string.Empty;

    public OrganizationRunMessageViewModel(OrganizationMovedMessageReceipt receipt, Action selectionChanged)
    {
        _receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        if (!receipt.IsValid)
            throw new ArgumentException("A post-run message requires a valid server-verified move receipt.", nameof(receipt));

        _selectionChanged = selectionChanged ?? throw new ArgumentNullException(nameof(selectionChanged));
        CandidateId = receipt.CandidateId;
        // A blank sender name falls back to the receipt's address.
        SenderName = string.IsNullOrWhiteSpace(receipt.SenderName) ? receipt.SenderAddress : receipt.SenderName.Trim();
        SenderAddress = receipt.SenderAddress.Trim();
        Subject = string.IsNullOrWhiteSpace(receipt.Subject) ? "(No subject)" : receipt.Subject.Trim();
        ReceivedAt = receipt.ReceivedAt;
    }

    /// <summary>Current verified receipt; updated after a receipt-bound Undo.</summary>
    public OrganizationMovedMessageReceipt Receipt => _receipt;
    public Guid CandidateId { get; }
    public string SenderName { get; }
    public string SenderAddress { get; }
    public string Subject { get; }
    public DateTimeOffset? ReceivedAt { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting true on an undone row stores false, and the callback runs only when the
            // stored value actually changes.
            var selected = value && !IsUndone;
            if (SetProperty(ref _isSelected, selected))
                _selectionChanged();
        }
    }

    public bool IsUndone
    {
        get => _isUndone;
        private set
        {
            // IsUndoAvailable and UndoStatusText derive from IsUndone, so their change notices are
            // raised only when it changes.
            if (SetProperty(ref _isUndone, value))
            {
                OnPropertyChanged(nameof(IsUndoAvailable));
                OnPropertyChanged(nameof(UndoStatusText));
            }
        }
    }

    public bool IsUndoAvailable => !IsUndone;
    public string UndoStatusText => IsUndone ? "Restored to " + _undoDestinationDisplayName + " and confirmed on the server" : string.Empty;
    /// <summary>
    /// LocalDateTime converts to the local zone, and the format uses the current culture
    /// implicitly; a null time shows "Date unavailable".
    /// </summary>
    public string ReceivedDisplay => ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy · h:mm tt") ?? "Date unavailable";

    /// <summary>
    /// Replaces the original move receipt with a server-verified restore
    /// receipt and marks the row as undone.
    /// </summary>
    public void MarkUndone(
        OrganizationMovedMessageReceipt verifiedRestoreReceipt,
        string restoreDestinationDisplayName)
    {
        ArgumentNullException.ThrowIfNull(verifiedRestoreReceipt);
        // The receipt must be valid and carry this row's CandidateId, so a restore receipt cannot
        // be attached to another message.
        if (!verifiedRestoreReceipt.IsValid || verifiedRestoreReceipt.CandidateId != CandidateId)
            throw new ArgumentException("The server-verified undo receipt does not match this completed-run message.", nameof(verifiedRestoreReceipt));

        ArgumentException.ThrowIfNullOrWhiteSpace(restoreDestinationDisplayName);
        _receipt = verifiedRestoreReceipt;
        _undoDestinationDisplayName = restoreDestinationDisplayName.Trim();
        // Selection is cleared through the field rather than the IsSelected setter, so the
        // callback does not fire here; it runs once at the end, after the row is both deselected
        // and undone.
        _isSelected = false;
        OnPropertyChanged(nameof(Receipt));
        OnPropertyChanged(nameof(IsSelected));
        IsUndone = true;
        _selectionChanged();
    }
}
