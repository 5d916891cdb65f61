using System.Text.RegularExpressions;

namespace GalbeDor;

/// <summary>
/// Decides which situation line, if any, belongs with a displayed question.
/// </summary>
public static partial class TaskContext
{
    /// <summary>
    /// Matched exactly after trimming, so a reworded instruction is kept as situation text.
    /// </summary>
    private static readonly HashSet<string> Instructions = new(StringComparer.Ordinal)
    {
        "Read the sentence and choose the meaning that fits it.",
        "Use clear, natural English. Keep the intended meaning.",
        "Read the sentence and choose the word that completes it.",
        "Everyday English practice. Short, familiar patterns with one clear answer; no tricks.",
        "A short check of form and meaning.",
        "A bounded form-and-meaning check.",
        "Reserved checkpoint task. Forms are editorially matched, not psychometrically equated.",
    };

    // The formats whose question text carries the whole task.
    private static readonly HashSet<string> SelfContained = new(StringComparer.Ordinal)
    {
        "gap", "meaning-choice", "correction",
    };

    /// <summary>
    /// Probes for a task whose own question refers back to "this situation"
    /// or "the situation".
    /// </summary>
    [GeneratedRegex(@"\b(this|the) situation\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AsksAboutSituation();

    /// <summary>
    /// Loaded once, on first use, for the process lifetime. A duplicate id makes ToDictionary
    /// throw, and Lazy then rethrows that exception on every later call.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Question>> Packaged =
        new(() => SeedCatalogue.Load().Items.ToDictionary(q => q.Id, StringComparer.Ordinal));

    /// <summary>
    /// The reference to show for a question the learner pinned at draw time,
    /// resolved against the current catalogue.
    /// </summary>
    public static string? ForLearner(Question pinned) =>
        ForLearner(pinned, Packaged.Value.GetValueOrDefault(pinned.Id));

    /// <summary>
    /// Resolves the reference against a specific catalogue. <paramref name="current"/>
    /// is null when the id is not in that catalogue. When <paramref name="current"/>
    /// is a newer version of the pinned question, an unchanged question is
    /// decided from the current copy and a changed one strictly from the
    /// pinned copy. Otherwise the pinned copy is decided as it stands.
    /// </summary>
    public static string? ForLearner(Question pinned, Question? current)
    {
        // Only a strictly newer copy with the same id triggers the re-check. An equal or older
        // version, or a copy with another id, falls through to the pinned copy.
        if (current is not null && current.Id == pinned.Id && current.Version > pinned.Version)
            return SameQuestion(pinned, current) ? Decide(current, strict: false) : Decide(pinned, strict: true);

        return Decide(pinned, strict: false);
    }

    /// <summary>
    /// The situation a piece of context gives the learner: its non-empty,
    /// trimmed lines, leaving out our own instruction sentences and the
    /// "Theme:" and "Purpose:" lines, joined in order with spaces.
    /// </summary>
    public static string Situation(string? context) =>
        string.Join(' ',
            from raw in (context ?? "").Split('\n')
            let line = raw.Trim()
            where line.Length > 0
                  && !Instructions.Contains(line)
                  && !line.EndsWith("Keep the intended meaning.", StringComparison.Ordinal)
                  && !line.StartsWith("Theme:", StringComparison.Ordinal)
                  && !line.StartsWith("Purpose:", StringComparison.Ordinal)
            select line);

    /// <summary>
    /// True when the question carries a passage or source data, or when
    /// one of its parts asks about "this situation".
    /// </summary>
    public static bool DependsOnContext(Question q) =>
        !(string.IsNullOrEmpty(q.Passage) && string.IsNullOrEmpty(q.SourceData)) ||
        q.Parts.Any(p => AsksAboutSituation().IsMatch(p.Prompt));

    /// <summary>
    /// The situation line to show for a question, or null when there is
    /// none or it is not worth showing.
    /// </summary>
    private static string? Decide(Question q, bool strict)
    {
        string line = Situation(q.Context);
        if (line.Length == 0)
            return null;

        // A question that depends on its context always shows the situation, whatever the
        // strictness or format.
        if (DependsOnContext(q))
            return line;

        // A break needs whitespace after '.', '!' or '?', so "She left. He stayed." gives two
        // parts but "3.5" gives one.
        bool multiSentence = SentenceBreak().Split(line).Length > 1;

        // Unlike the lenient rule below, a bare ':' or ';' is not enough here. A colon counts only
        // as a leading label.
        if (strict)
        {
            // Only a multi-sentence situation, a quoted one or a labeled
            // source line is shown.
            if (!multiSentence && line.IndexOfAny(['"', '“', '”']) < 0 && !Label().IsMatch(line))
                return null;

            return line;
        }

        // A single plain sentence is left out for self-contained formats.
        return multiSentence || line.IndexOfAny(['"', '“', '”', ':', ';']) >= 0 ? line :
            SelfContained.Contains(q.Format) ? null : line;
    }

    /// <summary>
    /// A label is a capital letter, up to 24 letters, digits or spaces, then a colon and a space,
    /// as in "Notice: Closed today." Lines starting "Theme:" or "Purpose:" are already removed by
    /// Situation.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][A-Za-z0-9 ]{0,24}: ")]
    private static partial Regex Label();

    // Same parts, prompts and options, version aside.
    private static bool SameQuestion(Question drawn, Question current) =>
        drawn.Parts.Length == current.Parts.Length &&
        drawn.Parts.Zip(current.Parts).All(p =>
            p.First.Id == p.Second.Id &&
            p.First.Prompt == p.Second.Prompt &&
            (p.First.Options ?? []).SequenceEqual(p.Second.Options ?? [], StringComparer.Ordinal));

    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceBreak();
}
