/*
 * Turns raw learner attempts and their assessments into a filtered analytics snapshot of target
 * opportunities, error rates, lexical progress, sessions and days. Each answered unit target
 * becomes an observation, whose state comes from the latest assessment. Confirmed observations are
 * then correlated into shared groups across all attempts before any view filter applies. The full
 * unfiltered set also feeds the review-scheduler replay that marks retention-qualified rows. Only
 * after that are view filters applied and first-in-group flags recomputed. The group projections
 * then feed totals, per-target rows, mistake-category rates and lexical details, so correlation
 * and retention never depend on the chosen view.
 */
namespace GalbeDor;

/// <summary>
/// Stateless; every result is rebuilt from the inputs on each call, with the caller supplying the
/// clock as `now`.
/// </summary>
public static class LearningAnalytics
{
    /// <summary>
    /// Version tags the snapshot shape; the interpretation text is copied onto every lexical detail
    /// row.
    /// </summary>
    public const string Version = "ielts.opportunity-analytics.v1"; private const string LexicalInterpretation = "Encounters are exposure only. Each sense/facet/channel/elicitation and assistance condition stays separate. Last demonstrated use and supporting examples require productive quality of at least .8 with no confirmed target-specific mistake; partial/error observations remain in the counts. The independent practice 70/30 blend needs five groups, three contexts and three days in EACH direct/contextual pool; word-family links grant no credit.";
    /// <summary>
    /// Encounters are optional; when omitted they are derived from the canonical attempts and the
    /// merged definitions.
    /// </summary>
    public static LearningAnalyticsSnapshot Build(IEnumerable<Attempt> attempts, IEnumerable<Assessment> assessments, IEnumerable<CatalogueRecord> records, DateTimeOffset now, AnalyticsFilter? filters = null, IEnumerable<LexicalEncounter>? encounters = null)
    {
        // A null filter becomes an all-null filter, meaning no restriction. The date range must be
        // non-empty (From strictly before To), scope versions must be positive and difficulty must
        // be 1 to 5.
        filters ??= new AnalyticsFilter(null, null, null, null, null, null, null, null, null, null, null, null, null); if (filters.From is { } start && filters.To is { } end && start >= end) throw new ArgumentException("The report end must follow its start."); if (filters.ScopeVersion is {} version && version <= 0) throw new ArgumentException("Use a positive target scope version."); if (filters.Difficulty is { } difficulty and (< 1 or > 5)) throw new ArgumentException("Use editorial difficulty 1 through 5."); if (filters.Mode is not (null or "practice" or "daily" or "study" or "focused" or "comfort" or "exam" or "checkpoint")) throw new ArgumentException("Use practice, daily, focused, exam, checkpoint, study or comfort mode."); var comfortView = filters.Mode == "comfort";
        // Comfort attempts form a separate view: a "comfort" mode filter keeps only them, and any
        // other view drops them. Duplicate attempt ids keep their first occurrence, and ordering
        // by time then ordinal id makes every later tie-break deterministic.
        var canonical = attempts.Where(a => comfortView ? a.Mode == LearningMode.Comfort : a.Mode != LearningMode.Comfort).DistinctBy(a => a.Id).OrderBy(a => a.SubmittedAt).ThenBy(a => a.Id, StringComparer.Ordinal).ToArray();
        // Per attempt, the highest revision wins; equal revisions fall back to the newest
        // assessment time.
        var latest = assessments.GroupBy(a => a.AttemptId).ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Revision).ThenByDescending(a => a.At).First(), StringComparer.Ordinal);
        // Supplied records and the definitions pinned on questions are merged, keeping the highest
        // Version per (Id, ScopeVersion). That makes the dictionary key unique for every later
        // lookup.
        var definitions = records.Concat(canonical.SelectMany(a => a.Question.TargetDefinitions ?? [])).GroupBy(r => (r.Id, r.ScopeVersion)).ToDictionary(g => g.Key, g => g.MaxBy(r => r.Version)!);
        // Correlation runs on all canonical observations before filtering, so a filter cannot
        // change which row heads a correlation group.
        var observations = Correlate(canonical.SelectMany(a => Observe(a, latest.GetValueOrDefault(a.Id))).ToArray());
        // The replay sees one evidence row per projected group and fills the retentionQualified
        // set with ids as a side result. It also returns review states keyed by target.
        var retentionQualified = new HashSet<string>(StringComparer.Ordinal); var reviews = ReviewScheduler.Replay(ProjectGroups(observations).Select(ToEvidence).ToArray(), retentionQualified);
        // A row is flagged only when it is group-eligible and its own id is in the set the replay
        // filled.
        observations = observations.Select(o => o with { RetentionQualified = o.GroupEligible && retentionQualified.Contains(o.Id) }).ToArray();
        // Filtering can drop a group's head row, so MarkFirst re-picks the earliest surviving
        // group member as eligible while leaving GroupId untouched.
        var selected = MarkFirst(observations.Where(o => Match(o, filters)).ToArray());
        var attemptMap = canonical.ToDictionary(a => a.Id, StringComparer.Ordinal);
        // actual feeds the filtered totals, sessions and days; rowsAll feeds the unfiltered totals
        // in the snapshot.
        var actual = Dedup(selected); var rowsAll = Dedup(observations);
        encounters ??= canonical.SelectMany(a => Encounter(a, definitions.Values));
        // Encounters are deduplicated by target, scope, task and source before filtering, so one
        // task exposing a word twice under the same source counts once.
        var words = encounters.DistinctBy(e => (e.TargetId, e.ScopeVersion, e.TaskId, e.Source)).ToArray().Where(e => Match(e, filters)).ToArray();
        // One target row per stratum, so practice, exam and checkpoint conditions for the same
        // target stay apart.
        var targets = selected.GroupBy(Stratum).Select(g => Target(g.ToArray(), Title(g.Key.Item1, g.Key.Item2))).ToList();
        // Placeholder "not-assessed" rows for rule, concept, mistake and technique definitions
        // appear only when no family, format, session, independence, facet, channel, pool or mode
        // filter is set. Date and difficulty filters do not suppress them, but target and scope
        // filters still narrow them, and a definition that already has a row is skipped.
        if (filters.Family is null && filters.Format is null && filters.SessionId is null && filters.Independent is null && filters.Facet is null && filters.Channel is null && filters.Pool is null && filters.Mode is null) foreach (var d in definitions.Values.Where(d => d.Kind is RecordKind.Rule or RecordKind.Concept or RecordKind.Mistake or RecordKind.Technique)) { if (filters.Target is not null && filters.Target != d.Id) continue; if (filters.ScopeVersion is { } scopeVersion && scopeVersion != d.ScopeVersion) continue; if (!targets.Any(t => t.TargetId == d.Id && t.ScopeVersion == d.ScopeVersion)) targets.Add(new(d.Id, d.ScopeVersion, d.Title, "not-assessed", null, "", "", null, "", 0, 0, 0, null, null, null, 0, 0, [], [], null, [], "not-assessed", null, null)); }
        // Family and format breakdowns can split one correlation group across rows, so these rows
        // are not additive.
        var groupTargets = selected.GroupBy(o => (Stratum(o), o.Family, o.Format)).Select(g => Target(g.ToArray(), Title(g.Key.Item1.Item1, g.Key.Item1.Item2), g.Key.Item2, g.Key.Item3)).ToArray();
        // The last argument flags that encounters cannot be shown, because any assessment-only
        // filter makes every encounter fail to match.
        var lexical = Lexical(selected, words, definitions, reviews, now, filters.Independent is not null || filters.Facet is not null || filters.Channel is not null || filters.Pool is not null);
        // Category titles come from the newest version of each mistake definition; an unknown code
        // later falls back to the code itself.
        var categoryTitles = definitions.Values.Where(d => d.Kind == RecordKind.Mistake).GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.MaxBy(d => d.Version)!.Title, StringComparer.Ordinal);
        // Only codes the target declares assessable create a denominator. Each (stratum, code)
        // pair gets its own rate, so an unrelated assessed facet adds nothing.
        var mistakeRates = selected.SelectMany(o => (o.AssessableMistakes ?? []).Select(code => (Opportunity: o, Code: code))).GroupBy(x => (Stratum(x.Opportunity), x.Code)).Select(g =>
        {
            // Groups are projected only from the opportunities that declared this code, and a
            // group counts as matching when its merged mistakes contain the code.
            var opportunities = g.Select(x => x.Opportunity).ToArray(); var groups = ProjectGroups(opportunities); var matching = groups.Where(o => o.Mistakes.Contains(g.Key.Code)).ToArray(); var first = opportunities[0];
            // Recurrence is decided from the first opportunity's stratum, which the whole grouping
            // shares. It needs independent practice plus the policy minimums of matching groups,
            // distinct items and distinct sessions.
            var recurring = first.Independent && ModeGroup(first.Mode) == "practice" && matching.Length >= IeltsLearningPolicy.RecurrenceMinimumInstances && matching.Select(o => o.ItemId).Distinct(StringComparer.Ordinal).Count() >= IeltsLearningPolicy.RecurrenceMinimumItems && matching.Select(o => o.SessionId).Distinct(StringComparer.Ordinal).Count() >= IeltsLearningPolicy.RecurrenceMinimumSessions;
            // The raw count is distinct (attempt, part, unit) triples among confirmed rows
            // carrying the code. A group spanning two parts can therefore add two raw errors but
            // only one opportunity error.
            var raw = opportunities.Where(o => o.State == "confirmed" && o.Mistakes.Contains(g.Key.Code)).SelectMany(o => o.Parts.Select(p => (o.AttemptId, p.PartId, p.UnitId))).Distinct().Count();
            // The rate is matching groups over all groups, for example 2 of 8 gives 0.25, with a
            // Wilson interval alongside. A null rate means no groups.
            return new AnalyticsMistakeRate(g.Key.Code, first.TargetId, first.ScopeVersion, Title(first.TargetId, first.ScopeVersion), first.Facet, first.Channel, first.Pool, first.Elicitation, first.Independent, ModeGroup(first.Mode), groups.Length, matching.Length, raw, groups.Length == 0 ? null : (double)matching.Length / groups.Length, Statistics.Wilson(matching.Length, groups.Length), groups.Select(o => o.Context).Distinct(StringComparer.Ordinal).Count(), groups.Select(o => o.LocalDay).Distinct(StringComparer.Ordinal).Count(), opportunities.Where(o => o.GroupEligible).Select(o => o.Family).Distinct().ToArray(), groups.Select(o => o.Format).Distinct().ToArray(), recurring, categoryTitles.GetValueOrDefault(g.Key.Code, g.Key.Code));
        }).OrderBy(r => r.Title, StringComparer.Ordinal).ThenBy(r => r.Category, StringComparer.Ordinal).ToArray();
        // Sessions run newest first by their latest opportunity time.
        var sessions = actual.GroupBy(o => o.SessionId).Select(g => new AnalyticsSession(g.Key, g.Min(o => o.At), g.Max(o => o.At), Totals(g.ToArray()))).OrderByDescending(s => s.Latest).ToArray();
        // Days sort by the LocalDay string using ordinal order.
        var days = actual.GroupBy(o => o.LocalDay).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => { var totals = Totals(g.ToArray()); return new AnalyticsDay(g.Key, totals.Opportunities, totals.Errors, totals.Pending, totals.Independent, totals.Assisted, totals.Quality, totals.ErrorRate); }).ToArray();
        // Detail rows run newest first, capped at the policy limit, and the omitted count is the
        // excess. With 520 selected rows and a limit of 500, 20 are reported as omitted, while
        // totals still use all 520.
        return new(Version, now, filters, Totals(actual), Totals(rowsAll), targets.OrderBy(t => t.Title, StringComparer.Ordinal).ThenBy(t => t.ScopeVersion).ToArray(), groupTargets, lexical, sessions, days, selected.OrderByDescending(o => o.At).ThenBy(o => o.Id, StringComparer.Ordinal).Take(IeltsLearningPolicy.OpportunityDetailLimit).ToArray(),
            [
                "Aggregate summaries collapse a parent and child only when pinned definitions and all matching unit observations establish identical evidence; target details retain both.",
                "Rates count explicit observed target opportunities, not all concepts in a response or words in a passage.",
                "The latest assessment revision replaces prior judgments. Pending, disputed, unobservable, excluded, late, study and repair evidence adds no denominator.",
                "Within each target scope/facet/channel/pool/elicitation/assistance/mode, correlated parts of the first task in an authored item family/local day share one opportunity. Later tasks remain visible without denominator credit; filtering does not reset correlation. Question-family breakdowns may share that opportunity and are not additive.",
                "Raw errors count confirmed category occurrences in rubric units; opportunity errors count groups with at least one target-specific confirmed mistake. Quality and error rates are separate.",
                "Practice, exam and checkpoint conditions remain separate in target rows. Aggregate totals are descriptive sampled target opportunities, not IELTS bands or mastery of the whole curriculum.",
                "Recurring categories require three confirmed independent practice opportunities across two items and two sessions. Sparse rows stay sparse; zero errors with zero opportunities means not assessed.",
                "Encounter counts are authored target exposures, not corpus frequencies, curriculum priorities, or proof of knowledge. Exposure independence/facet/channel is not inferred; encounters are omitted under those assessment-only filters. Examples quote only the learner's supporting response spans.",
                "Raw opportunity details return the newest 500 rows; all selected history contributes to totals, breakdowns and charts. Use session/date/target filters to inspect older details.",
                "Each category rate counts only observed admitted components whose pinned target explicitly declares that mistake category assessable; an unrelated assessed facet adds no category denominator.",
                "Delayed retention is qualified against the prior due date in the full latest-corrected schedule replay, before view filters. Initial observations and next-day repair obligations are excluded. WasDue separately preserves whether the task was recorded due at submission."
            ], selected.Length, Math.Max(0, selected.Length - IeltsLearningPolicy.OpportunityDetailLimit), 0, 0, mistakeRates);

        // Captures the merged definitions and the attempt map so both deduplication passes judge
        // rows against the same pinned definitions.
        AssessableOpportunity[] Dedup(AssessableOpportunity[] rows) => ReportDeduplication.Analytics(rows, definitions, attemptMap);
        // Falls back to the raw id when no definition exists for that id and scope.
        string Title(string id, int scope) => definitions.GetValueOrDefault((id, scope))?.Title ?? id;
    }

    /// <summary>
    /// With no extra definitions, only word definitions pinned on the question or targets whose id
    /// starts with "lex." count as encounters.
    /// </summary>
    public static LexicalEncounter[] Encounter(Attempt attempt) => Encounter(attempt, []);
    public static LexicalEncounter[] Encounter(Attempt attempt, IEnumerable<CatalogueRecord> definitions)
    {
        var words = definitions.Concat(attempt.Question.TargetDefinitions ?? []).Where(r => r.Kind == RecordKind.Word).Select(r => (r.Id, r.ScopeVersion)).ToHashSet();
        // One encounter per distinct (target id, scope) per attempt. When a word appears in
        // several parts, the first part supplies the family.
        return attempt.Question.Parts.SelectMany(p => p.Units.SelectMany(u => u.Targets.Where(t => words.Contains((t.Id, t.ScopeVersion)) || t.Id.StartsWith("lex.", StringComparison.Ordinal)).Select(t => (Target: t, Part: p)))).DistinctBy(x => (x.Target.Id, x.Target.ScopeVersion)).Select(x => new LexicalEncounter(x.Target.Id, x.Target.ScopeVersion, attempt.TaskId, attempt.SessionId, attempt.SubmittedAt, attempt.Question.Topic, "family." + CurriculumTaxonomy.Family(attempt.Question, x.Part), attempt.Question.Format, "targeted-item", attempt.Mode.ToString().ToLowerInvariant(), attempt.Question.Difficulty)).ToArray();
    }

    /// <summary>
    /// Emits one row per answered part, unit and distinct target identity, with the state taken
    /// from the unit's judgment in the given assessment.
    /// </summary>
    private static AssessableOpportunity[] Observe(Attempt a, Assessment? assessment)
    {
        var result = new List<AssessableOpportunity>();
        // Unanswered parts produce no rows, so they neither add to nor remove from any
        // denominator.
        foreach (var part in a.Question.Parts.Where(p => a.Answers.Any(answer => answer.PartId == p.Id)))
        {
            // When several answers share a part id, only the first one's text is checked for
            // evidence.
            var span = a.Answers.First(x => x.PartId == part.Id).Text;
            foreach (var unit in part.Units)
            {
                // A missing assessment or a missing unit judgment leaves the judgment null, which
                // later yields "pending".
                var judgment = assessment?.Units.FirstOrDefault(g => g.UnitId == unit.Id);
                // Assistance is the sorted, distinct, lowercased set of exposure kinds that
                // touched this unit.
                var assistance = a.Exposures.Where(e => e.Units.Contains(unit.Id)).Select(e => e.Kind.ToString().ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal).ToArray();
                // Any assistance exposure on the unit, or study mode, makes it assisted.
                bool independent = assistance.Length == 0 && a.Mode != LearningMode.Study;
                // Excluded evidence covers an excluded assessment, a timeout, a repair attempt,
                // study mode or a study exposure. Excluded outranks every judgment state.
                bool excluded = assessment?.Excluded == true || a.TimedOut || a.RepairOf is not null || a.Mode == LearningMode.Study || assistance.Contains("study");
                bool evidenceFound = judgment?.Observable == true && !string.IsNullOrWhiteSpace(judgment.Evidence) && (judgment.PartId is null || judgment.PartId == part.Id) && span.Contains(judgment.Evidence, StringComparison.Ordinal) && ((judgment.EvidenceStart is null && judgment.EvidenceLength is null) || (judgment.EvidenceStart is int at && judgment.EvidenceLength is int length && at >= 0 && length > 0 && at <= span.Length - length && span.AsSpan(at, length).SequenceEqual(judgment.Evidence.AsSpan())));
                // Pending and disputed are kept apart from unobservable. Only an accepted judgment
                // with located evidence and quality in 0 to 1 is confirmed.
                var state = excluded ? "excluded" : judgment is null || judgment.State == "pending" ? "pending" : judgment.State == "disputed" ? "disputed" : judgment.State == "accepted" && evidenceFound && judgment.Quality is >= 0 and <= 1 ? "confirmed" : "unobservable";
                // Targets repeated with identical identity fields in one unit collapse to one row.
                foreach (var target in unit.Targets.DistinctBy(t => (t.Id, t.ScopeVersion, t.Facet, t.Channel, t.Pool, t.Elicitation)))
                {
                    // Mistakes are kept only for accepted, evidenced judgments below full quality,
                    // and only codes this target declares. Excluded rows can keep them too, but
                    // totals count raw errors only from confirmed rows.
                    var judgedMistakes = state is "confirmed" or "excluded" && evidenceFound && judgment.State == "accepted" && judgment.Quality < 1 ? judgment.Mistakes.Intersect(target.Mistakes ?? [], StringComparer.Ordinal).Distinct(StringComparer.Ordinal).ToArray() : Array.Empty<string>();
                    // The composite id makes rows for the same target in different parts or units
                    // distinct. A quality value is carried only for confirmed rows, and evidence
                    // text and offsets are blank unless the evidence was located.
                    result.Add(new($"{a.Id}:{part.Id}:{unit.Id}:{target.Id}:{target.ScopeVersion}:{target.Facet}:{target.Channel}:{target.Pool}:{target.Elicitation}", a.Id, a.TaskId, a.Question.Id, a.SessionId, target.Id, target.ScopeVersion, target.Facet, target.Channel, target.Pool, target.Elicitation, "family." + CurriculumTaxonomy.Family(a.Question, part), a.Question.Format, a.Question.Topic, a.Question.Difficulty, a.LocalDay, a.SubmittedAt, independent, a.Mode == LearningMode.Study && !assistance.Contains("study") ? [.. assistance, "study"] : assistance, a.Mode, assessment?.Revision, assessment?.Source, state, assessment?.Source == "authorized-correction", false, a.RepairOf is not null, false, state == "confirmed" ? judgment.Quality : null, judgedMistakes, [new(part.Id, unit.Id, evidenceFound ? judgment.Evidence! : "", evidenceFound ? judgment.EvidenceStart : null, evidenceFound ? judgment.EvidenceLength : null)], a.DueTargets.Contains(target.Id), a.UnfamiliarTargets?.Contains(target.Id) ?? a.UnfamiliarContext, unit.Weight, null, a.Question.Family, null, false, assessment?.Revision > 1, (target.Mistakes ?? []).Distinct(StringComparer.Ordinal).ToArray(), false));
                }
            }
        }
        return result.ToArray();
    }
    /// <summary>
    /// Within each stratum, correlation family and local day, the earliest confirmed row heads the
    /// group. Rows that are not confirmed pass through unchanged.
    /// </summary>
    private static AssessableOpportunity[] Correlate(AssessableOpportunity[] source)
    {
        var replacements = new Dictionary<string, AssessableOpportunity>(StringComparer.Ordinal);
        foreach (var g in source.Where(o => o.State == "confirmed").GroupBy(o => (Stratum(o), o.CorrelationFamily, o.LocalDay)))
        {
            // Ties at the same time break by attempt id, then row id. Only rows from the head's
            // task are group-eligible, one per (part, unit), so a later task on the same day stays
            // visible without adding denominator credit.
            var group = g.OrderBy(o => o.At).ThenBy(o => o.AttemptId, StringComparer.Ordinal).ThenBy(o => o.Id, StringComparer.Ordinal).ToArray(); var first = group[0]; var parts = group.Where(o => o.TaskId == first.TaskId).DistinctBy(o => (o.Parts[0].PartId, o.Parts[0].UnitId)).Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
            // Every member points at the head's id as GroupId; only the head is Eligible at this
            // stage.
            foreach (var o in group) replacements[o.Id] = o with { Correlated = o.Id != first.Id, Eligible = o.Id == first.Id, GroupId = first.Id, GroupEligible = parts.Contains(o.Id) };
        }
        // Preserves the input order and substitutes the correlated copies by id.
        return source.Select(o => replacements.GetValueOrDefault(o.Id, o)).ToArray();
    }
    /// <summary>
    /// Runs after filtering, so eligibility reflects which group members survived the view.
    /// </summary>
    private static AssessableOpportunity[] MarkFirst(AssessableOpportunity[] rows)
    {
        var first = rows.Where(o => o.GroupEligible).GroupBy(o => o.GroupId).ToDictionary(g => g.Key, g => g.OrderBy(o => o.At).ThenBy(o => o.Id, StringComparer.Ordinal).First().Id, StringComparer.Ordinal);
        // The dictionary lookup only happens for group-eligible rows, which are exactly the rows
        // used to build it.
        return rows.Select(o => o with { Eligible = o.GroupEligible && first[o.GroupId] == o.Id }).ToArray();
    }
    /// <summary>
    /// Collapses each correlation group into one row that stands for one opportunity.
    /// </summary>
    private static AssessableOpportunity[] ProjectGroups(AssessableOpportunity[] rows) => rows.Where(o => o.GroupEligible).GroupBy(o => o.GroupId).Select(g =>
    {
        // The earliest member supplies the group's identity, context, day and other metadata.
        var items = g.ToArray(); var first = items.OrderBy(o => o.At).ThenBy(o => o.Id, StringComparer.Ordinal).First();
        // Quality is the weight-weighted mean, and weights add up. Weights 1 and 3 with qualities
        // 1.0 and 0.6 give (1 + 1.8) / 4 = 0.7 with weight 4. Mistakes are the union, and Parts
        // and ComponentIds list every member.
        return first with { Eligible = true, Quality = items.Sum(o => o.Weight * o.Quality!.Value) / items.Sum(o => o.Weight), Weight = items.Sum(o => o.Weight), Mistakes = items.SelectMany(o => o.Mistakes).Distinct().ToArray(), Parts = items.SelectMany(o => o.Parts).ToArray(), ComponentIds = items.Select(o => o.Id).ToArray() };
    }).ToArray();
    /// <summary>
    /// Every breakdown keys on this tuple, so rows differing in any field, including independence
    /// and mode group, never share an opportunity.
    /// </summary>
    private static (string, int, string, EvidenceChannel, string, string, bool, string) Stratum(AssessableOpportunity o) => (o.TargetId, o.ScopeVersion, o.Facet, o.Channel, o.Pool, o.Elicitation, o.Independent, ModeGroup(o.Mode));
    /// <summary>
    /// Daily and Focused count as practice. Every other mode stays its own group.
    /// </summary>
    private static string ModeGroup(LearningMode mode) => mode is LearningMode.Focused or LearningMode.Daily ? "practice" : mode.ToString().ToLowerInvariant();

    /// <summary>
    /// The To bound is exclusive. Family prefixes are stripped on both sides, while format and
    /// facet prefixes are stripped only from the filter value. A mode filter matches either the
    /// grouped name ("practice" covers daily and focused) or the exact lowercased mode.
    /// </summary>
    private static bool Match(AssessableOpportunity o, AnalyticsFilter f) => (f.Target is null || f.Target == o.TargetId) && (f.ScopeVersion is null || f.ScopeVersion == o.ScopeVersion) && (f.Family is null || Strip(f.Family, "family.") == Strip(o.Family, "family.")) && (f.Format is null || Strip(f.Format, "format.") == o.Format) && (f.SessionId is null || f.SessionId == o.SessionId) && (f.Independent is null || f.Independent == o.Independent) && (f.From is null || o.At >= f.From) && (f.To is null || o.At < f.To) && (f.Facet is null || Strip(f.Facet, "facet.") == o.Facet) && (f.Channel is null || f.Channel == o.Channel) && (f.Pool is null || f.Pool == o.Pool) && (f.Mode is null || f.Mode == ModeGroup(o.Mode) || f.Mode == o.Mode.ToString().ToLowerInvariant()) && (f.Difficulty is null || f.Difficulty == o.Difficulty);

    /// <summary>
    /// Mirrors the opportunity filter, but any independence, facet, channel or pool filter rejects
    /// every encounter, because exposures carry none of those fields.
    /// </summary>
    private static bool Match(LexicalEncounter e, AnalyticsFilter f) => (f.Target is null || f.Target == e.TargetId) && (f.ScopeVersion is null || f.ScopeVersion == e.ScopeVersion) && (f.Family is null || Strip(f.Family, "family.") == Strip(e.Family, "family.")) && (f.Format is null || Strip(f.Format, "format.") == e.Format) && (f.SessionId is null || f.SessionId == e.SessionId) && (f.From is null || e.At >= f.From) && (f.To is null || e.At < f.To) && (f.Mode is null || f.Mode == e.Mode || f.Mode == "practice" && e.Mode is "daily" or "focused") && (f.Difficulty is null || f.Difficulty == e.Difficulty) && f.Independent is null && f.Facet is null && f.Channel is null && f.Pool is null;
    private static string Strip(string value, string prefix) => value.StartsWith(prefix, StringComparison.Ordinal) ? value[prefix.Length..] : value;
    /// <summary>
    /// The default channel needs full quality 1; every other channel needs the policy's qualifying
    /// quality.
    /// </summary>
    private static bool Qualifies(AssessableOpportunity o) => o.Channel == default ? o.Quality == 1 : o.Quality >= IeltsLearningPolicy.QualifyingQuality;
    /// <summary>
    /// Opportunity counts come from the projected groups; task, part, pending and excluded counts
    /// come from the raw rows.
    /// </summary>
    private static AnalyticsTotals Totals(AssessableOpportunity[] rows)
    {
        // The raw error count is distinct (attempt, part, unit, code) tuples from confirmed rows,
        // while opportunity errors count groups with any mistake. Answer parts are distinct (task,
        // part) pairs.
        var paired = ProjectGroups(rows); var errors = paired.Count(o => o.Mistakes.Length > 0); var raw = rows.Where(o => o.State == "confirmed").SelectMany(o => o.Parts.SelectMany(p => o.Mistakes.Select(code => (o.AttemptId, p.PartId, p.UnitId, code)))).Distinct().Count(); var tasks = rows.Select(o => o.TaskId).Distinct().Count(); var answerParts = rows.SelectMany(o => o.Parts.Select(p => (o.TaskId, p.PartId))).Distinct().Count();
        // Retention and transfer counts cover only independent practice groups. Quality is a 0 to
        // 100 mean, so an average of 0.7 gives 70, and with 1 error in 4 groups the error rate is
        // 0.25. Rates are null when there are no groups.
        return new(tasks, answerParts, paired.Length, errors, raw, rows.Count(o => o.State is "pending" or "disputed"), rows.Count(o => o.State is "excluded" or "unobservable"), rows.Where(o => o.Corrected).Select(o => o.AttemptId).Distinct().Count(), paired.Count(o => o.Independent), paired.Count(o => !o.Independent), paired.Count(o => o.RetentionQualified && o.Independent && ModeGroup(o.Mode) == "practice"), paired.Count(o => o.RetentionQualified && o.Independent && ModeGroup(o.Mode) == "practice" && Qualifies(o)), paired.Count(o => o.Transfer && o.Independent && ModeGroup(o.Mode) == "practice"), paired.Count(o => o.Transfer && o.Independent && ModeGroup(o.Mode) == "practice" && Qualifies(o)), paired.Length == 0 ? null : 100 * paired.Average(o => o.Quality!.Value), paired.Length == 0 ? null : (double)errors / paired.Length, Statistics.Wilson(errors, paired.Length), rows.Length == 0 ? null : rows.Max(o => o.At));
    }

    /// <summary>
    /// Family and format are passed through only for breakdown rows; stratum rows leave them null.
    /// </summary>
    private static AnalyticsTarget Target(AssessableOpportunity[] rows, string title, string? family = null, string? format = null)
    {
        var first = rows[0]; var totals = Totals(rows); var paired = ProjectGroups(rows);
        var group = rows.Where(o => o.GroupEligible).ToArray(); int contexts = paired.Select(o => o.Context).Distinct().Count(), days = paired.Select(o => o.LocalDay).Distinct().Count();
        // Coverage needs the policy minimums of groups, distinct contexts and distinct days all at
        // once.
        bool broadPractice = paired.Length >= IeltsLearningPolicy.CoverageMinimumGroups && contexts >= IeltsLearningPolicy.CoverageMinimumContexts && days >= IeltsLearningPolicy.CoverageMinimumDays;
        // Families and formats come from every group-eligible member, not just the heads, and are
        // sorted ordinally.
        return new(first.TargetId, first.ScopeVersion, title, first.Facet, first.Channel, first.Pool, first.Elicitation, first.Independent, ModeGroup(first.Mode), Totals(rows).Opportunities, Totals(rows).Errors, Totals(rows).RawErrors, Totals(rows).Quality, Totals(rows).ErrorRate, Totals(rows).ErrorInterval, contexts, days, group.Select(o => o.Family).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToArray(), group.Select(o => o.Format).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToArray(), totals.Latest, Recurring(paired), paired.Length == 0 ? "not-assessed" : broadPractice ? "covered" : "sparse", family, format);
    }
    /// <summary>
    /// Candidate codes come from independent practice rows. Each code is then checked against the
    /// projected groups for the minimum instances, distinct items and distinct sessions.
    /// </summary>
    private static string[] Recurring(AssessableOpportunity[] source) => source.Where(o => o.Independent && ModeGroup(o.Mode) == "practice").SelectMany(o => o.Mistakes).Distinct(StringComparer.Ordinal).Where(code => { var matching = ProjectGroups(source).Where(o => o.Independent && ModeGroup(o.Mode) == "practice" && o.Mistakes.Contains(code)).ToArray(); return matching.Length >= IeltsLearningPolicy.RecurrenceMinimumInstances && matching.Select(o => o.ItemId).Distinct().Count() >= IeltsLearningPolicy.RecurrenceMinimumItems && matching.Select(o => o.SessionId).Distinct().Count() >= IeltsLearningPolicy.RecurrenceMinimumSessions; }).Order(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Quality must be set, so this is only used with projected confirmed groups. Part spans are
    /// joined with " | " to form the evidence text.
    /// </summary>
    private static Evidence ToEvidence(AssessableOpportunity o) => new(o.Id, o.AttemptId, o.TaskId, o.SessionId, o.TargetId, o.ScopeVersion, o.Facet, o.Channel, o.Elicitation, o.Pool, o.CorrelationFamily, o.Context, o.Difficulty, o.LocalDay, o.At, o.Quality!.Value, o.Independent, o.IsRepair, o.Transfer, o.WasDue, o.Mistakes, string.Join(" | ", o.Parts.Select(p => p.Span)), "ielts.practice.v1", o.ItemId, o.Mode, o.Weight, o.ComponentIds);

    /// <summary>
    /// Produces one row per word and assessed slice, or a single not-assessed row when a word has
    /// only encounters.
    /// </summary>
    private static LexicalDetail[] Lexical(AssessableOpportunity[] selected, LexicalEncounter[] encounters, Dictionary<(string, int), CatalogueRecord> definitions, Dictionary<string, ReviewState> reviews, DateTimeOffset now, bool encountersUnavailable)
    {
        var list = new List<LexicalDetail>();
        // Definitions are already unique per (Id, ScopeVersion), so building this dictionary
        // cannot hit a duplicate key.
        var words = definitions.Values.Where(d => d.Kind == RecordKind.Word).ToDictionary(d => (d.Id, d.ScopeVersion));
        // A word qualifies when it is assessed in the filtered rows or has a filtered encounter;
        // both sources are merged without duplicates.
        foreach (var identity in selected.Where(o => words.ContainsKey((o.TargetId, o.ScopeVersion))).Select(o => (o.TargetId, o.ScopeVersion)).Concat(encounters.Where(e => words.ContainsKey((e.TargetId, e.ScopeVersion))).Select(e => (e.TargetId, e.ScopeVersion))).Distinct())
        {
            var d = words[identity]; var e = encounters.Where(e => e.TargetId == identity.Item1 && e.ScopeVersion == identity.Item2).ToArray(); var ctx = selected.Where(o => o.TargetId == identity.Item1 && o.ScopeVersion == identity.Item2).ToArray();
            // Review states are keyed as "id@scope"; a missing key leaves review null.
            reviews.TryGetValue($"{d.Id}@{d.ScopeVersion}", out var review);
            // Slices keep facet, channel, elicitation, independence and mode group separate,
            // matching the lexical interpretation text.
            var disagg = ctx.GroupBy(o => (o.Facet, o.Channel, o.Elicitation, o.Independent, ModeGroup(o.Mode))).ToArray();
            // Priority order: no review, then a repair review due, then a delayed review already
            // due by now, then a future review.
            var interpretation = review is null ? "No independent practice assessment yet; an encounter does not start a mastery review." : review.RepairDue ? "A confirmed independent practice difficulty scheduled next-day review; repairs do not advance its stage." : review.Due <= now ? "A delayed independent practice review is due under the existing interval policy." : "Next delayed independent practice review; advancement still needs distinct variants/days under the existing policy.";
            // With no assessed slice the row reports only the encounter count, the latest
            // encounter time and the review date.
            if (disagg.Length == 0) list.Add(new(d.Id, d.ScopeVersion, d.Title, d.Lexical?.Lemma ?? d.Title, d.Lexical?.Sense ?? d.Summary, "not-assessed", null, null, null, null, e.Length, e.Length == 0 ? null : e.Max(e => e.At), null, 0, 0, 0, [], [], 0, 0, null, null, null, false, false, 0, 0, 0, 0, [], review?.Due, interpretation, [], LexicalInterpretation, false));
            else foreach (var g in disagg)
                {
                    // Direct and contextual pools are indexed separately. Supporting examples need
                    // a productive (production or transfer) channel, quality of at least .8 and no
                    // mistake.
                    var rows = ProjectGroups(g.ToArray()); var paired = rows.Where(o => o.Pool == "direct").Select(ToEvidence).ToArray(); var contexts = rows.Where(o => o.Pool == "contextual").Select(ToEvidence).ToArray(); var totals = Totals(g.ToArray()); var retention = rows.Where(o => o.Channel is EvidenceChannel.Production or EvidenceChannel.Transfer && (o.Quality ?? 0) >= IeltsLearningPolicy.QualifyingQuality && o.Mistakes.Length == 0).ToArray();
                    // The blend and the breadth checks apply only to independent practice slices;
                    // other slices get null or false. Examples are the three newest qualifying
                    // groups.
                    list.Add(new(d.Id, d.ScopeVersion, d.Title, d.Lexical?.Lemma ?? d.Title, d.Lexical?.Sense ?? d.Summary, g.Key.Item1, g.Key.Item2, g.Key.Item3, g.Key.Item4, g.Key.Item5, e.Length, e.Length == 0 ? null : e.Max(e => e.At), retention.Length == 0 ? null : retention.Max(o => o.At), totals.Opportunities, totals.Errors, rows.Select(o => o.Context).Distinct().Count(), rows.Select(o => o.Family).Distinct().ToArray(), rows.Select(o => o.Format).Distinct().ToArray(), paired.Length, contexts.Length, Statistics.Index(paired, now), Statistics.Index(contexts, now), g.Key.Item4 && g.Key.Item5 == "practice" ? Statistics.LexicalBlend(paired, contexts, now) : null, g.Key.Item4 && g.Key.Item5 == "practice" && Statistics.Broad(paired), g.Key.Item4 && g.Key.Item5 == "practice" && Statistics.Broad(contexts), totals.RetentionOpportunities, totals.RetentionSuccesses, totals.TransferOpportunities, totals.TransferSuccesses, Recurring(rows), review?.Due, interpretation, retention.OrderByDescending(o => o.At).Take(3).Select(o => new LexicalExample(o.AttemptId, o.TaskId, o.SessionId, o.Context, o.Family, o.Format, o.At, string.Join(" | ", o.Parts.Select(p => p.Span)), o.Independent, o.Channel, o.Elicitation)).ToArray(), LexicalInterpretation, false));
                }
        }
        // The encounter note is prepended to every interpretation when assessment-only filters
        // hide encounters. Rows then sort by title, then scope version.
        return list.Select(l => l with { EncountersUnavailable = encountersUnavailable, Interpretation = encountersUnavailable ? "Encounter count and encounter date are unavailable under assessment-only filters. " + l.Interpretation : l.Interpretation }).OrderBy(l => l.Title, StringComparer.Ordinal).ThenBy(l => l.ScopeVersion).ToArray();
    }
}
