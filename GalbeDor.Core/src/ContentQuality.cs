/*
 * Scans a question bank for weak authoring without any learner data and reports each finding as a
 * ContentWarning carrying a question id, a part id, one of the code strings below and a message.
 * The bank-level Check runs the per-question Check on every item, then appends near-duplicate
 * findings from comparing questions that share a first target. The per-question checks read
 * prompts, notes, hints, options and accepted answers. They rely on AnswerFeedback to split
 * learner text from assessor text and to build model answers, and on AssessmentEngine.Normalize to
 * compare answers.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace GalbeDor;

/// <summary>One possible problem with a question, without hiding the question.</summary>
public sealed partial record ContentWarning;

/// <summary>Reading-safety checks that need no learner data: they read the bank
/// alone and say what is weak, not that anything is wrong.</summary>
public static class ContentQuality
{
    /// <summary>
    /// Each warning carries one of these codes; RepeatsContext is raised by two separate checks, so
    /// the code alone does not say which text was repeated.
    /// </summary>
    public const string AssessorNote = "assessor-note";
    public const string NoLearnerNote = "no-learner-note";
    public const string HintGivesAnswer = "hint-gives-answer";
    public const string ChoiceWithoutReason = "choice-without-reason";
    public const string UnmappedOption = "unmapped-option";
    public const string NoHint = "no-hint";
    public const string LetterAnswer = "letter-answer";
    public const string ShortExplanation = "short-explanation";
    public const string KeyLengthCue = "key-length-cue";
    public const string TopicUnsupported = "topic-unsupported";
    public const string NearDuplicate = "near-duplicate";
    public const string RepeatsContext = "repeats-context";

    /// <summary>An explanation shorter than this says too little to teach: it must
    /// name the form and the rule.</summary>
    public const int ShortExplanationWords = 6;

    /// <summary>The correct option may be this many times the longest wrong option before
    /// the length itself becomes the cue (ETS Ch 8).</summary>
    public const double KeyLengthRatio = 1.5;

    /// <summary>Two question families on the same point that share more than this much
    /// wording read as restatements rather than variety (ETS Ch 12).</summary>
    public const double NearDuplicateOverlap = 0.6;

    /// <summary>
    /// The items are copied to an array once so the sequence is enumerated only once and
    /// NearDuplicates can index it; per-question warnings come first in item order, then all
    /// near-duplicate warnings.
    /// </summary>
    public static ContentWarning[] Check(IEnumerable<Question> items)
    {
        Question[] all = items.ToArray();
        return all.SelectMany(Check).Concat(NearDuplicates(all)).ToArray();
    }

    /// <summary>
    /// Matches a whole string that is one capital letter A to H or a lowercase roman numeral from i
    /// to x, such as "B", "v" or "vii"; lowercase "b" does not match.
    /// </summary>
    private static readonly Regex OptionLabel =
        new("^([A-H]|i{1,3}|iv|vi{0,3}|ix|x)$", RegexOptions.CultureInvariant);

    /// <summary>Words by which each topic is recognised (ETS Ch 12); a topic with no entry
    /// raises nothing — an empty or unknown list must not invent a problem.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> TopicWords =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["science"] = ["scien", "research", "experiment", "laborator", "lab ", "sample", "data", "study", "studies", "physic", "chemi", "biolog", "species", "measure", "theory", "evidence", "test", "survey", "analys", "telescope", "cell", "gene", "climate", "fossil", "particle", "engineer", "temperature", "thermometer", "degrees", "diagram", "reading", "space"],
            ["environment"] = ["environment", "pollut", "climate", "emission", "carbon", "recycl", "waste", "forest", "river", "wildlife", "habitat", "energy", "solar", "wind", "plastic", "nature", "conservation", "species", "flood", "drought", "green", "water", "air ", "coast", "ocean", "sea ", "weather", "rain", "rubbish", "electric", "temperature", "tree", "garden", "litter", "bird", "lake"],
            ["health"] = ["health", "doctor", "nurse", "patient", "hospital", "clinic", "medic", "disease", "illness", "diet", "exercise", "sleep", "smok", "treatment", "vaccin", "symptom", "fitness", "mental", "care", "drug", "pharmac", "injur", "surgery", "wellbeing", "therap", "walk", "sport", "food", "ill "],
            ["transport"] = ["transport", "bus", "train", "rail", "traffic", "road", "car ", "cars", "driver", "driving", "travel", "flight", "airport", "plane", "bicycle", "cycl", "commut", "vehicle", "station", "passenger", "route", "ferry", "tram", "metro", "parking", "journey", "port"],
            ["technology"] = ["technolog", "computer", "software", "app", "digital", "online", "internet", "device", "phone", "robot", "data", "screen", "network", "program", "website", "artificial", "machine", "battery", "sensor", "electronic", "code", "platform", "system"],
            ["education"] = ["educat", "school", "student", "teacher", "class", "course", "lesson", "universit", "college", "exam", "learn", "study", "lecture", "campus", "tutor", "pupil", "degree", "library", "homework", "curriculum", "essay", "seminar", "graduate", "test"],
            ["work"] = ["work", "job", "employ", "office", "manager", "staff", "colleague", "company", "business", "career", "salary", "wage", "meeting", "client", "team", "shift", "contract", "project", "interview", "industry", "firm", "workplace", "trainee"],
            ["cities"] = ["city", "cities", "urban", "town", "council", "street", "housing", "resident", "neighbourhood", "neighborhood", "building", "park", "district", "downtown", "apartment", "public space", "local", "square", "centre", "center", "suburb", "planning"],
            ["society"] = ["societ", "communit", "people", "public", "citizen", "family", "families", "volunteer", "culture", "tradition", "social", "government", "policy", "law", "elderly", "young", "population", "generation", "charity", "neighbour", "neighbor", "vote", "equality", "library", "labour", "workforce", "women", "men ", "sport", "museum", "festival", "news"],
            ["agriculture"] = ["agricult", "farm", "crop", "harvest", "soil", "field", "livestock", "cattle", "grain", "wheat", "rice", "irrigat", "fertili", "seed", "orchard", "dairy", "food", "plant", "pesticide", "greenhouse", "rural", "grower"],
        };

    /// <summary>Two different question families on the same point, different passages, and
    /// heavy shared wording: one restates the other rather than extending the bank
    /// (ETS Ch 12). Passage-free items are compared by their prompt wording.</summary>
    public static IEnumerable<ContentWarning> NearDuplicates(IReadOnlyList<Question> items)
    {
        // Questions are grouped by the id of the first target of the first unit of the first part;
        // a question lacking any part, unit or target is never compared.
        IGrouping<string, Question>[] byPoint = items
            .Where(q => q.Parts.Length > 0 && q.Parts[0].Units.Length > 0 && q.Parts[0].Units[0].Targets.Length > 0)
            .GroupBy(q => q.Parts[0].Units[0].Targets[0].Id, StringComparer.Ordinal)
            .ToArray();
        // Each question's trigram set is built once per group, so the pairwise loop below only
        // does set lookups.
        foreach (IGrouping<string, Question> point in byPoint)
        {
            (Question Q, HashSet<string> Fp)[] rows = point
                .Select(q => (Q: q, Fp: Trigrams(Fingerprint(q))))
                .ToArray();
            // Each later row is compared with every earlier row, and the warning goes on the later
            // question naming the earlier one, so the first question of a group is never flagged.
            for (int i = 1; i < rows.Length; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    (Question a, _) = rows[j];
                    (Question b, _) = rows[i];
                    // Pairs from the same family, or sharing a non-null passage, are skipped; two
                    // passage-free questions both have a null passage and are still compared.
                    if (a.Family == b.Family || (a.Passage is not null && a.Passage == b.Passage))
                    {
                        continue;
                    }
                    // A text of fewer than three words yields no trigrams; skipping it also keeps
                    // the union below from being zero.
                    if (rows[j].Fp.Count == 0 || rows[i].Fp.Count == 0)
                    {
                        continue;
                    }
                    int shared = rows[j].Fp.Count(rows[i].Fp.Contains);
                    // Overlap is shared trigrams over the union: with 10 and 8 trigrams and 6
                    // shared it is 6/12 = 0.5, below the limit; with 8 shared it is 8/10 = 0.8 and
                    // warns.
                    double overlap = shared / (double)(rows[j].Fp.Count + rows[i].Fp.Count - shared);
                    if (overlap >= NearDuplicateOverlap)
                    {
                        yield return new ContentWarning(
                            b.Id,
                            b.Parts[0].Id,
                            NearDuplicate,
                            $"Reads almost the same as {a.Id} ({overlap:P0} shared wording) on the same point.");
                        // One warning per later question is enough, so the inner loop stops at its
                        // first match.
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Joins the context, the passage, and each part's prompt and accepted answers, then normalises
    /// them with the case-space policy; the title is left out here, unlike in TopicSupported.
    /// </summary>
    private static string Fingerprint(Question q) =>
        Loose(string.Join(" ", new[] { q.Context, q.Passage ?? "" }.Concat(
            q.Parts.SelectMany(p => new[] { p.Prompt }.Concat(
                p.Units.SelectMany(u => u.AcceptedAnswers))))));

    private static HashSet<string> Trigrams(string text)
    {
        // Only lowercase letters, digits and spaces survive; every other character becomes a
        // space, so "well-known" gives two words.
        string[] words = Regex.Replace(text, "[^a-z0-9 ]", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Consecutive three-word windows: three words give one trigram, five give three, and fewer
        // than three give none.
        for (int i = 0; i + 2 < words.Length; i++)
        {
            set.Add(words[i] + " " + words[i + 1] + " " + words[i + 2]);
        }
        return set;
    }

    /// <summary>Whether the question's own wording supports its stated topic, so
    /// a wrong topic label cannot overstate context coverage (ETS Ch 12). A topic
    /// with no word list, or a label the candidate invented, raises nothing.</summary>
    public static bool TopicSupported(Question q)
    {
        // A topic missing from TopicWords is treated as supported, so it raises no warning.
        if (!TopicWords.TryGetValue(q.Topic, out string[]? words))
        {
            return true;
        }
        // The text is lowercased and padded with a space at each end, so list entries ending in a
        // space, such as "lab ", also match a word at the very end of the text.
        string text = " " + string.Join(" ", new[] { q.Title, q.Context, q.Passage ?? "" }
            .Concat(q.Parts.Select(p => p.Prompt))).ToLowerInvariant() + " ";
        // A single list entry found anywhere as a substring is enough to count as support.
        return words.Any(w => text.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>Warnings for one question's practice parts. Pure: no storage, no browser.</summary>
    public static IEnumerable<ContentWarning> Check(Question q)
    {
        // Only practice questions with at least one part are checked for topic, and the warning is
        // attached to the first part.
        if (q.Role == "practice" && q.Parts.Length > 0 && !TopicSupported(q))
        {
            yield return new ContentWarning(q.Id, q.Parts[0].Id, TopicUnsupported,
                $"Nothing in the situation or prompts supports the topic \"{q.Topic}\"; a wrong topic overstates context coverage.");
        }
        foreach (QuestionPart part in q.Parts)
        {
            // The local helper captures the current part, so every warning below carries this
            // part's id.
            ContentWarning W(string code, string message) => new(q.Id, part.Id, code, message);
            string prompt = Flat(part.Prompt);

            // Both sides are lowercased and whitespace-collapsed, so a difference in case or
            // spacing does not hide a repeated sentence.
            if (!string.IsNullOrWhiteSpace(q.Turkish) && prompt.Contains(Flat(q.Turkish), StringComparison.Ordinal))
            {
                yield return W(RepeatsContext, "The question repeats the Turkish sentence shown above it.");
            }
            // Splitting on null splits on whitespace; a context of fewer than five words never
            // raises this warning even if the prompt contains it.
            if (q.Context.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Length >= 5 &&
                prompt.Contains(Flat(q.Context), StringComparison.Ordinal))
            {
                yield return W(RepeatsContext, "The question repeats the context line shown above it.");
            }

            // A missing note counts as empty. An empty learner text raises NoLearnerNote, while a
            // non-empty one that differs from the trimmed note raises AssessorNote; a part never
            // gets both.
            string note = (part.Explanation ?? "").Trim();
            string learner = AnswerFeedback.ForLearner(note);
            if (learner.Length == 0)
            {
                yield return W(NoLearnerNote, "The note speaks only to an assessor; the learner sees the rule summary instead.");
            }
            else if (learner != note)
            {
                yield return W(AssessorNote, "One sentence of the note is written for an assessor and is hidden from the learner.");
            }

            (string? summary, string[] answers) = AnswerFeedback.Model(part);
            // With no summary the list stays empty, which also turns off the hint check and the
            // unmapped-option check for this part.
            string[] acceptable = summary is null ? [] : [summary, .. answers];
            foreach (HelpAsset h in part.Help.Where(h => h.Kind == HelpKind.Hint && GivesAway(part, h.Text, acceptable)))
            {
                yield return W(HintGivesAnswer, $"The hint {h.Id} states an accepted answer.");
            }

            foreach (HelpAsset h in part.Help.Where(h => h.Choices is not null))
            {
                // Correct choices are never counted; only wrong choices with a blank or missing
                // rationale are.
                int silent = h.Choices!.Count(c => !c.Correct && string.IsNullOrWhiteSpace(c.Rationale));
                if (silent > 0)
                {
                    yield return W(ChoiceWithoutReason, $"{silent} wrong choice(s) in {h.Id} give no reason.");
                }
            }

            // Counts whitespace-separated words of the learner text, so a five-word note warns and
            // a six-word note does not; an empty note was already reported above.
            if (learner.Length > 0 &&
                learner.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Length < ShortExplanationWords)
            {
                yield return W(ShortExplanation, "The note is too short to name the form and the rule behind it.");
            }

            // This applies only to single-unit parts with at least three options and no "Not
            // Given" option.
            if (part.Options is { Length: >= 3 } &&
                part.Units.Length == 1 &&
                !part.Options.Contains("Not Given", StringComparer.Ordinal))
            {
                string[] keys = [.. part.Options.Where(o => Accepted(part.Units[0], o))];
                string[] wrong = [.. part.Options.Except(keys)];
                // The key must be unique. A 20-character key against a longest wrong option of 12
                // warns, because 20 > 18; an 18-character key does not.
                if (keys.Length == 1 && wrong.Length > 0 &&
                    keys[0].Trim().Length > KeyLengthRatio * wrong.Max(o => o.Trim().Length))
                {
                    yield return W(KeyLengthCue, "The key is much longer than every wrong option, so its length gives it away.");
                }
            }

            if (part.Options is { Length: > 0 } && acceptable.Length > 0)
            {
                // Wrong options are those that no unit accepts under that unit's own
                // normalisation.
                string[] wrongOptions = [.. part.Options.Where(o => !part.Units.Any(u => Accepted(u, o)))];
                // An option counts as mapped if a unit lists it as an answer mistake, or if a
                // wrong help choice with the same case-space text gives a reason.
                int unmapped = wrongOptions.Count(o =>
                    !part.Units.Any(u => u.AnswerMistakes?.Keys.Any(k => Same(k, o, u.Normalization)) == true) &&
                    !part.Help.SelectMany(h => h.Choices ?? []).Any(c =>
                        !c.Correct && Loose(c.Text) == Loose(o) && !string.IsNullOrWhiteSpace(c.Rationale)));
                if (unmapped > 0)
                {
                    yield return W(UnmappedOption,
                        $"{unmapped} of {wrongOptions.Length} wrong option(s) name no specific mistake; choosing one gives only a general point to review.");
                }
            }

            // Any reviewed help asset suffices, not only a hint.
            if (q.Role == "practice" && !part.Help.Any(h => h.Reviewed))
            {
                yield return W(NoHint, "No reviewed hint; the learner gets the generated pointer.");
            }

            string[] answersAll = [.. part.Units.SelectMany(u => u.AcceptedAnswers)];
            // Applies only to published practice parts whose response kind is not "select" and
            // whose every accepted answer is a label, such as ["B"] or ["iv"].
            if (q.Role == "practice" && q.Status == ReviewStatus.Published &&
                part.ResponseKind != "select" && answersAll.Length > 0 &&
                answersAll.All(a => a is not null && OptionLabel.IsMatch(a)))
            {
                yield return W(LetterAnswer, "The answer is an option letter or numeral; offer the options as choices instead.");
            }
        }
    }

    /// <summary>Flat text used to detect the context being read back to the learner.</summary>
    private static string Flat(string? text) =>
        string.Join(' ', (text ?? "").ToLowerInvariant().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Case-space normalisation is used wherever texts are compared loosely, regardless of a unit's
    /// own policy.
    /// </summary>
    private static string Loose(string text) => AssessmentEngine.Normalize(text, "case-space");

    private static bool Same(string a, string b, string? policy) =>
        AssessmentEngine.Normalize(a, policy) == AssessmentEngine.Normalize(b, policy);

    /// <summary>
    /// Each unit's own normalisation policy decides whether an option matches one of its accepted
    /// answers.
    /// </summary>
    private static bool Accepted(RubricUnit unit, string answer) =>
        unit.AcceptedAnswers.Any(k => Same(k, answer, unit.Normalization));

    /// <summary>
    /// Hint, prompt and answer are all compared in the form produced by AnswerFeedback.Spaced.
    /// </summary>
    private static bool GivesAway(QuestionPart part, string hint, string[] answers)
    {
        string text = AnswerFeedback.Spaced(hint);
        string prompt = AnswerFeedback.Spaced(part.Prompt);
        return answers.Any(answer =>
        {
            string spaced = AnswerFeedback.Spaced(answer);
            // An answer is ignored if it is blank, already appears in the prompt, or is absent
            // from the hint.
            if (spaced.Trim().Length == 0 ||
                prompt.Contains(spaced, StringComparison.Ordinal) ||
                !text.Contains(spaced, StringComparison.Ordinal))
            {
                return false;
            }
            // Answers of four or more characters count as given away. A shorter answer such as
            // "is" counts only if the raw hint has it right after a quote mark, compared
            // case-insensitively.
            return spaced.Trim().Length >= 4 ||
                new[] { '“', '"', '\'', '‘' }.Any(quote =>
                    hint.Contains(quote + answer.Trim(), StringComparison.OrdinalIgnoreCase));
        });
    }
}
