/*
 * Builds the learner-facing result for one question part from the assessor's per-unit judgments,
 * and an automatic first hint when no reviewed help exists. For works out an answer state, takes a
 * model answer from Model, resolves a catalogue record through Definition, and collects missed
 * mistake codes and a chosen-option rationale. It also builds checklist entries from Criteria for
 * units still pending. ForLearner strips grading-recipe sentences from any prose before it reaches
 * the learner. FirstHint tries the candidates from Cues in order and keeps the first one that
 * Reveals, built on Words and Spaced, does not flag.
 */
using System.Text.RegularExpressions;

namespace GalbeDor;

/// <summary>
/// Turns the latest judgment of each criterion into the learner-facing card, and keeps learner
/// facing prose separate from the numeric discrimination supplied by the assessor.
/// </summary>
public static class AnswerFeedback
{
    /// <summary>
    /// The state strings that For returns, from the blank or unjudged case through a full pass.
    /// </summary>
    public const string Correct = "correct";
    public const string Partly = "partly";
    public const string Wrong = "wrong";
    public const string Open = "open";
    public const string Unanswered = "unanswered";
    /// <summary>
    /// Appended to the part id by AutoHintId, so the automatic hint's id is derived from its part.
    /// </summary>
    public const string AutoHintSuffix = ".auto-hint";

    /// <summary>
    /// Criteria skips any unit success line that starts with this prefix.
    /// </summary>
    private const string GenericSuccess = "Meets the stated task";
    /// <summary>
    /// Matches sentences that describe how to grade rather than what the learner did. It ignores
    /// case and culture, so "assess" matches as well as "Assess".
    /// </summary>
    private static readonly Regex Grader = new(
        @"^(Assess|Evaluate|Observe) (the|how|task|only|whether) |[;,] assess |\band assess |no canonical|do not (infer|reward)|actual response|submitted response|assessed separately|rubric assessment|Saved for rubric|named rule",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string ForLearner(string text)
    {
        // Splits after sentence-ending punctuation followed by whitespace; the lookbehind keeps
        // the punctuation with its sentence. "Good. Assess the tone." gives ["Good.", "Assess the
        // tone."], and only the second matches Grader.
        var sentences = Regex.Split((text ?? "").Trim(), @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToArray();
        // Sentences that describe the grading recipe are dropped; all other prose is kept as written.
        if (!sentences.Any(Grader.IsMatch)) return (text ?? "").Trim();
        // Kept sentences are rejoined with single spaces, so the original spacing is lost; if
        // every sentence matched, the result is empty.
        return string.Join(' ', sentences.Where(s => !Grader.IsMatch(s)));
    }

    /// <summary>
    /// True when nothing learner-facing remains, which includes null or blank text.
    /// </summary>
    public static bool ForAssessor(string text) => ForLearner(text).Length == 0;

    /// <summary>
    /// Two strings count as equal when they are equal after both are normalized under the same
    /// policy.
    /// </summary>
    private static bool Same(string a, string b, string policy)
        => AssessmentEngine.Normalize(a, policy) == AssessmentEngine.Normalize(b, policy);

    private static bool Accepts(RubricUnit unit, string answer)
        => unit.AcceptedAnswers.Any(k => Same(k, answer, unit.Normalization));

    /// <summary>
    /// A fixed case-and-space normalization, used for deduplication and comparisons that do not
    /// depend on a unit's own policy.
    /// </summary>
    private static string Loose(string text) => AssessmentEngine.Normalize(text, "case-space");

    public static (string? Model, string[] Alternatives) Model(QuestionPart part)
    {
        // Only units with accepted answers can supply a model answer.
        var keyed = part.Units.Where(u => u.AcceptedAnswers.Length > 0).ToArray();
        var common = Array.Empty<string>();
        if (keyed.Length > 0)
        {
            var c = keyed[^1];
            // Keeps the answers of the last keyed unit that every keyed unit also accepts. If unit
            // A accepts {"went","had gone"} and the last unit B accepts {"went"}, common becomes
            // ["went"].
            common = c.AcceptedAnswers
                .Where(a => keyed.All(u => Accepts(u, a)))
                .ToArray();
            // When no answer satisfies all keyed units, all answers of the last unit are used
            // instead.
            if (common.Length == 0) common = c.AcceptedAnswers;
            common = common.Where(a => !string.IsNullOrWhiteSpace(a)).DistinctBy(Loose).ToArray();
        }
        // A non-blank reference always becomes the model. Alternatives leave out answers loosely
        // equal to it and are capped at five.
        if (!string.IsNullOrWhiteSpace(part.Reference))
            return (part.Reference.Trim(), common.Where(a => Loose(a) != Loose(part.Reference)).Take(5).ToArray());
        return common.Length > 0 ? (common[0], common.Skip(1).Take(5).ToArray()) : (null, Array.Empty<string>());
    }

    /// <summary>
    /// Prefers a record matching both id and scope version, then any record with the id. Returns
    /// null when the question has no definitions or no match.
    /// </summary>
    private static CatalogueRecord? Definition(Question q, TargetRef target)
        => q.TargetDefinitions?.FirstOrDefault(r => r.Id == target.Id && r.ScopeVersion == target.ScopeVersion)
            ?? q.TargetDefinitions?.FirstOrDefault(r => r.Id == target.Id);

    private static string Sentence(string text)
    {
        text = text.Trim();
        // Adds a period unless the text is empty or already ends in '.', '!' or '?'.
        return text.Length == 0 || text[^1] is '.' or '!' or '?' ? text : text + ".";
    }

    private static bool Withheld(QuestionPart part, string lemma)
    {
        // Only treat the restriction as targeting this lemma when the prompt names it after "without using".
        int restrictionStart = part.Prompt.IndexOf("without using", StringComparison.OrdinalIgnoreCase);
        // The lemma search starts at the restriction, so a lemma named only before "without using"
        // does not count. The substring match also hits the lemma inside a longer word.
        return restrictionStart >= 0 && part.Prompt.IndexOf(lemma, restrictionStart, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // A specific meaning and frame is the useful contrast for ordinary word slots. Frame is optional in
    // catalogue rows.
    private static string[] Criteria(Question q, QuestionPart part, RubricUnit unit, bool keyed)
    {
        // Keyed units get this one fixed line; For compares against this exact string when
        // deciding on constraints.
        if (keyed) return ["Matches the model answer in meaning and form."];
        var made = new List<string>();
        // At most three targets with distinct ids are described, in their listed order.
        foreach (var target in unit.Targets.DistinctBy(t => t.Id).Take(3))
        {
            var record = Definition(q, target);
            var lexical = record?.Lexical;
            if (record != null && lexical != null && !string.IsNullOrWhiteSpace(lexical.Lemma) && !string.IsNullOrWhiteSpace(lexical.Sense))
            {
                var lemma = lexical.Lemma;
                var sense = lexical.Sense;
                // Only a scope that actually withholds this lemma describes the meaning without naming it.
                if (Withheld(part, lemma)) made.Add(Sentence("Keeps this meaning without the word “" + lemma + "”: " + sense));
                else
                {
                    made.Add(Sentence("Uses “" + lemma + "” to mean: " + sense));
                    if (!string.IsNullOrWhiteSpace(lexical.Frame)) made.Add(Sentence("Follows a usual pattern: " + lexical.Frame));
                }
            }
            else if (record != null) made.Add(Sentence("Shows this point: " + record.Title));
        }
        // A deck-specific success line is added as an extra detail unless it is the generic one.
        if (!string.IsNullOrWhiteSpace(unit.Success) && !unit.Success.StartsWith(GenericSuccess, StringComparison.Ordinal)
            && ForLearner(unit.Success) is { Length: > 0 } s) made.Add(Sentence(s));
        // Guarantees at least one criterion when no target resolves and there is no usable success
        // line.
        if (made.Count == 0) made.Add("Shows what this step asks for.");
        // Removes repeated lines while keeping first-seen order.
        return made.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns the first example across all targets' records that is non-blank, fits on one line,
    /// has no run of three underscores and is at most 240 characters; otherwise null.
    /// </summary>
    private static string? ExampleOf(Question q, QuestionPart part)
        => part.Units.SelectMany(u => u.Targets).Select(t => Definition(q, t)).Where(r => r != null)
            .SelectMany(r => r!.Examples ?? Array.Empty<string>())
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && !x.Contains('\n')
                && !x.Contains("___", StringComparison.Ordinal) && x.Length <= 240);

    public static PartFeedback For(Question q, QuestionPart part, string attemptId, string answer,
        IReadOnlyCollection<UnitJudgment> judgments, SelfCheck? check)
    {
        // Unit ids must be unique within a part, because ToDictionary throws on a duplicate key.
        var units = part.Units.ToDictionary(u => u.Id, StringComparer.Ordinal);
        // The last judgment per unit wins. Ignore any stray id that no longer exists.
        var latest = judgments.Where(j => units.ContainsKey(j.UnitId)).GroupBy(j => j.UnitId)
            .Select(g => g.Last()).ToArray();
        // Only accepted judgments that carry a quality affect correctness.
        var scored = latest.Where(j => j.State == "accepted" && j.Quality != null).ToArray();
        var pending = latest.Where(j => j.State == "pending").ToArray();
        // A blank answer or no judgments gives Unanswered. Otherwise any quality below 1.0
        // outranks pending work: an observable 0.0 gives Wrong, else Partly. For example, 1.0 and
        // 0.5 give Partly, while all 1.0 plus one pending gives Open.
        var state = string.IsNullOrWhiteSpace(answer) || latest.Length == 0 ? Unanswered
            : scored.Any(j => j.Quality < 1.0) ? (scored.Any(j => j.Quality == 0.0 && j.Observable) ? Wrong : Partly)
            : pending.Length > 0 ? Open : Correct;

        var (model, alternatives) = Model(part);
        // Targets of observable, imperfect units are tried first, then every target of the part,
        // and the first resolvable record wins.
        CatalogueRecord? record = scored.Where(j => j.Quality < 1.0 && j.Observable).SelectMany(j => units[j.UnitId].Targets)
            .Concat(part.Units.SelectMany(u => u.Targets)).Select(t => Definition(q, t)).FirstOrDefault(r => r != null);

        // The curated overall note is preferred; otherwise the record's summary explains the point.
        string overall = ForLearner(part.Explanation) is { Length: > 0 } curated
            ? curated : record == null ? "" : Sentence(record.Summary);

        var missed = Array.Empty<FeedbackMistake>();
        string? chosenRationale = null;
        if ((state == Wrong || state == Partly) && answer is { } given)
        {
            missed = scored.Where(j => j.Quality < 1.0 && j.Observable).SelectMany(j =>
            {
                var u = units[j.UnitId];
                // The answer counts as mapped when it equals a key in the unit's AnswerMistakes
                // under that unit's normalization.
                bool mapped = u.AnswerMistakes?.Keys.Any(k => Same(k, answer, u.Normalization)) == true;
                // The first target mistake is the catch-all unless the answer itself is mapped.
                string? fallback = u.Targets.SelectMany(t => t.Mistakes ?? []).FirstOrDefault();
                // A code is specific unless it is the unit's catch-all and the answer is unmapped.
                // After grouping, a code stays specific if any unit reported it as specific.
                return j.Mistakes.Select(code => new FeedbackMistake(code, mapped || code != fallback));
            }).GroupBy(m => m.Code, StringComparer.Ordinal)
                .Select(g => new FeedbackMistake(g.Key, g.Any(m => m.Specific)))
                // Specific fields lead; the catch-all is useful only when nothing narrower explains it.
                .OrderBy(m => m.Specific ? 0 : 1).ToArray();
            // Takes the rationale of the first incorrect help choice whose text loosely equals the
            // answer.
            chosenRationale = part.Help.SelectMany(h => h.Choices ?? []).FirstOrDefault(c => !c.Correct
                && Loose(c.Text) == Loose(answer) && !string.IsNullOrWhiteSpace(c.Rationale))?.Rationale;
        }

        // Keeps the last self-check mark per unit id; with no check, every unit is unmarked.
        var marks = (check?.Units ?? []).GroupBy(m => m.UnitId).ToDictionary(g => g.Key, g => g.Last().Mark, StringComparer.Ordinal);
        // Only pending units get checklist entries. Units whose criterion lines are identical are
        // merged into one entry.
        var criteria = pending.Select(j => units[j.UnitId])
            .Select(u => (u, Criteria: Criteria(q, part, u, model != null && u.AcceptedAnswers.Length > 0)))
            .GroupBy(x => string.Join('\n', x.Criteria), StringComparer.Ordinal).Select(g =>
            {
                // A merged entry shows a mark only when all its units share it; a mix of marked
                // and unmarked units yields null, because GetValueOrDefault gives null for
                // unmarked units.
                string[] distinctMarks = g.Select(x => marks.GetValueOrDefault(x.u.Id)).Distinct().ToArray();
                return new ChecklistEntry(g.Select(x => x.u.Id).ToArray(), g.First().Criteria,
                    distinctMarks.Length == 1 ? distinctMarks[0] : null);
            }).ToArray();
        // The task's own constraints are listed whenever a criterion goes beyond matching the model answer.
        List<string> constraints = [];
        // Constraints appear only when some entry is more than the model-match line. With no
        // pending units, criteria is empty and nothing is added.
        if (criteria.Any(c => c.Criteria is not ["Matches the model answer in meaning and form."]))
        {
            constraints.Add("Does what the task asks and keeps its facts.");
            if (part.Constraints?.MinWords is { } lo) constraints.Add($"Has at least {lo} words.");
            if (part.Constraints?.MaxWords is { } hi) constraints.Add($"Stays within {hi} words.");
        }
        // The catalogue example is offered only when no model answer exists and the state is not
        // Correct.
        return new(state, overall, model, alternatives, chosenRationale, missed, record?.Id,
            model == null && state != Correct ? ExampleOf(q, part) : null, constraints.ToArray(), criteria, attemptId);
    }

    /// <summary>
    /// Id of the automatically generated first hint of a part.
    /// </summary>
    public static string AutoHintId(QuestionPart part) => part.Id + AutoHintSuffix;

    /// <summary>
    /// Builds an automatic first hint while no reviewed help exists. Cues that would reveal the answer
    /// are skipped.
    /// </summary>
    public static HelpAsset? FirstHint(Question q, QuestionPart part)
    {
        // Any reviewed help suppresses the automatic hint.
        if (part.Help.Any(h => h.Reviewed)) return null;
        // Only the first target across the part's units sets the facet and record.
        var target = part.Units.SelectMany(u => u.Targets).FirstOrDefault();
        var record = target == null ? null : Definition(q, target);
        // A maximum word limit takes precedence over a minimum.
        string limit = part.Constraints?.MaxWords is { } hi ? $" Use at most {hi} words."
            : part.Constraints?.MinWords is { } lo ? $" Write at least {lo} words." : "";
        // Each cue is tried first with the limit appended, then bare. Null results when every
        // variant reveals something.
        string? text = Cues(q, part, target?.Facet, record).SelectMany(c => limit.Length > 0 ? new[] { c + limit, c } : new[] { c })
            .FirstOrDefault(c => !Reveals(q, part, c));
        return text is null ? null : new(AutoHintId(part), HelpKind.Hint, text,
            part.Units.Select(u => u.Id).ToArray(), null, true, true);
    }

    private static IEnumerable<string> Cues(Question q, QuestionPart part, string? facet, CatalogueRecord? record)
    {
        // A known facet picks the cue; otherwise the record's kind does, and null means no
        // facet-specific cue.
        string? dimension = facet switch
        {
            "spelling" => "Check each letter, especially double and silent letters.",
            "word-form" => "Decide which kind of word fits here: noun, verb, adjective or adverb.",
            "meaning" => "Decide what the sentence needs to mean before you answer.",
            "collocation" => "Think about which words naturally go together here.",
            "appropriateness" => "Check that your answer suits the tone and the situation.",
            "construction" => "Check the word order and the words right around your answer.",
            "cohesion" => "Check how this sentence links to the ideas around it.",
            "task" => "Reread the task and do exactly what it asks.",
            // Without a known facet, the record's kind picks the cue.
            _ when record?.Lexical != null || record?.Kind == RecordKind.Word => "Think about the meaning here and the words that usually go with it.",
            _ when record?.Kind == RecordKind.Rule => "Look at the words around your answer; they decide its form.",
            _ when record?.Kind == RecordKind.Concept => "Decide what the sentence must mean, then choose the form that says it.",
            _ when record?.Kind == RecordKind.Technique && !string.IsNullOrWhiteSpace(q.Passage) => "Find the key words of the question, then find them in the passage.",
            _ when record?.Kind == RecordKind.Technique => "Plan first: decide what the task asks, then answer it step by step.",
            _ => null
        };
        // Order runs from most specific to generic, so the first cue that passes Reveals is the
        // most targeted one.
        if (dimension != null) yield return dimension;
        if (part.Options is { Length: > 0 }) yield return "Try each option in its place and read the whole sentence.";
        yield return "Read the task again and decide exactly what it asks you to change or show.";
        yield return "Reread slowly, word by word, before you answer.";
        yield return "Take your time: reread, then decide.";
    }

    /// <summary>
    /// Splits the loosely normalized text on any run of characters other than letters, digits,
    /// straight or curly apostrophes and hyphens.
    /// </summary>
    internal static string[] Words(string text)
        => Regex.Split(Loose(text), @"[^\p{L}\p{N}'’-]+").Where(w => w.Length > 0).ToArray();

    /// <summary>
    /// Surrounding spaces let Contains match whole words or phrases only, so "run" does not match
    /// inside "prune".
    /// </summary>
    internal static string Spaced(string text) => " " + string.Join(' ', Words(text)) + " ";

    /// <summary>
    /// A hint is safe only if it neither repeats an accepted/reference answer, title or lemma absent from
    /// the prompt, nor contains a word starting with the stem of a target lemma.
    /// </summary>
    private static bool Reveals(Question q, QuestionPart part, string cue)
    {
        // Cue and prompt are compared in the same spaced, normalized form.
        string text = Spaced(cue), prompt = Spaced(part.Prompt);
        CatalogueRecord[] records = part.Units.SelectMany(u => u.Targets).Select(t => Definition(q, t))
            .Where(r => r != null).Select(r => r!).ToArray();
        string[] lexical = [.. records.Select(r => r.Lexical?.Lemma).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!)];
        // Answers, the reference, record titles and lemmas are excluded when the prompt already
        // contains them, since repeating them gives nothing away.
        string[] names = [.. part.Units.SelectMany(u => u.AcceptedAnswers).Append(part.Reference ?? "")
            .Concat(records.Select(r => r.Title)).Concat(lexical).Select(Spaced).Where(n => n.Trim().Length > 0
                && !prompt.Contains(n, StringComparison.Ordinal))];
        if (names.Any(n => text.Contains(n, StringComparison.Ordinal))) return true;
        // Strips every trailing 'e' and 'y' to get a stem: "happy" becomes "happ", so a cue word
        // such as "happiness" reveals it. A stem is skipped if it is shorter than three letters,
        // spans several words, or starts a word in the prompt.
        return lexical.Select(l => Spaced(l).Trim().TrimEnd('e', 'y')).Where(stem => stem.Length >= 3
                && !stem.Contains(' ') && !prompt.Contains(" " + stem, StringComparison.Ordinal))
            .Any(stem => Words(cue).Any(w => w.StartsWith(stem, StringComparison.Ordinal)));
    }
}
