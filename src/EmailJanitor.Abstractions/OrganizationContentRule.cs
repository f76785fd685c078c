namespace EmailJanitor.Abstractions;

/// <summary>
/// One operator-defined content rule: messages matching one of its terms organize into
/// <see cref="DestinationName"/>.
/// </summary>
public sealed record OrganizationContentRule(
    string RuleId,
    IReadOnlyList<string> MatchTerms,
    string DestinationName,
    bool DestinationIsCustom);
