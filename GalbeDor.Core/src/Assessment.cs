namespace GalbeDor;

/// <summary>An assessment of an attempt.</summary>
public record Assessment(string AttemptId, int Revision, UnitJudgment[] Units, string Source, DateTimeOffset At, string? Reason = null, bool Excluded = false, string Protocol = "ielts.practice.v1");
