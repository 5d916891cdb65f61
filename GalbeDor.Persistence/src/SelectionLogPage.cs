/*
 * One page of decision summaries, with a nullable NextCursor and a separate Total count.
 */
namespace GalbeDor.Persistence;

public record SelectionLogPage(DecisionSummary[] Items, string? NextCursor, int Total);
