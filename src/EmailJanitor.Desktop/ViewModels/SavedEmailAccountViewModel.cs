/*
 * Holds the observable state of one saved account row: the address, the provider name, whether it
 * is active, and whether it is included in organization. StatusText depends on IsActive, so a
 * change to IsActive also raises StatusText.
 */
namespace EmailJanitor.Desktop.ViewModels;

public sealed class SavedEmailAccountViewModel : ObservableObject
{
    private bool _isActive;
    private bool _isSelectedForOrganization;

    public SavedEmailAccountViewModel(string emailAddress, string providerDisplayName, bool isActive,
        bool isSelectedForOrganization = true)
    {
        // A null address or provider name throws at construction time, so both strings are always
        // non-null.
        EmailAddress = emailAddress ?? throw new ArgumentNullException(nameof(emailAddress));
        ProviderDisplayName = providerDisplayName ?? throw new ArgumentNullException(nameof(providerDisplayName));
        _isActive = isActive;
        _isSelectedForOrganization = isSelectedForOrganization;
    }

    public string EmailAddress { get; }
    public string ProviderDisplayName { get; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // StatusText is raised only when SetProperty reports an actual change.
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public bool IsSelectedForOrganization
    {
        get => _isSelectedForOrganization;
        set => SetProperty(ref _isSelectedForOrganization, value);
    }

    public string StatusText => IsActive ? "Active" : "Saved";
}
