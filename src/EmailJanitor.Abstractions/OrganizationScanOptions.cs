namespace EmailJanitor.Abstractions;

/// <summary>
/// Options passed to IOrganizationService.ScanForOrganizationAsync(). Carries
/// per-call settings the caller wants applied to the scan (e.g., the daily
/// cutoff time for the current-day protection).
/// </summary>
public sealed record OrganizationScanOptions(
	TimeOnly DailyCutoffLocal,
	IReadOnlyList<OrganizationContentRule>? ContentRules = null,
	bool ApplyUserContentRules = false,
	IReadOnlyList<string>? OwnEmailAddresses = null,
	IReadOnlyList<string>? CustomDestinationNames = null,
	bool IncludeOtherFolders = false)
{
	/// <summary>
	/// Midnight (TimeOnly.MinValue) marks the cutoff as disabled, so 00:00 cannot serve as a real
	/// cutoff.
	/// </summary>
	public static TimeOnly DisabledDailyCutoff { get; } = TimeOnly.MinValue;
	/// <summary>
	/// 17:00 local time, used by Default. EffectiveContentRules never returns null; it falls back
	/// to an empty array.
	/// </summary>
	public static TimeOnly DefaultDailyCutoff { get; } = new TimeOnly(17, 0);

	/// <summary>
	/// Default options instance, using the default cutoff.
	/// </summary>
	public static OrganizationScanOptions Default { get; } =
		new OrganizationScanOptions(DefaultDailyCutoff);

	/// <summary>True when a non-disabled cutoff is set.</summary>
	public bool IsCurrentDayProtectionEnabled => OrganizationCurrentDayPolicy.IsProtectionEnabled(DailyCutoffLocal);

	/// <summary>
	/// Content rules the core scan may apply. When <see cref="ApplyUserContentRules"/>
	/// is false, or no rules are set, no content rules are returned.
	/// </summary>
	public IReadOnlyList<OrganizationContentRule> EffectiveContentRules =>
		ApplyUserContentRules && ContentRules is { Count: > 0 }
			? ContentRules
			: Array.Empty<OrganizationContentRule>();
}
