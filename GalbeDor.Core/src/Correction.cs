/*
 * Immutable record of a correction to one attempt; Excluded defaults to false when the caller
 * omits it.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

public record Correction(
    string AttemptId,
    int ExpectedRevision,
    UnitJudgment[] Units,
    string Reason,
    bool Excluded = false);
