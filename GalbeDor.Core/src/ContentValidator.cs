/*
 * Checks a curriculum content bundle and returns the problems it finds as id-prefixed messages; an
 * empty array means the bundle passed. Validate walks the bundle in a fixed order: bundle
 * identity, catalogue records and their prerequisite graph, each question with its parts, units,
 * help and visual data, and finally the checkpoint forms. Records and items are indexed by id
 * first so later checks can resolve references, and the helper methods append to the same shared
 * error list instead of throwing. The publishing flag switches on the extra review gates required
 * for release.
 */
using System.Text.Json;

namespace GalbeDor;

public static partial class ContentValidator
{
    /// <summary>
    /// Collects errors rather than stopping at the first one, except for null collections, which
    /// return at once. Setting publishing to true adds review checks on top of the structural ones;
    /// it never removes any.
    /// </summary>
    public static string[] Validate(ContentBundle bundle, bool publishing = false)
    {
        var errors = new List<string>();
        // Every later step dereferences these collections and their elements, so a null anywhere
        // here ends validation with this single message instead of an exception partway through.
        if (bundle.Records is null || bundle.Items is null || bundle.Forms is null ||
            bundle.Records.Any(r => r is null) || bundle.Items.Any(q => q is null) ||
            bundle.Forms.Any(f => f is null))
            return ["Required content collections and their records cannot be null."];
        if (bundle.SchemaVersion != 1) errors.Add("schemaVersion: only version 1 is supported.");
        if (bundle.Type != "curriculum-batch")
            errors.Add("type: use the dedicated configuration, correction or evidence route.");
        if (string.IsNullOrWhiteSpace(bundle.Id) || bundle.Version < 1) errors.Add("id/version: required.");
        // Both indexes keep the first entry for each id and report empty or repeated ids.
        // References from prerequisites, targets and mistake codes are resolved against these
        // dictionaries, so a duplicate record is checked in the loop below but never looked up.
        var records = bundle.Records.ToDictionarySafe(r => r.Id, errors, "records");
        var items = bundle.Items.ToDictionarySafe(q => q.Id, errors, "items");
        errors.AddRange(CurriculumTaxonomy.ValidateAliases(bundle.Records));
        foreach (var r in bundle.Records)
        {
            // A record missing any of these collections gets only this message, and its remaining
            // checks are skipped because they enumerate those collections.
            if (string.IsNullOrWhiteSpace(r.Title) || r.Id?.Length > 180 ||
                r.Tags == null || r.Related == null || r.Examples == null || r.Sources == null || r.Review == null)
                errors.Add(r.Id + ": title and complete record metadata are required."); else
            {
                if (!Enum.IsDefined(r.Kind) || !Enum.IsDefined(r.Status))
                    errors.Add(r.Id + ": unsupported record kind or status.");
                if (r.Version < 1 || r.ScopeVersion < 1 || string.IsNullOrWhiteSpace(r.Summary))
                    errors.Add(r.Id + ": version, scope and explanation are required.");
                // Related and prerequisite ids must both name records in this bundle; a null
                // Prerequisites array counts as empty.
                foreach (var reference in r.Related.Concat(r.Prerequisites ?? Array.Empty<string>()))
                    if (string.IsNullOrWhiteSpace(reference) || !records.ContainsKey(reference))
                        errors.Add(r.Id + ".related: missing " + reference + ".");
                // Record reviews face the publication gates only when the bundle is being
                // published and the record itself is marked Published. Records never require a
                // help review, so false is passed for helpRequired.
                ValidateReview(r.Review, r.Id ?? "record", publishing && r.Status == ReviewStatus.Published, false, errors);
                // Sound symbols in the record's teaching text and examples must belong to the inventory.
                foreach (var text in new[] { r.Summary, r.Body, r.Caution }.Concat(r.Examples))
                {
                    foreach (var invalid in SoundNotation.Invalid(text))
                        errors.Add(r.Id + ": unknown sound symbol in [[ipa:" + invalid + "]].");
                    if (SoundNotation.HasUnclosedToken(text)) errors.Add(r.Id + ": a sound note is not closed with ]].");
                }
            }
        }
        // Visited tracking makes the cycle search linear instead of re-walking shared prerequisites.
        var visiting = new HashSet<string>(); var visited = new HashSet<string>();
        // Depth-first search over prerequisites: visiting holds the ids on the current path and
        // visited holds ids whose subtree is done. For A needing B and B needing A, Visit(A) puts
        // A on the path, Visit(B) puts B on it, and B's call back into A fails to add A, so
        // "A.prerequisites: cycle" is reported once.
        void Visit(string id)
        {
            // Unknown prerequisite ids are skipped here because the record loop above has already
            // reported them as missing.
            if (visited.Contains(id) || !records.ContainsKey(id)) return;
            if (!visiting.Add(id)) { errors.Add(id + ".prerequisites: cycle."); return; }
            foreach (var prerequisite in records[id].Prerequisites ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(prerequisite)) Visit(prerequisite);
            // Leaving the path before marking the id done lets a later record that also depends on
            // this one return immediately instead of raising a false cycle.
            visiting.Remove(id); visited.Add(id);
        }
        foreach (var id in records.Keys) Visit(id);
        foreach (var q in bundle.Items)
        {
            // The checks after this point enumerate parts, units, help and review without further
            // null tests, so an incomplete item is reported once and then skipped.
            if (q.Parts is null || q.Parts.Any(p => p is null || p.Units is null ||
                p.Help is null || p.Help.Any(h => h is null) ||
                p.Units.Any(u => u is null || u.Targets is null || u.AcceptedAnswers is null)) ||
                q.Review is null)
            {
                errors.Add(q.Id + ": complete parts, units, help and review metadata are required."); continue;
            }
            if (q.Role is not ("practice" or "checkpoint" or "benchmark") || !Enum.IsDefined(q.Status))
                errors.Add(q.Id + ": unsupported role or status.");
            if (string.IsNullOrWhiteSpace(q.Title) || string.IsNullOrWhiteSpace(q.Context) ||
                string.IsNullOrWhiteSpace(q.Topic) || q.Id?.Length > 180 || q.Family?.Length > 180)
                errors.Add(q.Id + ": bounded identity, title, context and topic are required.");
            // Units are pooled across all parts, so the weight, identity and help-exposure checks
            // apply to the whole question, not to each part alone.
            var units = q.Parts.SelectMany(p => p.Units).ToArray();
            // Weights must be finite and positive and sum to 1 within 1e-9. For example, 0.5, 0.3
            // and 0.2 pass, while 0.5, 0.5 and 0.1 (sum 1.1) fail.
            if (q.Parts.Length == 0 || units.Length == 0 ||
                Math.Abs(units.Sum(u => u.Weight) - 1.0) > 1e-9 || units.Any(u => !double.IsFinite(u.Weight) || u.Weight <= 0.0))
                errors.Add(q.Id + ".units: positive weights must sum to one.");
            if (q.Parts.Select(p => p.Id).Distinct().Count() != q.Parts.Length ||
                units.Select(u => u.Id).Distinct().Count() != units.Length) errors.Add(q.Id + ": duplicate part/unit identity.");
            if (q.Version < 1 || q.Difficulty is < 1 or > 5 || string.IsNullOrWhiteSpace(q.Family))
                errors.Add(q.Id + ": invalid version, difficulty or family.");
            // Which taxonomy check runs depends on whether any part carries an IeltsFamily; a
            // single tagged part sends the whole question down the first branch.
            if (q.Parts.Any(p => p.IeltsFamily is not null)) errors.AddRange(CurriculumTaxonomy.ValidateQuestion(q));
            else errors.AddRange(CurriculumTaxonomy.ValidateEditorialTags(q));
            foreach (var u in units)
            {
                // A unit needs at least one target and a nonblank text for each of the four
                // outcomes: success, partial, failure and unobservable.
                if (string.IsNullOrWhiteSpace(u.Id) || u.Targets.Length == 0 || string.IsNullOrWhiteSpace(u.Success) ||
                    string.IsNullOrWhiteSpace(u.Partial) || string.IsNullOrWhiteSpace(u.Failure) || string.IsNullOrWhiteSpace(u.Unobservable))
                    errors.Add(q.Id + "." + u.Id + ": observation contract required.");
                foreach (var target in u.Targets)
                {
                    if (target is null) { errors.Add(q.Id + "." + u.Id + ": target reference cannot be null."); continue; }
                    // A target is compatible only when its record exists and has the same
                    // ScopeVersion as the one the target was written against. Only resolvable
                    // targets reach the kind check on the else branch.
                    if (string.IsNullOrWhiteSpace(target.Id) || !records.TryGetValue(target.Id, out var declaration) ||
                        declaration.ScopeVersion != target.ScopeVersion || string.IsNullOrWhiteSpace(target.Observable))
                        errors.Add($"{q.Id}.{u.Id}: target {target.Id} missing, incompatible or unobservable.");
                    else if (declaration.Kind is RecordKind.Guide or RecordKind.Collection or RecordKind.Note)
                        errors.Add(q.Id + "." + u.Id + ": contextual guides and metadata cannot be scored targets.");
                    if (!Enum.IsDefined(target.Channel) || target.Elicitation is not ("prompted" or "spontaneous") ||
                        target.Pool is not ("direct" or "contextual") || string.IsNullOrWhiteSpace(target.Facet))
                        errors.Add(q.Id + "." + u.Id + ": unsupported evidence channel or attribution.");
                    // Each mistake code on a target must resolve to a record of kind Mistake. The
                    // answer-mistake and help-choice checks later accept only codes from these
                    // target lists.
                    foreach (var mistake in target.Mistakes ?? Array.Empty<string>())
                        if (string.IsNullOrWhiteSpace(mistake) || !records.TryGetValue(mistake, out var code) || code.Kind != RecordKind.Mistake)
                            errors.Add($"{q.Id}.{u.Id}: mistake {mistake} must identify a declared mistake record.");
                }
                // Only these three normalisation modes are accepted. The option and answer-mistake
                // comparisons below call AssessmentEngine.Normalize only for units in these modes.
                if (u.Normalization is not ("trim" or "space" or "case-space")) errors.Add(q.Id + "." + u.Id + ": unsupported normalization.");
                if (u.AcceptedAnswers.Any(string.IsNullOrWhiteSpace)) errors.Add(q.Id + "." + u.Id + ": empty accepted answers are not answer keys.");
            }
            foreach (var p in q.Parts)
            {
                if (string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Prompt) || string.IsNullOrWhiteSpace(p.Explanation))
                    errors.Add(q.Id + "." + p.Id + ": part identity, prompt and explanation are required.");
                // Because units are pooled across parts, a question can pass the weight check
                // above while one of its parts has no units at all; this per-part check closes
                // that case.
                if (p.Units.Length == 0) errors.Add(q.Id + "." + p.Id + ": every question part needs an assessable rubric unit.");
                if (p.ResponseKind is not ("text" or "short" or "select" or "essay")) errors.Add(q.Id + "." + p.Id + ": unsupported interaction.");
                // A null grading mode is accepted here. ValidateGates and ValidateAnswerMistakes
                // still treat it as neither exact nor hybrid.
                if (p.GradingMode is not (null or "exact" or "rubric" or "hybrid")) errors.Add(q.Id + "." + p.Id + ": unsupported grading mode.");
                if (p.GradingMode == "exact" && p.Units.Any(u => u.AcceptedAnswers.Length == 0)) errors.Add(q.Id + "." + p.Id + ": exact grading requires a key for every unit.");
                if (p.ResponseKind == "essay" && p.GradingMode == "exact") errors.Add(q.Id + "." + p.Id + ": essays require rubric assessment.");
                ValidateGates(q, p, errors);
                ValidateAnswerMistakes(q, p, records, errors);
                var constraints = p.Constraints;
                // Each bound is checked only when set, because comparisons on null nullable values
                // are false. MinWords greater than MaxWords is an error only when both are set.
                if (constraints is not null &&
                    (constraints.MinWords is < 0 or > 10000 || constraints.MaxWords is < 1 or > 10000 ||
                    constraints.MaxCharacters is < 1 or > 100000 || constraints.MinWords > constraints.MaxWords))
                    errors.Add(q.Id + "." + p.Id + ": invalid response constraints.");
                if (p.ResponseKind == "select")
                {
                    // Options are compared ordinally, so "Went" and "went" count as distinct here
                    // even if a case-folding normaliser would later merge them.
                    if (p.Options is null || p.Options.Length < 2 ||
                        p.Options.Any(string.IsNullOrWhiteSpace) || p.Options.Distinct(StringComparer.Ordinal).Count() != p.Options.Length)
                        errors.Add(q.Id + "." + p.Id + ": selection requires distinct, nonempty options.");
                }
                // Every accepted key of a normalising unit must equal some option once both are normalised.
                if (p.ResponseKind == "select" && p.Options is not null)
                    foreach (var u in p.Units.Where(u => u.Normalization is "trim" or "space" or "case-space"))
                        if (u.AcceptedAnswers.Where(key => key is not null).Any(key => !p.Options.Any(option =>
                                AssessmentEngine.Normalize(option, u.Normalization) == AssessmentEngine.Normalize(key, u.Normalization))))
                            errors.Add(q.Id + "." + p.Id + ": each selection key must identify an available option.");
                // Help ids must be unique within a part, since help exposure and review messages
                // are keyed by those ids.
                if (p.Help.Select(h => h.Id).Distinct().Count() != p.Help.Length) errors.Add(q.Id + "." + p.Id + ": duplicate help identity.");
                foreach (var h in p.Help)
                {
                    if (h is null || h.Exposes is null || string.IsNullOrWhiteSpace(h.Id) || string.IsNullOrWhiteSpace(h.Text) ||
                        !Enum.IsDefined(h.Kind))
                        errors.Add(q.Id + "." + p.Id + ": help metadata is incomplete."); else
                    {
                        // Exposed ids are matched against the units of the whole question, so help
                        // in one part may expose a unit from another part. An empty exposure list
                        // is rejected.
                        if (h.Exposes.Length == 0 || h.Exposes.Any(id => units.All(u => u.Id != id)))
                            errors.Add(q.Id + "." + h.Id + ": invalid help exposure.");
                        // A choices help must have exactly six non-null choices, exactly one
                        // marked correct, and a rationale on every choice; a null Choices array
                        // fails the length test first.
                        if (h.Kind == HelpKind.Choices && (h.Choices?.Length != 6 ||
                            h.Choices.Any(c => c is null) || h.Choices.Count(c => c.Correct) != 1 ||
                            h.Choices.Any(c => string.IsNullOrWhiteSpace(c.Rationale))))
                            errors.Add(q.Id + "." + h.Id + ": six choices, one key and rationales required.");
                        else if (h.Kind == HelpKind.Choices)
                        {
                            // A choice's mistake code is feedback about that choice, so it must name a code the help can
                            // expose. The key itself carries none.
                            var exposed = units.Where(u => h.Exposes.Contains(u.Id)).SelectMany(u => u.Targets)
                                .Where(t => t is not null).SelectMany(t => t.Mistakes ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
                            // This runs only after the six-choice check has passed, so Choices is
                            // known to be non-null here.
                            if (h.Choices.Any(c => c.Correct && c.Mistake is not null))
                                errors.Add(q.Id + "." + h.Id + ": the correct choice cannot carry a mistake code.");
                            // A choice's code must appear in the mistake lists of targets on the
                            // units this help exposes, and it must resolve to a Mistake record.
                            foreach (var choice in h.Choices.Where(c => c.Mistake is not null))
                                if (!exposed.Contains(choice.Mistake!) || !records.TryGetValue(choice.Mistake!, out var code) || code.Kind != RecordKind.Mistake)
                                    errors.Add($"{q.Id}.{h.Id}: choice mistake {choice.Mistake} must be declared on an exposed unit's target.");
                        }
                        if (publishing && !h.Reviewed) errors.Add(q.Id + "." + h.Id + ": help review required.");
                        // Free help is allowed only for hints, and StatesKey then keeps a free
                        // hint from giving away an accepted answer of the units it exposes.
                        if (h.Free == true && h.Kind != HelpKind.Hint) errors.Add(q.Id + "." + h.Id + ": only a hint can be free.");
                        if (h.Free == true && StatesKey(h.Text,
                            units.Where(u => h.Exposes.Contains(u.Id)))) errors.Add(q.Id + "." + h.Id + ": a free hint must not state an accepted answer.");
                    }
                }
            }
            // Symbol check across every learner-facing surface of the item.
            foreach (var text in SoundTexts(q))
            {
                // The same symbol and closure checks used for records run over every text
                // SoundTexts yields for the item, including help choices and rationales.
                foreach (var invalid in SoundNotation.Invalid(text))
                    errors.Add(q.Id + ": unknown sound symbol in [[ipa:" + invalid + "]].");
                if (SoundNotation.HasUnclosedToken(text)) errors.Add(q.Id + ": a sound note is not closed with ]].");
            }
            ValidateVisual(q, errors);
            // Item reviews require a help review only when at least one part offers help.
            ValidateReview(q.Review, q.Id ?? "item", publishing,
                q.Parts.Any(p => p.Help.Length > 0), errors);
            // Benchmark and checkpoint tasks are held-out instruments, so their release requires a human
            // reviewer and a passed learner trial.
            if (publishing && q.Role is "benchmark" or "checkpoint")
                if (q.Review.ReviewerKind != "human" || q.Review.Trial != "passed")
                    errors.Add(q.Id + ".review: benchmark/checkpoint release requires human review and learner trial.");
        }
        // A form with a null item list or a blank item id is reported once here and left out of
        // the form array below, so the loops that follow never enumerate a null list.
        if (bundle.Forms.Any(f => f.ItemIds is null || string.IsNullOrWhiteSpace(f.Id) || f.ItemIds.Any(string.IsNullOrWhiteSpace)))
            errors.Add("forms: form identity and nonempty held-out item identities are required.");
        // Forms with a blank Id but a valid item list stay in this array, so their items are still
        // counted in the disjointness and blueprint checks.
        var forms = bundle.Forms.Where(f => f.ItemIds is not null && f.ItemIds.All(id => !string.IsNullOrWhiteSpace(id))).ToArray();
        // Two counts are compared. Distinct form ids must equal the number of forms, and distinct
        // item ids across all forms must equal the total item count. For example, forms holding
        // [a, b] and [b, c] give 3 distinct ids against 4 slots and fail.
        if (forms.Select(f => f.Id).Distinct().Count() != forms.Length ||
            forms.SelectMany(f => f.ItemIds).Distinct().Count() != forms.Sum(f => f.ItemIds.Length))
            errors.Add("forms: forms and their held-out item identities must be disjoint.");
        foreach (var form in forms)
        {
            // The checkpoint blueprint is fixed: version at least 1, exactly 12 items and exactly
            // 20 minutes.
            if (form.Version < 1 || form.ItemIds.Length != 12 || form.Minutes != 20) errors.Add(form.Id + ": a checkpoint requires the 12-task, 20-minute blueprint.");
            // Each listed id must name an item whose role is checkpoint; otherwise it is reported
            // as a missing reserved item.
            foreach (var id in form.ItemIds) if (!items.TryGetValue(id, out var q) || q.Role != "checkpoint") errors.Add(form.Id + ": missing reserved checkpoint item " + id + ".");
            var selected = form.ItemIds.Where(items.ContainsKey).Select(id => items[id]).ToArray();
            // The format mix is checked only when all 12 ids resolve to items: 4 grammar, 3
            // lexical, 3 reading and 2 writing make up the 12. Ids that do not resolve have
            // already been reported above.
            if (selected.Length == 12 && (selected.Count(q => q.Format == "checkpoint-grammar") != 4 ||
                selected.Count(q => q.Format == "checkpoint-lexical") != 3 || selected.Count(q => q.Format == "reading") != 3 ||
                selected.Count(q => q.Format == "checkpoint-writing") != 2))
                errors.Add(form.Id + ": expected four grammar, three lexical, three reading and two short writing tasks.");
        }
        return errors.ToArray();
    }

    /// <summary>
    /// A unit's precondition names another unit it depends on. The reference must be a unit in the same
    /// part, the part must be graded exactly or hybrid, and the chain may not cycle or run more than two
    /// levels deep.
    /// </summary>
    static void ValidateGates(Question q, QuestionPart p, List<string> errors)
    {
        // Lookup of units in this part by id, with the first unit kept for a repeated id and blank
        // ids left out. Dependencies can therefore never reach a unit in another part.
        var byId = new Dictionary<string, RubricUnit>(StringComparer.Ordinal);
        foreach (var u in p.Units) if (!string.IsNullOrWhiteSpace(u.Id)) byId.TryAdd(u.Id, u);
        foreach (var u in p.Units.Where(u => u.DependsOn is not null))
        {
            // A unit that names itself or an unknown unit gets one error, and its chain is not
            // walked.
            if (u.DependsOn == u.Id || !byId.ContainsKey(u.DependsOn!)) { errors.Add(q.Id + "." + u.Id + ": dependsOn must name another unit in the same part."); continue; }
            if (p.GradingMode is not ("exact" or "hybrid")) errors.Add(q.Id + "." + u.Id + ": a gated unit requires exact or hybrid grading.");
            // The walk follows DependsOn links from u and stops at a null link or an unknown id.
            // For u→v→w→x, the link to x makes depth 3 and fails, so at most two links pass. For
            // u→v→u, u is already in seen and a cycle is reported.
            var seen = new HashSet<string>(StringComparer.Ordinal) { u.Id };
            int depth = 0;
            RubricUnit current = u;
            while (current.DependsOn is not null && byId.TryGetValue(current.DependsOn, out var next))
            {
                if (!seen.Add(current.DependsOn)) { errors.Add(q.Id + "." + u.Id + ": dependsOn forms a cycle."); break; }
                if (++depth > 2) { errors.Add(q.Id + "." + u.Id + ": dependsOn chains may be at most two levels deep."); break; }
                current = next;
            }
        }
    }

    /// <summary>
    /// An answer mistake names mistake records for attempting that key. Because it is keyed by the answer
    /// rather than by the unit, a unit can carry several - one per frequent slip.
    /// The key must not itself be accepted (or the attempt would be correct), must normalise uniquely
    /// within the unit, and every named code must be one the unit's targets may carry.
    /// </summary>
    static void ValidateAnswerMistakes(Question q, QuestionPart p, IReadOnlyDictionary<string, CatalogueRecord> records, List<string> errors)
    {
        foreach (var u in p.Units.Where(u => u.AnswerMistakes is not null))
        {
            // Answer mistakes are checked against answer keys, so a unit without keys, or a part
            // graded only by rubric or with no mode, gets one error and is skipped.
            if (p.GradingMode is not ("exact" or "hybrid") || u.AcceptedAnswers.Length == 0)
            {
                errors.Add(q.Id + "." + u.Id + ": answerMistakes require an exact or hybrid part with answer keys; rubric-graded parts cannot carry them.");
                continue;
            }
            if (u.Normalization is not ("trim" or "space" or "case-space")) continue;
            // Only codes declared on this unit's own targets may be named, so a unit cannot attach
            // feedback outside its targets.
            var declared = u.Targets.Where(t => t is not null).SelectMany(t => t.Mistakes ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
            var normalizedAccepted = u.AcceptedAnswers.Where(a => a is not null)
                .Select(a => AssessmentEngine.Normalize(a, u.Normalization)).ToHashSet(StringComparer.Ordinal);
            var normalized = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (answer, codes) in u.AnswerMistakes!)
            {
                if (string.IsNullOrWhiteSpace(answer)) { errors.Add(q.Id + "." + u.Id + ": answerMistakes keys cannot be empty."); continue; }
                var key = AssessmentEngine.Normalize(answer, u.Normalization);
                // Two distinct keys that normalise to the same string could not both be matched
                // against a response, so the second is reported. Both keys still go through the
                // checks below.
                if (!normalized.Add(key)) errors.Add($"{q.Id}.{u.Id}: answerMistakes key \"{answer}\" does not normalise uniquely.");
                // A key equal to an accepted answer after normalisation would grade as correct, so
                // it cannot also carry mistake feedback.
                if (normalizedAccepted.Contains(key)) errors.Add($"{q.Id}.{u.Id}: answerMistakes key \"{answer}\" is an accepted answer.");
                if (p.ResponseKind == "select" && (p.Options is null || !p.Options.Any(o => o is not null && AssessmentEngine.Normalize(o, u.Normalization) == key)))
                    errors.Add($"{q.Id}.{u.Id}: answerMistakes key \"{answer}\" must identify an available option.");
                // The code list must be nonempty, and each code must be declared on the unit's
                // targets and resolve to a record of kind Mistake.
                if (codes is null || codes.Length == 0 || codes.Any(c => string.IsNullOrWhiteSpace(c) || !declared.Contains(c) || !records.TryGetValue(c, out var r) || r.Kind != RecordKind.Mistake))
                    errors.Add($"{q.Id}.{u.Id}: answerMistakes key \"{answer}\" must name mistake records declared on this unit's targets.");
            }
        }
    }

    /// <summary>
    /// Checks the reviewer kind and the review date format every time, but checks the pass gates
    /// only when publishing is true. The id argument is used only as the message prefix.
    /// </summary>
    static void ValidateReview(ReviewRecord review, string id, bool publishing, bool helpRequired, List<string> errors)
    {
        if (review.ReviewerKind is not ("AI" or "human")) errors.Add(id + ".review: identify AI or human review honestly.");
        // The date must begin with a yyyy-MM-dd pattern and must also parse, so a pattern match
        // like 2024-13-45 is still rejected. AssumeUniversal makes a value without an offset count
        // as UTC.
        if (review.ReviewedAt is not null && (!System.Text.RegularExpressions.Regex.IsMatch(review.ReviewedAt, @"^\d{4}-\d{2}-\d{2}(?:T.*)?$") ||
            !DateTimeOffset.TryParse(review.ReviewedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out _)))
            errors.Add(id + ".review: reviewedAt must be an ISO date or timestamp.");
        // Publication needs the structural, linguistic, target and grading reviews passed and a
        // named reviewer. The help review is needed only when helpRequired is set.
        if (publishing && (review.Structural != "passed" || review.Linguistic != "passed" || review.Target != "passed" ||
            review.Grading != "passed" || string.IsNullOrWhiteSpace(review.Reviewer) || helpRequired && review.Help != "passed"))
            errors.Add(id + ".review: publication gates are incomplete.");
    }

    /// <summary>
    /// Yields the same record surfaces checked in Validate, followed by every item surface from
    /// SoundTexts, with records first. Nothing here checks for nulls, so it assumes a bundle whose
    /// collections are present.
    /// </summary>
    public static IEnumerable<string> LearnerTexts(ContentBundle bundle) =>
        bundle.Records.SelectMany(r => new[] { r.Summary, r.Body, r.Caution }.Concat(r.Examples))
            .Concat(bundle.Items.SelectMany(SoundTexts));

    /// <summary>
    /// Every surface of a question that the learner does, or may, read - including the branch a help key
    /// opens.
    /// </summary>
    static IEnumerable<string> SoundTexts(Question q) =>
        new[] { q.Title, q.Context, q.Passage }
            .Concat(q.Parts.SelectMany(p => new[] { p.Prompt, p.Explanation, p.Evidence }
                .Concat(p.Help.SelectMany(h => new[] { h.Text }.Concat(
                    (h.Choices ?? Array.Empty<Choice>()).SelectMany(c => new[] { c.Text, c.Rationale }))))))!;

    /// <summary>
    /// Whether a free hint's text already names one of the accepted words. Compared at word level on
    /// lower-cased text after the sound notation is rendered. Only accepted answers of three characters
    /// or more are considered.
    /// </summary>
    static bool StatesKey(string text, IEnumerable<RubricUnit> units)
    {
        // Splits on any run of characters other than letters, digits, apostrophes and hyphens,
        // then joins the words with single spaces and pads both ends. A key is split and joined
        // the same way, so a match falls only on whole-word boundaries. For "Use went, not goed.",
        // the key "went" matches " use went not goed ", while "wen" does not.
        var words = System.Text.RegularExpressions.Regex.Split(SoundNotation.Render(text, "ipa").ToLowerInvariant(), @"[^\p{L}\p{N}'-]+")
            .Where(w => w.Length > 0).ToArray();
        var flat = " " + string.Join(' ', words) + " ";
        // Keys are trimmed and lower-cased and must be at least three characters long, so a
        // two-letter key such as "go" is never reported.
        return units.SelectMany(u => u.AcceptedAnswers).Where(k => k is not null).Select(k => k.Trim().ToLowerInvariant())
            .Where(k => k.Length >= 3)
            .Any(k => flat.Contains(" " + string.Join(' ', System.Text.RegularExpressions.Regex.Split(k, @"[^\p{L}\p{N}'-]+")
                .Where(w => w.Length > 0)) + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds an ordinal-keyed index and reports empty or duplicate keys under the given path. When
    /// keys repeat, the first item is kept. The key selector is called up to three times per item,
    /// so it should be cheap and give the same result each time.
    /// </summary>
    static Dictionary<string, T> ToDictionarySafe<T>(this IEnumerable<T> source, Func<T, string> key, List<string> errors, string path)
    {
        var d = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in source) if (string.IsNullOrWhiteSpace(key(item)) || !d.TryAdd(key(item), item)) errors.Add(path + ": empty or duplicated ID " + key(item) + ".");
        return d;
    }

    /// <summary>
    /// A writing-task-1 visual in SourceData: a JSON object with a title and one of the visual kinds
    /// the taxonomy classifies. Charts (line, bar, pie) give categories and named series with one
    /// number per category; tables give columns and rows of that width; maps give labelled features;
    /// processes give their stages; mixed visuals give two or more of the others as sources. A null
    /// SourceData passes.
    /// </summary>
    static void ValidateVisual(Question q, List<string> errors)
    {
        // A question without source data has no visual to check.
        if (q.SourceData is null) return;
        try
        {
            // VisualProblems is lazy, so its exceptions surface while this loop enumerates it,
            // inside the try and while the document is still open. Problems yielded before an
            // exception are kept, and the generic message is added after them.
            using var document = JsonDocument.Parse(q.SourceData);
            foreach (var problem in VisualProblems(document.RootElement, true))
                errors.Add(q.Id + ".sourceData: " + problem);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException)
        {
            errors.Add(q.Id + ".sourceData: a visual needs a title, a supported kind and the data that kind requires.");
        }
    }

    static IEnumerable<string> VisualProblems(JsonElement visual, bool allowMixed)
    {
        // A missing or blank title throws rather than yielding, so ValidateVisual reports it with
        // its generic message.
        if (visual.ValueKind != JsonValueKind.Object || !visual.TryGetProperty("title", out var title) || !IsString(title))
            throw new InvalidDataException();
        var kind = visual.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        switch (kind)
        {
            // For a bar chart with categories ["2019", "2020"], each series needs a name and
            // exactly two numeric values.
            case "line" or "bar" or "pie":
                var categories = RequiredArray(visual, "categories");
                var series = RequiredArray(visual, "series");
                if (categories.Length == 0 || !categories.All(IsString) || series.Length == 0)
                    yield return "a chart needs named categories and at least one series.";
                foreach (var s in series)
                    if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("name", out var name) || !IsString(name) ||
                        RequiredArray(s, "values") is var values && (values.Length != categories.Length || values.Any(v => v.ValueKind != JsonValueKind.Number)))
                        yield return "each series needs a name and one number per category.";
                break;
            case "table":
                var columns = RequiredArray(visual, "columns");
                var rows = RequiredArray(visual, "rows");
                // Each row must itself be an array whose length equals the number of columns; the
                // cell contents are not checked.
                if (columns.Length == 0 || !columns.All(IsString) || rows.Length == 0 ||
                    rows.Any(r => r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != columns.Length))
                    yield return "a table needs named columns and rows of the same width.";
                break;
            case "map":
                if (RequiredArray(visual, "features") is var features && (features.Length == 0 || !features.All(IsString)))
                    yield return "a map needs labelled features.";
                break;
            case "process":
                if (RequiredArray(visual, "stages") is var stages && (stages.Length < 2 || !stages.All(IsString)))
                    yield return "a process needs at least two stages.";
                break;
            // Nested sources are checked with allowMixed false, so a mixed source inside a mixed
            // visual falls to the default case and is reported as an unsupported kind.
            case "mixed" when allowMixed:
                var sources = RequiredArray(visual, "sources");
                if (sources.Length < 2) yield return "a mixed visual needs at least two sources.";
                foreach (var source in sources)
                    foreach (var problem in VisualProblems(source, false)) yield return problem;
                break;
            default:
                // A missing or non-string kind gives a null kind, so the message then ends without
                // naming one.
                yield return "unsupported visual kind " + kind + ".";
                break;
        }
    }

    /// <summary>
    /// Accepts only JSON strings that are not empty or whitespace.
    /// </summary>
    internal static bool IsString(JsonElement x) => x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString());
    /// <summary>
    /// Returns the named array's elements, or throws InvalidDataException when the property is
    /// missing or is not an array. ValidateVisual turns that exception into its generic message.
    /// </summary>
    internal static JsonElement[] RequiredArray(JsonElement parent, string name) => parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToArray() : throw new InvalidDataException();
}
