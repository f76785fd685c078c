/*
 * Wraps one organization candidate for review, holding whether it is included and which
 * destination it goes to. The destination list is the caller's collection, kept by reference, and
 * the chosen destination must be one of its entries. Each edit calls the changed callback, and a
 * destination change also calls destinationChanged with the old and new options. The destination
 * fixed at construction is the baseline for IsModified, and the display properties read straight
 * from the candidate.
 */
using System.Collections.ObjectModel;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// User review model for one mailbox-organization candidate.
/// </summary>
public sealed class OrganizationCandidateViewModel : ObservableObject
{
    private readonly Action _changed;
    private readonly Action<OrganizationCandidateViewModel, ProFolderOption, ProFolderOption> _destinationChanged;
    private readonly ProFolderOption _initialDestination;
    private ProFolderOption _selectedDestination;
    /// <summary>
    /// New candidates start included.
    /// </summary>
    private bool _isSelected = true;

    public OrganizationCandidateViewModel(
        OrganizationCandidate candidate,
        ObservableCollection<ProFolderOption> destinationOptions,
        Action changed,
        Action<OrganizationCandidateViewModel, ProFolderOption, ProFolderOption> destinationChanged,
        ProFolderOption? initialDestination = null,
        bool wasSenderMemoryApplied = false)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        DestinationOptions = destinationOptions
                             ?? throw new ArgumentNullException(nameof(destinationOptions));

        _changed = changed
                   ?? throw new ArgumentNullException(nameof(changed));
        _destinationChanged = destinationChanged
                              ?? throw new ArgumentNullException(nameof(destinationChanged));

        // Without an explicit destination, a trash recommendation takes the first trash option and
        // any other candidate takes the first non-trash option whose Value equals ProposedFolder.
        // First throws InvalidOperationException when nothing matches.
        _selectedDestination = initialDestination
                               ?? (candidate.IsTrashRecommendation
                                   ? DestinationOptions.First(option => option.IsTrash)
                                   : DestinationOptions.First(option =>
                                       option.Value == candidate.ProposedFolder
                                       && !option.IsTrash));

        // Only an explicitly passed destination can fail this check, since the defaults are taken
        // from the collection itself.
        if (!DestinationOptions.Contains(SelectedDestination))
        {
            throw new ArgumentException(
                "The initial destination must belong to the candidate destination collection.",
                nameof(initialDestination));
        }

        // Captured once as the IsModified baseline; later selections never change it.
        _initialDestination = SelectedDestination;
        WasSenderMemoryApplied = wasSenderMemoryApplied;
    }

    public OrganizationCandidate Candidate { get; }

    public ObservableCollection<ProFolderOption> DestinationOptions { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetProperty(ref _isSelected, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsModified));
            _changed();
        }
    }

    public ProFolderOption SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The old value is read before SetProperty overwrites the field, so the callback
            // receives both.
            ProFolderOption previous = _selectedDestination;

            if (!SetProperty(ref _selectedDestination, value))
            {
                return;
            }

            OnPropertyChanged(nameof(DestinationDisplayName));
            OnPropertyChanged(nameof(IsModified));
            // The general change callback runs before the destination-specific one.
            _changed();
            _destinationChanged(this, previous, value);
        }
    }

    public ProFolderOption InitialDestination => _initialDestination;

    public bool WasSenderMemoryApplied { get; }

    public string SenderName => Candidate.SenderName;

    public string SenderAddress => Candidate.SenderAddress;

    public string Subject => Candidate.Subject;

    public string DestinationDisplayName => SelectedDestination.DisplayName;

    /// <summary>
    /// True when the candidate is excluded or moved off the baseline; switching to another option
    /// and back to the initial one makes it false again if the candidate is still selected.
    /// </summary>
    public bool IsModified =>
        !IsSelected || SelectedDestination != _initialDestination;

    /// <summary>
    /// Converted to local time before formatting; a missing date shows fallback text.
    /// </summary>
    public string ReceivedDisplay =>
        Candidate.ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy · h:mm tt") ?? "Date unavailable";

    public string ProtectionLabel
    {
        get
        {
            // Sender memory outranks the trash recommendation, which outranks contact protection.
            if (WasSenderMemoryApplied)
            {
                return "From now on preference";
            }

            if (Candidate.IsTrashRecommendation)
            {
                return Candidate.JunkCategory switch
                {
                    BasicJunkCategory.AdvertisingPromotions => "Junk recommendation · Advertising",
                    BasicJunkCategory.MarketingBulk => "Junk recommendation · Bulk marketing",
                    _ => "Junk recommendation"
                };
            }

            return Candidate.WasContactProtected
                ? "Protected sender"
                : "Classified message";
        }
    }
}
