namespace GalbeDor;

/// <summary>A count by reason.</summary>
public record SelectionExclusion(string Code, int Count, string Text);

/// <summary>An audit row for a selection candidate.</summary>
public record SelectionCandidate(
    string TargetId,
    int ScopeVersion,
    string Category,
    double Utility,
    SelectionComponents Components,
    double Probability,
    bool InPool,
    bool Picked);
