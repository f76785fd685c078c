/*
 * Immutable record pairing a destination string with a long count.
 */
namespace EmailJanitor.Desktop.ViewModels;

public sealed record OrganizationDestinationStatisticViewModel(
    string Destination,
    long Count);
