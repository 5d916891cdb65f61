namespace GalbeDor;

/// <summary>An action a weakness note offers, for a target, with its text.</summary>
public record WeaknessAction(string Kind, string TargetId, string Text);

/// <summary>The cited evidence, as the learner's own words with the misses picked out.</summary>
public record WeaknessExample(string EvidenceId, string Span, string[] Mistakes, DateTimeOffset At);

/// <summary>A related target with its scope version and title.</summary>
public record RelatedTarget(string TargetId, int ScopeVersion, string Title);
