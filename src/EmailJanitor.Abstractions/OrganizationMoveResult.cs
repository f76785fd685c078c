namespace EmailJanitor.Abstractions;

/// <summary>
/// Aggregate outcome across all move operations in one OrganizeAsync, EmptyFolderAsync or UndoFolderEmptyAsync call.
/// </summary>
public sealed record OrganizationMoveResult(
	int Requested,
	int Moved,
	int Skipped,
	IReadOnlyList<Guid> MovedCandidateIds,
	IReadOnlyDictionary<string, int> DestinationCounts,
	OrganizationFailureKind? FailureKind = null,
	OrganizationInboxRemainderSummary? InboxRemainder = null,
	IReadOnlyList<OrganizationMovedMessageReceipt>? VerifiedMoves = null,
	int BillsFifoArchived = 0)
{
	/// <summary>True when every requested item was either moved or deliberately skipped.</summary>
	public bool Completed =>
		FailureKind is null
		&& Requested >= 0
		&& Moved >= 0
		&& Skipped >= 0
		&& Moved + Skipped == Requested
		&& MovedCandidateIds.Count == Moved
		&& MovedCandidateIds.Distinct().Count() == Moved
		&& DestinationCounts.Values.Sum() == Moved
		&& BillsFifoArchived >= 0
		&& (InboxRemainder?.IsConsistent ?? true)
		&& (VerifiedMoves is null
			|| (VerifiedMoves.Count == Moved
				&& VerifiedMoves.All(move => move.IsValid)
				&& VerifiedMoves.Select(move => move.CandidateId).Distinct().Count() == Moved
				&& VerifiedMoves.Select(move => move.CandidateId).ToHashSet().SetEquals(MovedCandidateIds)));

	/// <summary>True when the move completed and no item required a skipped fallback.</summary>
	public bool Succeeded => Completed && Skipped == 0;
}
