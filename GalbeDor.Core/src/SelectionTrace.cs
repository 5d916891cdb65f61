/*
 * Immutable records describing a selection: the score components, a trace of one pick's
 * probabilities and counts, and the caller's options.
 */
namespace GalbeDor;

public record SelectionComponents(
    double DuePressure,
    double RelevantNeed,
    double GoalRelevance,
    double EvidenceGap,
    double Damping = 1);

/// <summary>
/// Record equality compares the Exclusions array by reference, not by contents, so two traces with
/// equal exclusion lists in separate arrays are unequal.
/// </summary>
public record SelectionTrace(
    string Policy, int ScopeVersion, string Facet, EvidenceChannel Channel, string Elicitation,
    string Pool, SelectionComponents Components, double CategoryProbability, double TargetProbability,
    double FamilyProbability, double VariantProbability, double JointProbability,
    int EligibleFamilies, int EligibleVariants, int RelevantOpportunities, int ConfirmedErrorOpportunities,
    int Contexts, string[] Exclusions, double FacetProbability = 1);

/// <summary>
/// Both arrays may be null, and as in the trace they compare by reference under record equality.
/// </summary>
public record SelectionOptions(
    string[]? CoolingItems = null,
    string[]? RecentPicks = null,
    string LongQuestions = "balanced");
