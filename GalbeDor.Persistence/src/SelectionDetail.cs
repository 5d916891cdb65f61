/*
 * Bundles a decision summary, a selection and a replay result into one immutable record.
 */
namespace GalbeDor.Persistence;

public record SelectionDetail(DecisionSummary Decision, Selection Selection, ReplayResult Replay);
