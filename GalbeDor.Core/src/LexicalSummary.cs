namespace GalbeDor;

/// Direct, contextual and combined scores of a target within one scope
/// version, with their group counts and coverage reported separately.
public record LexicalSummary(string TargetId, int ScopeVersion, string Facet,
    EvidenceChannel Channel, string Elicitation,
    double? Direct, double? Contextual, double? Combined,
    int DirectGroups, int ContextualGroups,
    bool DirectCoverage, bool ContextualCoverage, string Interpretation);
