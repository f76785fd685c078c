using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Display wrapper for a Basic Mode by-sender deletion group.
/// </summary>
public sealed class BasicJunkCandidateViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    /// <summary>
    /// Every candidate starts selected; the constructor does not call the callback, so the owner
    /// refreshes its counts after adding items.
    /// </summary>
    private bool _isSelected = true;

    /// <summary>
    /// Initializes a new instance of the BasicJunkCandidateViewModel class.
    /// </summary>
    public BasicJunkCandidateViewModel(BasicJunkCandidate candidate, Action selectionChanged)
    {
        // Candidate never changes after construction, so the display properties read straight from
        // it without notifications.
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        // Required because IsSelected calls it on every change.
        _selectionChanged = selectionChanged ?? throw new ArgumentNullException(nameof(selectionChanged));
    }

    /// <summary>
    /// Gets the candidate.
    /// </summary>
    public BasicJunkCandidate Candidate { get; }

    /// <summary>
    /// Gets or sets a value indicating whether selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                // Runs only when the value actually changes, so setting the same value again
                // raises nothing.
                _selectionChanged();
            }
        }
    }

    /// <summary>
    /// Gets the sender name.
    /// </summary>
    public string SenderName => Candidate.SenderName;

    /// <summary>
    /// Gets the sender address.
    /// </summary>
    public string SenderAddress => Candidate.SenderAddress;

    /// <summary>
    /// Gets the subject.
    /// </summary>
    public string Subject => Candidate.Subject;

    /// <summary>
    /// Gets the received at.
    /// </summary>
    public DateTimeOffset? ReceivedAt => Candidate.ReceivedAt;

    /// <summary>
    /// Gets the received display.
    /// </summary>
    public string ReceivedDisplay => Candidate.ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy") ?? "Date unavailable";

    /// <summary>
    /// Gets the category display.
    /// </summary>
    public string CategoryDisplay => Candidate.Category switch
    {
        BasicJunkCategory.AdvertisingPromotions => "Advertising / Promotions",
        BasicJunkCategory.Newsletters => "Newsletter",
        BasicJunkCategory.SocialNotifications => "Social notification",
        BasicJunkCategory.MarketingBulk => "Marketing / Bulk",
        _ => "Junk"
    };
}
