/*
 * Holds one destination name and message count for a completed run, with a command that hands the
 * trimmed name to the supplied open callback when drilldown is available.
 */
namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Friendly completed-run destination count; never contains message locations.</summary>
public sealed class OrganizationRunDestinationCardViewModel
{
    public OrganizationRunDestinationCardViewModel(string destination, int count, bool drilldownAvailable, Action<string> open)
    {
        if (string.IsNullOrWhiteSpace(destination))
            throw new ArgumentException("A destination name is required.", nameof(destination));
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        Destination = destination.Trim();
        Count = count;
        IsDrilldownAvailable = drilldownAvailable;
        // The lambda reads the trimmed Destination; the can-execute result never changes because
        // IsDrilldownAvailable is set only here.
        OpenCommand = new RelayCommand(() => open(Destination), () => IsDrilldownAvailable);
    }

    public string Destination { get; }
    public int Count { get; }
    public bool IsDrilldownAvailable { get; }
    public RelayCommand OpenCommand { get; }
}
