/*
 * Holds the fixed content of the Help page: a title, an introduction, and an ordered list of steps
 * for each of two providers, plus the page currently selected. ShowAppPasswordHelpCommand selects
 * the app password page and then raises NavigationRequested, so whatever hosts this view model can
 * switch to it.
 */
namespace EmailJanitor.Desktop.ViewModels;

/// <summary>One provider's steps to create an app password.</summary>
public sealed record AppPasswordGuide(string ProviderName, IReadOnlyList<string> Steps);

/// <summary>The Help page: how to get the app password that Gmail and Yahoo Mail require.</summary>
public sealed class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Starts on the app password page, which is the only page this class ever selects itself.
    /// </summary>
    private SupportPage _currentPage = SupportPage.AppPasswordHelp;

    public HelpViewModel()
    {
        ShowAppPasswordHelpCommand = new RelayCommand(() =>
        {
            // The page is set before the event is raised, so handlers already see the updated
            // CurrentPage.
            PrepareForDisplay(SupportPage.AppPasswordHelp);
            NavigationRequested?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>Raised when a help link elsewhere asks for the Help page.</summary>
    public event EventHandler? NavigationRequested;

    public RelayCommand ShowAppPasswordHelpCommand { get; }

    public SupportPage CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public string Title => "Get an app password";

    public string Introduction =>
        "E-Mail Janitor signs in with an app password that your provider issues for one program. " +
        "Your normal mailbox password is never requested. You can revoke the app password at any time in your account settings.";

    /// <summary>
    /// Each provider's steps are kept in the order the user follows them.
    /// </summary>
    public IReadOnlyList<AppPasswordGuide> AppPasswordGuides { get; } =
    [
        new AppPasswordGuide("Gmail",
        [
            "Sign in to your Google Account and open Security.",
            "Turn on 2-Step Verification if it is off; app passwords need it.",
            "Open App passwords, enter a name such as E-Mail Janitor and choose Create.",
            "Copy the 16-character password and paste it into the App password field, without spaces."
        ]),
        new AppPasswordGuide("Yahoo Mail",
        [
            "Sign in to Yahoo and open Account info, then Account security.",
            "Choose Generate app password (or Manage app passwords).",
            "Enter a name such as E-Mail Janitor and choose Generate password.",
            "Copy the password and paste it into the App password field."
        ])
    ];

    /// <summary>
    /// Other code can call this to preselect a page without raising NavigationRequested.
    /// </summary>
    public void PrepareForDisplay(SupportPage page) => CurrentPage = page;
}
