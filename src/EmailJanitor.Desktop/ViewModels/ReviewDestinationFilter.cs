/*
 * Builds the destination filter chips for the review list and tests candidates against the
 * selected chip. The list starts with an All chip, followed by one chip per destination grouped
 * without regard to case, with Trash first and the rest in alphabetical order. A selected
 * destination that no longer appears is kept as a zero-count chip, so the selection stays visible.
 * A null or blank selection means All.
 */
namespace EmailJanitor.Desktop.ViewModels;

public sealed record ReviewDestinationFilterChipViewModel(
    string? Destination,
    string DisplayName,
    int Count,
    bool IsSelected)
{
    /// <summary>
    /// A null Destination marks the All chip, and N0 formats the count with the current culture's
    /// thousands separators.
    /// </summary>
    public string AccessibilityName =>
        Destination is null
            ? $"All destinations, {Count:N0} messages"
            : $"{DisplayName}, {Count:N0} messages";
}

public static class ReviewDestinationFilter
{
    public static IReadOnlyList<ReviewDestinationFilterChipViewModel> BuildChips(
        IEnumerable<string> destinations,
        string? selectedDestination)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        // Blank destinations are dropped before counting, so they are not included in the All
        // count either.
        var destinationList = destinations
            .Where(destination => !string.IsNullOrWhiteSpace(destination))
            .ToArray();
        // Each group's key keeps the spelling of its first occurrence. Example: Bills, bills,
        // Archive, Trash gives Trash 1, Archive 1, Bills 2, and All shows 4.
        var groups = destinationList
            .GroupBy(destination => destination, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Destination = group.Key,
                Count = group.Count()
            })
            .OrderBy(group =>
                !string.Equals(group.Destination, "Trash", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(group => group.Destination, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The extra capacity covers the All chip and a possible stale selected chip.
        var chips = new List<ReviewDestinationFilterChipViewModel>(groups.Length + 2)
        {
            new(null, "All", destinationList.Length, string.IsNullOrWhiteSpace(selectedDestination))
        };
        foreach (var group in groups)
        {
            chips.Add(new ReviewDestinationFilterChipViewModel(
                group.Destination,
                group.Destination,
                group.Count,
                string.Equals(group.Destination, selectedDestination, StringComparison.OrdinalIgnoreCase)));
        }

        // A selection that matches no group is added last, with a count of 0 and marked as
        // selected.
        if (!string.IsNullOrWhiteSpace(selectedDestination)
            && groups.All(group =>
                !string.Equals(group.Destination, selectedDestination, StringComparison.OrdinalIgnoreCase)))
        {
            chips.Add(new ReviewDestinationFilterChipViewModel(
                selectedDestination, selectedDestination, 0, true));
        }

        return chips;
    }

    public static bool Matches(string candidateDestination, string? selectedDestination)
    {
        // A blank selection matches every candidate; otherwise the comparison ignores case, as the
        // grouping does.
        return string.IsNullOrWhiteSpace(selectedDestination)
            || string.Equals(candidateDestination, selectedDestination,
                StringComparison.OrdinalIgnoreCase);
    }
}
