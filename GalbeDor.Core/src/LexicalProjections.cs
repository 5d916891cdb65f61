/*
 * Immutable records carry lexical progress, example, collocation and sense-family views, and a
 * validator checks their shape before they are returned. The validator checks positive scope
 * versions, non-negative counts, scores between 0 and 1, the weighted combined score, the
 * lowest-score rule and caps on list lengths. Composite checks reuse the single-record ones:
 * mastery validation runs the gap concept check on each progress entry and the collocation check
 * on the optional matrix. Broken rules throw LearningControlException with a status naming the
 * rule, while null arguments throw ArgumentNullException.
 */
namespace GalbeDor;

/// <summary>
/// ValidateGapConcept requires a positive ScopeVersion, non-negative group, encounter and error
/// counts, non-blank TargetId, PatternId and Title, and ratios from 0 to 1.
/// </summary>
public sealed record GapConcept(
    string? ItemId,
    string TargetId, int ScopeVersion, string PatternId, string PromptSetId,
    string Title, string Kind, string Facet,
    int DirectGroups, int ContextualGroups,
    double? Direct, double? Contextual, double? Combined,
    bool DirectCoverage, bool ContextualCoverage,
    int Encounters, DateTimeOffset? LastEncounter,
    DateTimeOffset? LastDemonstratedUse, int Errors,
    string[] RecurringMistakes, string[] Examples,
    DateTimeOffset? NextReview, string ReviewReason,
    string Interpretation, string EvidenceMode);

public sealed record MistakeClue(string Title, string MistakeKind, string? Channel, string? ErrorDescription, DateTimeOffset? LastEncounter, int Encounters, string NextHelp);

/// <summary>
/// The browser check requires 0 &lt;= Achieved &lt;= Possible with Possible above zero;
/// InterpretationChange, when present, must fit on one line of at most 200 characters and start
/// with up-to-, down-to- or maintained-at-.
/// </summary>
public sealed record LexicalEncounterExample(DateTimeOffset Date, string? Title, string EvidenceKind, string? PatternId, string? PromptSetId, string[]? PromptSetTitles, string? Channel, string? Format, int Achieved, int Possible, string? InterpretationChange);

/// <summary>
/// Exactly one of TargetId and ItemId may be set, and the browser check allows at most 12
/// Encounters and 4 PersistentMistakes.
/// </summary>
public sealed record ExampleBrowserProjection(
    string? TargetId, string? ItemId, string Mode,
    int ScopeVersion, string ScopeHash, int TotalEncounters,
    DateTimeOffset? LastEncounter, LexicalEncounterExample[] Encounters,
    bool EncountersUnavailable, MistakeClue[] PersistentMistakes,
    bool MistakesUnavailable, string? Interpretation);

/// <summary>
/// ValidateLexicalDetail rejects EncountersUnavailable set to true, so the default false is the
/// only value that passes.
/// </summary>
public record LexicalDetail(
    string TargetId, int ScopeVersion, string Title, string Lemma, string Sense, string Facet,
    EvidenceChannel? Channel, string? Elicitation, bool? Independent, string Mode,
    int Encounters, DateTimeOffset? LastEncounter, DateTimeOffset? LastDemonstratedUse,
    int Opportunities, int Errors, int Contexts, string[] Families, string[] Formats,
    int DirectGroups, int ContextualGroups, double? Direct, double? Contextual, double? Combined,
    bool DirectCoverage, bool ContextualCoverage,
    int RetentionOpportunities, int RetentionSuccesses, int TransferOpportunities, int TransferSuccesses,
    string[] RecurringMistakes, DateTimeOffset? NextReview, string ReviewReason,
    LexicalExample[] Examples, string Interpretation, bool EncountersUnavailable = false);

/// <summary>
/// When Direct, Contextual and Transfer are all present, Lowest must be their minimum within
/// 0.0001; for example 0.7, 0.5 and 0.9 need Lowest near 0.5. Rank must be at least 1.
/// </summary>
public sealed record CollocationRowProjection(
    string CollocationId, string Surface, string KnownPart, string MissingPart, string ModifiedHead,
    int Rank, string Patterns, int GroupCount, double? Direct, double? Contextual, double? Transfer,
    double? Lowest, double? Stability, bool DirectCoverage, bool ContextualCoverage,
    int Encounters, DateTimeOffset? LastEncounter, string[] Families, string[] Mistakes, string Interpretation);

/// <summary>
/// The matrix check allows at most 120 rows.
/// </summary>
public sealed record CollocationMatrixProjection(string TargetId, int ScopeVersion, string Word, CollocationRowProjection[] Rows);

public sealed record SenseFamilyMemberProjection(
    string Word,
    string TargetId,
    string Facet,
    double? Direct,
    double? Contextual,
    int Encounters,
    DateTimeOffset? LastEncounter,
    string[] Families,
    string[] RecurringMistakes,
    string Interpretation,
    bool EncountersUnavailable = false);

public sealed record SenseFamilyProjection(
    string FamilyId,
    int ScopeVersion,
    string Word,
    string Sense,
    string[] Words,
    string[] Facets,
    double? Direct,
    double? Contextual,
    int Encounters,
    DateTimeOffset? LastEncounter,
    string Interpretation,
    SenseFamilyMemberProjection[] Members,
    bool EncountersUnavailable = false);

/// <summary>
/// Validation requires ProtectedMode true, EncountersUnavailable false and exactly one of TargetId
/// and ItemId.
/// </summary>
public sealed record LexicalMasteryProjection(
    string? TargetId, string? ItemId, int ScopeVersion, string Mode, string Interpretation,
    GapConcept[] ItemProgress, CollocationMatrixProjection? Collocation, ExampleBrowserProjection Encounters,
    bool EncountersUnavailable, bool ProtectedMode);

/// <summary>
/// Ready sets the limit equal to the count, NoneInScope keeps the requested limit but returns zero,
/// and NeedsMorePractice marks a short result as Partial.
/// </summary>
public sealed record LexicalAvailability(int RequestedLimit, int ReturnedCount, bool Partial, string Reason)
{
    public static LexicalAvailability Ready(int count) => new(count, count, false, "ready");
    public static LexicalAvailability NoneInScope(int requested) => new(requested, 0, false, "none-in-scope");
    public static LexicalAvailability NeedsMorePractice(int returned, int requested) => new(requested, returned, true, "needs-more-practice");
}

/// <summary>
/// CollocationPartial and its reason are read by ValidateLexicalMatrix, which also caps Targets at
/// 5.
/// </summary>
public sealed record LexicalMatrixProjection(
    string? Word, string? PhraseSurface, string? TargetId, string? ItemId,
    int RequestedLimit, GapConcept[] Targets, CollocationMatrixProjection? Collocation,
    ExampleBrowserProjection Encounters, bool EncountersUnavailable,
    LexicalAvailability Availability, string Interpretation,
    bool? CollocationPartial = null, string? CollocationPartialReason = null);

public static class LexicalProjectionValidator
{
    public static void ValidateGapConcept(GapConcept p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (p.ScopeVersion <= 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(GapConcept), "Scope version must be positive.");
        if (p.DirectGroups < 0 || p.ContextualGroups < 0 || p.Encounters < 0 || p.Errors < 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(GapConcept), "Evidence counts must be non-negative.");
        Ratio(p.Direct); Ratio(p.Contextual); Ratio(p.Combined);
        ValidateText(p.TargetId, nameof(GapConcept), "Target id"); ValidateText(p.PatternId, nameof(GapConcept), "Pattern id"); ValidateText(p.Title, nameof(GapConcept), "Title");
        // Combined must equal (Direct + 2 × Contextual) / 3 within 0.0001 whenever both parts
        // exist; Direct 0.6 and Contextual 0.9 give (0.6 + 1.8) / 3 = 0.8. Division binds before
        // subtraction, so the grouping matches the detail check.
        if (p.Direct != null && p.Contextual != null && Math.Abs(p.Combined!.Value - (p.Direct.Value + (2 * p.Contextual.Value)) / 3) > 0.0001)
            throw new LearningControlException(LearningControlStatus.InvalidScore, nameof(GapConcept), "Combined score must match weighted formula.");
    }

    public static void ValidateExampleBrowser(ExampleBrowserProjection p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (p.ScopeVersion <= 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(ExampleBrowserProjection), "Scope version must be positive.");
        if (p.TotalEncounters < 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(ExampleBrowserProjection), "Total encounters must be non-negative.");
        if (string.IsNullOrWhiteSpace(p.ScopeHash)) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(ExampleBrowserProjection), "Scope hash is required.");
        // Rejects both null and both set, leaving an exclusive choice of target or item.
        if (p.TargetId == null && p.ItemId == null || p.TargetId != null && p.ItemId != null) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(ExampleBrowserProjection), "Exactly one target or item is required.");
        if (p.Encounters.Length > 12) throw new LearningControlException(LearningControlStatus.UnboundedProjection, nameof(ExampleBrowserProjection), "Example records must remain bounded.");
        if (p.PersistentMistakes.Length > 4) throw new LearningControlException(LearningControlStatus.UnboundedProjection, nameof(ExampleBrowserProjection), "Persistent mistakes must remain bounded.");
        // Each encounter must be non-null, with a valid achieved-over-possible score and a
        // well-formed change text.
        foreach (var row in p.Encounters) { ArgumentNullException.ThrowIfNull(row); Ratio(row.Achieved, row.Possible); ValidateChange(row.InterpretationChange); }
    }

    public static void ValidateLexicalDetail(LexicalDetail p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (p.ScopeVersion <= 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalDetail), "Scope version must be positive.");
        // A record with EncountersUnavailable set fails together with negative counts, so a detail
        // passes only with complete encounter facts.
        if (p.Encounters < 0 || p.Opportunities < 0 || p.Errors < 0 || p.Contexts < 0 || p.EncountersUnavailable) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalDetail), "All scoped facts are required.");
        if (p.DirectGroups < 0 || p.ContextualGroups < 0 || p.RetentionOpportunities < 0 || p.RetentionSuccesses < 0 || p.TransferOpportunities < 0 || p.TransferSuccesses < 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalDetail), "Evidence counts must be non-negative.");
        Ratio(p.Direct); Ratio(p.Contextual); Ratio(p.Combined);
        ValidateText(p.TargetId, nameof(LexicalDetail), "Target id"); ValidateText(p.Title, nameof(LexicalDetail), "Title"); ValidateText(p.Lemma, nameof(LexicalDetail), "Lemma"); ValidateText(p.Sense, nameof(LexicalDetail), "Sense"); ValidateText(p.Facet, nameof(LexicalDetail), "Facet");
        if (p.Direct != null && p.Contextual != null && Math.Abs(p.Combined!.Value - ((p.Direct.Value + (2 * p.Contextual.Value)) / 3)) > 0.0001) throw new LearningControlException(LearningControlStatus.InvalidScore, nameof(LexicalDetail), "Combined score must match weighted formula.");
        foreach (var item in p.Examples) ArgumentNullException.ThrowIfNull(item);
    }

    public static void ValidateCollocationMatrix(CollocationMatrixProjection p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (p.ScopeVersion <= 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(CollocationMatrixProjection), "Scope version must be positive.");
        if (p.Rows.Length > 120) throw new LearningControlException(LearningControlStatus.UnboundedProjection, nameof(CollocationMatrixProjection), "Collocation rows must remain bounded.");
        // Ordinal comparison treats ids that differ only in case as distinct, so those do not
        // count as duplicates.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var row in p.Rows)
        {
            ArgumentNullException.ThrowIfNull(row);
            if (!seen.Add(row.CollocationId)) throw new LearningControlException(LearningControlStatus.DuplicateItem, nameof(CollocationMatrixProjection), "Collocation ids must be unique.");
            if (row.Rank <= 0 || row.GroupCount < 0 || row.Encounters < 0) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(CollocationMatrixProjection), "Positive rank and non-negative evidence are required.");
            Ratio(row.Direct); Ratio(row.Contextual); Ratio(row.Transfer); Ratio(row.Lowest); Ratio(row.Stability);
            // If any of the three scores is null, Lowest is only range-checked and may itself be
            // null.
            if (row.Direct != null && row.Contextual != null && row.Transfer != null && (row.Lowest == null || Math.Abs(row.Lowest.Value - Min(row.Direct.Value, Min(row.Contextual.Value, row.Transfer.Value))) > 0.0001)) throw new LearningControlException(LearningControlStatus.InvalidScore, nameof(CollocationMatrixProjection), "Lowest score must match requested path.");
        }
    }

    public static void ValidateLexicalMastery(LexicalMasteryProjection p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (p.ScopeVersion <= 0 || p.EncountersUnavailable || !p.ProtectedMode) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalMasteryProjection), "Protected scoped composition is required.");
        if ((p.TargetId == null) == (p.ItemId == null)) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalMasteryProjection), "One target or item is required.");
        // Grouping by Facet rejects repeated facets, so two entries with the same Facet fail even
        // when their targets differ.
        if (p.ItemProgress.GroupBy(x => x.Facet).Any(g => g.Count() > 1)) throw new LearningControlException(LearningControlStatus.DuplicateItem, nameof(LexicalMasteryProjection), "Facet progress must be unique.");
        foreach (var item in p.ItemProgress) ValidateGapConcept(item);
        if (p.Collocation != null) ValidateCollocationMatrix(p.Collocation);
    }

    public static void ValidateLexicalMatrix(LexicalMatrixProjection p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // (TargetId == null) == (ItemId == null) is true when both or neither are set, so this
        // demands exactly one.
        if (p.RequestedLimit <= 0 || (p.TargetId == null) == (p.ItemId == null)) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalMatrixProjection), "Positive limit and exactly one scope are required.");
        if (p.Targets.Length > 5) throw new LearningControlException(LearningControlStatus.UnboundedProjection, nameof(LexicalMatrixProjection), "Facet evidence must remain bounded.");
        // A partial flag needs a reason and at least one row with GroupCount above zero;
        // Collocation is dereferenced, so it must be present whenever the flag is true.
        if (p.CollocationPartial == true && (p.CollocationPartialReason == null || !p.Collocation!.Rows.Any(r => r.GroupCount > 0))) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalMatrixProjection), "Partial collocation evidence requires real rows.");
        // Partial results count only rows with evidence, capped at RequestedLimit; otherwise every
        // row counts. Example: 3 targets, partial, GroupCounts 2, 0, 1, 4 and limit 2 give 2 rows,
        // so ReturnedCount must be 5.
        int expected = p.CollocationPartial == true ? p.Collocation!.Rows.Where(r => r.GroupCount > 0).Take(p.RequestedLimit).Count() : p.Collocation?.Rows.Length ?? 0;
        int count = p.Targets.Length + expected;
        if (count != p.Availability.ReturnedCount) throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalMatrixProjection), "Availability count must match returned evidence.");
    }

    private static void ValidateText(string? value, string owner, string field)
    {
        // Null raises ArgumentNullException with the field label as the parameter name, while
        // blank text becomes an InvalidScope control error.
        if (value is null) throw new ArgumentNullException(field);
        if (string.IsNullOrWhiteSpace(value)) throw new LearningControlException(LearningControlStatus.InvalidScope, owner, $"{field} is required.");
    }
    private static void Ratio(double? value)
    {
        // A null score means no evidence and passes; NaN, infinities and values outside 0 to 1
        // fail.
        if (value != null && (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value < 0 || value.Value > 1)) throw new LearningControlException(LearningControlStatus.InvalidScore, nameof(LexicalProjectionValidator), "Evidence ratios must be finite and between 0 and 1.");
    }
    private static void Ratio(int achieved, int possible)
    {
        // For example 3 of 5 passes, while 6 of 5 and any score out of 0 fail.
        if (achieved < 0 || possible <= 0 || achieved > possible) throw new LearningControlException(LearningControlStatus.InvalidScore, nameof(LexicalProjectionValidator), "Encounter ratio must be within a positive denominator.");
    }
    private static void ValidateChange(string? value)
    {
        // A missing change is allowed; only a present text is checked for length, line breaks and
        // prefix.
        if (value == null) return;
        if (value.Length > 200 || value.Contains("\r") || value.Contains("\n") || !(value.StartsWith("up-to-", StringComparison.Ordinal) || value.StartsWith("down-to-", StringComparison.Ordinal) || value.StartsWith("maintained-at-", StringComparison.Ordinal)))
            throw new LearningControlException(LearningControlStatus.InvalidScope, nameof(LexicalProjectionValidator), "Interpretation change is invalid.");
    }
    /// <summary>
    /// Ties return a; scores reaching this point have already passed the NaN check.
    /// </summary>
    private static double Min(double a, double b) => a <= b ? a : b;
}
