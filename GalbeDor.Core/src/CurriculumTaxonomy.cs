/*
 * Builds and checks an IELTS-oriented curriculum taxonomy from fixed tables and a ContentBundle.
 * Family assigns each question part a question family, first from the part's declared value and
 * otherwise by inference. Inference uses legacy tables, but only for items whose id and version
 * match the embedded v1 catalogue. Build turns the fixed tables, the bundle's records and its
 * items into a TaxonomySnapshot of terms, targets, question mappings and warnings. Search rebuilds
 * that snapshot on every call and filters records and practice items against it. The
 * ValidateQuestion, ValidateEditorialTags, ValidateAliases and Validate methods each collect every
 * problem as a message string instead of stopping at the first one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalbeDor;

/// <summary>
/// All state is static: fixed tables, plus one lazily loaded id-to-version map that is read on
/// first use.
/// </summary>
public static class CurriculumTaxonomy
{
    /// <summary>
    /// Stamped on every snapshot and search result. Validate rejects any snapshot that carries a
    /// different string.
    /// </summary>
    public const string Version = "ielts.taxonomy.v1";

    /// <summary>
    /// Controlled editorial contexts. ValidateQuestion reports an error for a topic outside this
    /// list, while Build only warns, and only for practice items. Build also emits one "topic."
    /// term per entry.
    /// </summary>
    public static readonly string[] Topics =
    [
        "education", "work", "technology", "transport", "cities", "environment",
        "agriculture", "health", "science", "society"
    ];

    /// <summary>
    /// Part family ids carry no prefix here; Build adds "family." to both terms and part mappings.
    /// "unclassified" is a real entry, so Family's fallback still resolves to an existing term, but
    /// ValidateQuestion rejects it explicitly.
    /// </summary>
    private static readonly (string Id, string Label, string Description)[] Families =
    [
        ("foundation", "Language foundation", "A focused language exercise; no claim that this is an official IELTS question family."),
        ("reading-true-false-not-given", "True / False / Not Given", "Identify agreement, contradiction or absent information using only the passage."),
        ("reading-yes-no-not-given", "Yes / No / Not Given", "Identify a writer's view or claim, its contradiction, or lack of evidence."),
        ("reading-headings", "Matching headings", "Match a paragraph's main purpose rather than a repeated detail."),
        ("reading-matching-information", "Matching information", "Locate a specified detail in a paragraph or section."),
        ("reading-matching-features", "Matching features", "Match a claim or detail to a named person, group or category."),
        ("reading-matching-endings", "Matching sentence endings", "Select an ending that preserves the passage's meaning and completes the stem."),
        ("reading-multiple-choice", "Multiple choice", "Choose the supported answer; distractor familiarity is not evidence."),
        ("reading-sentence-completion", "Sentence completion", "Complete a sentence within its stated word limit."),
        ("reading-summary-completion", "Summary completion", "Complete a summary while preserving the passage's meaning."),
        ("reading-note-completion", "Note completion", "Complete notes from relevant source information."),
        ("reading-table-completion", "Table completion", "Complete a labelled table cell from the passage."),
        ("reading-flow-completion", "Flow-chart completion", "Complete a stage in the stated sequence."),
        ("reading-diagram-labelling", "Diagram labelling", "Supply a label from a described diagram or layout."),
        ("reading-short-answer", "Short answers", "Answer a bounded factual question within its stated word limit."),
        ("writing-task1-chart", "Task 1 charts", "Select and compare important chart features with their units and time references."),
        ("writing-task1-table", "Task 1 tables", "Select and compare significant tabular information."),
        ("writing-task1-map", "Task 1 maps", "Describe location and change consistently with the supplied orientation."),
        ("writing-task1-process", "Task 1 processes", "Describe stages, sequence and agency without invented steps."),
        ("writing-task1-mixed", "Task 1 mixed sources", "Relate distinct visual sources while preserving each source's units."),
        ("writing-task2-opinion", "Task 2 opinion", "State and support a position addressing the precise proposition."),
        ("writing-task2-discussion", "Task 2 discuss views", "Address the views requested and give a supported position when requested."),
        ("writing-task2-advantages", "Task 2 advantages and disadvantages", "Address both benefits and drawbacks and any requested outweigh judgment."),
        ("writing-task2-problem-solution", "Task 2 problems and solutions", "Explain the specified causes or problems and relevant responses."),
        ("writing-task2-two-part", "Task 2 two-part demands", "Answer both explicit questions without substituting a memorised essay."),
        ("unclassified", "Classification needs review", "The author has not supplied a supported classification. This grants no learning evidence.")
    ];

    /// <summary>
    /// Group ids that Affixes entries point to through their Groups arrays. Build also emits these
    /// as "affix-group" terms.
    /// </summary>
    public static readonly (string Id, string Label, string Description)[] AffixGroups =
    [
        ("morph.prefix", "Prefixes", "Words built with a prefix at the start of a base word."),
        ("morph.suffix", "Suffixes", "Words built with a suffix at the end of a base word."),
        ("morph.negative-affix", "Negative affixes", "Prefixes and suffixes that form an opposite, a reversal or an absence.")
    ];

    /// <summary>
    /// An affix can belong to several groups. For example, "morph.prefix.un" is listed under both
    /// the prefix group and the negative-affix group, so searching either group finds items tagged
    /// with it.
    /// </summary>
    public static readonly (string Id, string Label, string[] Groups)[] Affixes =
    [
        ("morph.prefix.un", "Prefix un-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.prefix.in", "Prefix in-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.prefix.im", "Prefix im-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.prefix.il", "Prefix il-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.prefix.ir", "Prefix ir-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.prefix.dis", "Prefix dis-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.prefix.non", "Prefix non-", ["morph.prefix", "morph.negative-affix"]),
        ("morph.suffix.less", "Suffix -less", ["morph.suffix", "morph.negative-affix"]),
        ("morph.suffix.ful", "Suffix -ful", ["morph.suffix"]),
        ("morph.suffix.able", "Suffix -able", ["morph.suffix"]),
        ("morph.suffix.ive", "Suffix -ive", ["morph.suffix"]),
        ("morph.suffix.ous", "Suffix -ous", ["morph.suffix"]),
        ("morph.suffix.al", "Suffix -al", ["morph.suffix"]),
        ("morph.suffix.ise", "Suffix -ise", ["morph.suffix"]),
        ("morph.suffix.ify", "Suffix -ify", ["morph.suffix"]),
        ("morph.suffix.en", "Suffix -en", ["morph.suffix"]),
        ("morph.suffix.ly", "Suffix -ly", ["morph.suffix"]),
        ("morph.suffix.tion", "Suffix -tion", ["morph.suffix"]),
        ("morph.suffix.ment", "Suffix -ment", ["morph.suffix"]),
        ("morph.suffix.ness", "Suffix -ness", ["morph.suffix"]),
        ("morph.suffix.ity", "Suffix -ity", ["morph.suffix"])
    ];

    /// <summary>
    /// Plain ordinal comparison against both tables. Group ids and individual affix ids both count
    /// as registered.
    /// </summary>
    public static bool IsAffixTerm(string id) =>
        AffixGroups.Any(g => g.Id == id) || Affixes.Any(a => a.Id == id);

    /// <summary>
    /// Returns the id itself plus every affix whose Groups list contains it. "morph.negative-affix"
    /// yields itself and eight affixes: un, in, im, il, ir, dis, non and less. An individual affix
    /// id, or an unknown id, yields a set containing only that id, because no affix lists another
    /// affix as a group.
    /// </summary>
    public static HashSet<string> AffixClosure(string id) =>
        [id, .. Affixes.Where(a => a.Groups.Contains(id, StringComparer.Ordinal)).Select(a => a.Id)];

    /// <summary>
    /// Per-item list of family suffixes, indexed by the part's position in q.Parts. Family adds
    /// "reading-" to the suffix and uses this table only for items that IsLegacy accepts.
    /// </summary>
    private static readonly Dictionary<string, string[]> LegacyReading = new(StringComparer.Ordinal)
    {
        ["reading.practice.1"] = ["true-false-not-given", "true-false-not-given", "true-false-not-given"],
        ["reading.practice.2"] = ["multiple-choice", "yes-no-not-given", "short-answer"],
        ["reading.practice.3"] = ["sentence-completion", "multiple-choice", "headings"],
        ["reading.practice.4"] = ["multiple-choice", "true-false-not-given", "yes-no-not-given", "matching-information", "headings", "matching-features", "matching-endings",
            "sentence-completion", "summary-completion", "flow-completion", "diagram-labelling", "note-completion", "table-completion", "short-answer"],
        ["reading.benchmark.1"] = ["true-false-not-given", "true-false-not-given", "true-false-not-given", "sentence-completion", "short-answer", "headings", "matching-information", "multiple-choice",
            "multiple-choice", "true-false-not-given", "sentence-completion", "yes-no-not-given", "matching-features"],
        ["reading.benchmark.2"] = ["true-false-not-given", "true-false-not-given", "true-false-not-given", "diagram-labelling", "flow-completion", "matching-information", "headings",
            "short-answer", "matching-features", "sentence-completion", "yes-no-not-given", "multiple-choice", "multiple-choice"],
        ["reading.benchmark.3"] = ["true-false-not-given", "true-false-not-given", "true-false-not-given", "sentence-completion", "matching-information", "headings", "multiple-choice", "short-answer",
            "sentence-completion", "matching-features", "yes-no-not-given", "true-false-not-given", "multiple-choice", "sentence-completion"]
    };
    /// <summary>
    /// One shared sequence of twelve part families used by every "reading.studio.N" item with N
    /// from 1 to 12. Position 3, for example, gives "reading-headings".
    /// </summary>
    private static readonly string[] StudioReading = ["true-false-not-given", "true-false-not-given", "true-false-not-given", "headings", "matching-information", "matching-features",
        "short-answer", "sentence-completion", "summary-completion", "flow-completion", "yes-no-not-given", "multiple-choice"];
    /// <summary>
    /// Keys are the exact text after "writing.task2.", so "4" matches but a padded form like "04"
    /// does not. Values are suffixes that receive the "writing-task2-" prefix.
    /// </summary>
    private static readonly Dictionary<string, string> TaskTwo = new(StringComparer.Ordinal)
    {
        ["1"] = "discussion", ["2"] = "advantages", ["3"] = "opinion", ["4"] = "problem-solution", ["5"] = "advantages", ["6"] = "two-part",
        ["7"] = "discussion", ["8"] = "discussion", ["9"] = "discussion", ["10"] = "opinion", ["11"] = "problem-solution", ["12"] = "advantages",
        ["13"] = "two-part", ["14"] = "problem-solution", ["15"] = "opinion", ["16"] = "discussion", ["17"] = "advantages", ["18"] = "opinion",
        ["19"] = "problem-solution", ["20"] = "discussion", ["21"] = "opinion", ["22"] = "opinion", ["23"] = "two-part", ["24"] = "advantages"
    };
    /// <summary>
    /// Read once, on first access, from the catalogue.v1.json resource embedded in the assembly
    /// that contains SeedCatalogue. It maps each item id to its version. A missing resource makes
    /// the StreamReader constructor throw, and duplicate item ids make ToDictionary throw.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, int>> LegacyVersions = new(() =>
    {
        using var stream = typeof(SeedCatalogue).Assembly.GetManifestResourceStream("GalbeDor.Content.catalogue.v1.json");
        using var reader = new StreamReader(stream!);
        return Wire.Decode<ContentBundle>(reader.ReadToEnd()).Items.ToDictionary(q => q.Id, q => q.Version, StringComparer.Ordinal);
    });

    /// <summary>
    /// Requires both that the id is present and that the version matches exactly. A revised item
    /// with a bumped version loses legacy inference and then needs a declared family.
    /// </summary>
    private static bool IsLegacy(Question q) => LegacyVersions.Value.TryGetValue(q.Id, out int version) && version == q.Version;

    /// <summary>
    /// Precedence: declared family first, then format-specific inference, then "foundation" for any
    /// other format. The result never carries the "family." prefix.
    /// </summary>
    public static string Family(Question q, QuestionPart p)
    {
        string? declared = p.IeltsFamily;
        // A declared value always ends the lookup. An unknown declared value becomes
        // "unclassified" and does not fall through to inference.
        if (declared is not null)
        {
            return Families.Any(f => f.Id == declared) ? declared : "unclassified";
        }
        if (q.Format == "reading")
        {
            // Reading items that are not legacy are never inferred from their ids, even when the
            // id matches a table below.
            if (!IsLegacy(q)) return "unclassified";
            // Locates the part by Id rather than by reference. The result is -1 when no part
            // matches, and the bounds checks below then reject it.
            int index = Array.FindIndex(q.Parts, x => x.Id == p.Id);
            // Tried in order: the LegacyReading table, then studio ids (the text after the
            // 15-character "reading.studio." prefix must parse to 1–12), then checkpoint forms.
            // Trace: "reading.studio.7" with the part at index 0 gives
            // "reading-true-false-not-given". A checkpoint item maps every part to true/false/not
            // given, whatever the index.
            return LegacyReading.TryGetValue(q.Id, out string[]? values) && index >= 0 && index < values.Length ? "reading-" + values[index] :
                q.Id.StartsWith("reading.studio.", StringComparison.Ordinal) && int.TryParse(q.Id[15..], out int n) && n is >= 1 and <= 12 && index >= 0 && index < StudioReading.Length ? "reading-" + StudioReading[index] :
                q.Id.StartsWith("checkpoint.form", StringComparison.Ordinal) ? "reading-true-false-not-given" : "unclassified";
        }
        // Task 1 is classified from the item's source data, not its id, and it needs no legacy
        // check.
        if (q.Format == "writing-task1")
        {
            // Null SourceData is parsed as "{}", which then fails on the missing "kind" property.
            // Malformed JSON, a missing property and a non-string kind each throw one of the three
            // caught exception types, so each ends as "unclassified".
            try
            {
                using JsonDocument source = JsonDocument.Parse(q.SourceData ?? "{}");
                // Line, bar and pie charts share one family. Any other kind string, or a null one,
                // falls to "unclassified".
                return source.RootElement.GetProperty("kind").GetString() switch
                {
                    "line" or "bar" or "pie" => "writing-task1-chart", "table" => "writing-task1-table", "map" => "writing-task1-map",
                    "process" => "writing-task1-process", "mixed" => "writing-task1-mixed", _ => "unclassified"
                };
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException) { return "unclassified"; }
        }
        // Legacy items only. For example, "writing.task2.4" at its v1 version gives
        // "writing-task2-problem-solution"; any other id gives "unclassified".
        if (q.Format == "writing-task2")
            return IsLegacy(q) && q.Id.StartsWith("writing.task2.", StringComparison.Ordinal) && TaskTwo.TryGetValue(q.Id["writing.task2.".Length..], out string? legacy) ? "writing-task2-" + legacy : "unclassified";
        // Every remaining format ends here, including "multipart" and any unknown format.
        return "foundation";
    }

    /// <summary>
    /// Stricter than Family: every part must declare its family, because inference is not consulted
    /// at all. Errors are accumulated and returned together, and an empty array means the question
    /// passed.
    /// </summary>
    public static string[] ValidateQuestion(Question q)
    {
        List<string> errors = [];
        foreach (QuestionPart part in q.Parts)
        {
            // "unclassified" is a member of Families, so it has to be excluded by name to force a
            // real classification.
            if (part.IeltsFamily is null || !Families.Any(f => f.Id == part.IeltsFamily) || part.IeltsFamily == "unclassified")
                errors.Add(q.Id + "." + part.Id + ": declare a supported typed question family for every part.");
            // Checks family prefixes against the format. "foundation" has none of these prefixes,
            // so it passes with any format.
            if ((part.IeltsFamily?.StartsWith("reading-", StringComparison.Ordinal) == true && q.Format != "reading") ||
                (part.IeltsFamily?.StartsWith("writing-task1-", StringComparison.Ordinal) == true && q.Format != "writing-task1") ||
                (part.IeltsFamily?.StartsWith("writing-task2-", StringComparison.Ordinal) == true && q.Format != "writing-task2"))
                errors.Add(q.Id + "." + part.Id + ": question family and exercise format disagree.");
        }
        if (!Topics.Contains(q.Topic)) errors.Add(q.Id + ": typed topic must use a controlled context.");
        // The accepted exercise formats. A format missing from this list is reported even if
        // Family would still classify it.
        if (!new[] { "sentence-production", "meaning-transfer", "sentence-combination", "contextual-correction", "contrast-production", "contextual-production", "usage-repair",
            "gap", "meaning-choice", "correction", "combination", "paraphrase", "word-miniquest", "reading", "writing-task1", "writing-task2", "multipart" }.Contains(q.Format))
            errors.Add(q.Id + ": typed exercise format is unsupported.");
        // The accepted facet names for every target on every unit of every part.
        string[] facets = ["application", "meaning", "construction", "appropriateness", "task", "cohesion", "lexis", "grammar", "spelling", "word-form", "collocation", "register"];
        foreach (TargetRef t in q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets))
            if (!facets.Contains(t.Facet)) errors.Add(q.Id + ": typed facet is unsupported: " + t.Facet);
        // Morphology tag errors are appended to the question's other errors.
        errors.AddRange(ValidateEditorialTags(q));
        return errors.ToArray();
    }

    /// <summary>
    /// Only tags beginning with "morph." are checked. Null ContextTags is treated as empty, and
    /// null or other tags are ignored.
    /// </summary>
    public static string[] ValidateEditorialTags(Question q) =>
        (q.ContextTags ?? []).Where(tag => tag != null && tag.StartsWith("morph.", StringComparison.Ordinal) && !IsAffixTerm(tag))
            .Select(tag => q.Id + ": context tag " + tag + " is not a registered morphology term.").ToArray();

    /// <summary>
    /// Checks label uniqueness only among Word, Concept and Technique records, and separately
    /// within each kind.
    /// </summary>
    public static string[] ValidateAliases(IEnumerable<CatalogueRecord> records)
    {
        List<string> errors = [];
        foreach (var group in records.Where(r => r.Kind is RecordKind.Word or RecordKind.Concept or RecordKind.Technique).GroupBy(r => r.Kind))
        {
            // A new map for each kind, so the same label used by a word and by a concept is not a
            // collision.
            Dictionary<string, string> owners = new(StringComparer.Ordinal);
            foreach (CatalogueRecord record in group)
            {
                // The title is checked along with the aliases. A record that repeats its own title
                // as an alias passes, because the owner found is the record itself.
                foreach (string label in new[] { record.Title }.Concat(record.Aliases ?? []))
                {
                    // Blank labels are reported and skipped, so they never claim a key.
                    if (string.IsNullOrWhiteSpace(label)) { errors.Add(record.Id + ": labels and aliases cannot be empty."); continue; }
                    // "Cause-and-effect" and "cause_and  effect" both become "cause and effect",
                    // so the two collide.
                    string key = Normalize(label);
                    // The first record to claim a key keeps it. Each later record with the same
                    // key is reported, naming that first owner.
                    if (!owners.TryAdd(key, record.Id) && owners[key] != record.Id)
                        errors.Add(record.Id + ": label or alias collides with " + owners[key] + " in " + record.Kind + ".");
                }
            }
        }
        return errors.ToArray();
    }

    /// <summary>
    /// Emits terms in a fixed order: families, topics, affix groups, affixes, reserved context,
    /// difficulties, skills, channels, elicitations, facets, formats, records, then word families.
    /// It then maps every item, collecting warnings along the way. Only records drive targets.
    /// </summary>
    public static TaxonomySnapshot Build(ContentBundle bundle)
    {
        List<TaxonomyTerm> terms = [];
        List<string> warnings = [];
        // Null collections become empty arrays, so Validate can iterate the Related and
        // Prerequisites of every term without null checks.
        void Add(string id, string kind, string label, string description, string[]? aliases = null, string[]? related = null, string[]? prerequisites = null, SourceRef[]? sources = null) =>
            terms.Add(new TaxonomyTerm(id, kind, label, description, aliases ?? [], related ?? [], prerequisites ?? [], sources ?? []));

        // Only the two not-given families get aliases, TFNG and YNNG, which search and alias
        // checks can then match.
        foreach (var family in Families)
            Add("family." + family.Id, "question-family", family.Label, family.Description, family.Id == "reading-true-false-not-given" ? ["TFNG"] : family.Id == "reading-yes-no-not-given" ? ["YNNG"] : []);
        foreach (string topic in Topics)
            Add("topic." + topic, "topic", Human(topic), "Editorial context: " + topic + ". Context alone does not assess a concept.");
        foreach ((string id, string label, string description) in AffixGroups)
            Add(id, "affix-group", label, description + " Editorial browsing only; never evidence.");
        // Takes the text after the first space in the label: "Prefix un-" becomes "un-". The
        // related ids are the affix's groups, which are emitted as terms just above.
        foreach ((string id, string label, string[] groups) in Affixes)
            Add(id, "affix", label, "Editorial tag for words built with " + label[label.IndexOf(' ')..].Trim() + ". Browsing only; never evidence.", related: groups);
        Add("topic.checkpoint", "reserved-context", "Reserved checkpoint context", "Historical administrative context on held-out material; this is not a topical curriculum domain.");
        // Only difficulties 1 to 5 exist as terms. An item with any other difficulty gets a
        // "difficulty.N" mapping that Validate reports as an orphan.
        for (int i = 1; i <= 5; i++) Add("difficulty." + i, "difficulty", "Editorial difficulty " + i, "Author judgment of task demands; not calibrated to IELTS bands or CEFR levels.");
        // Ids containing a hyphen become "subskill" terms and the rest become "skill" terms.
        foreach (var skill in new[] { ("reading", "Reading", "Understand written information, claims and text organisation."), ("writing", "Writing", "Communicate meaning in written sentences and connected text."),
            ("language", "Language foundations", "Grammar and lexical foundations supporting reading and writing."), ("reading-detail", "Find and verify details", "Distinguish source evidence from assumptions."),
            ("reading-purpose", "Identify purpose and relationships", "Track main ideas, claims, attribution and sequence."), ("writing-development", "Develop and organise ideas", "State a relevant claim, explain it and support it."),
            ("writing-precision", "Express precise meaning", "Use appropriate language and preserve scope, certainty and reference.") })
            Add("skill." + skill.Item1, skill.Item1.Contains('-') ? "subskill" : "skill", skill.Item2, skill.Item3);
        // One term per EvidenceChannel value. The id is lowercased, while the label keeps the enum
        // name's casing apart from its first character.
        foreach (EvidenceChannel channel in Enum.GetValues<EvidenceChannel>())
            Add("channel." + channel.ToString().ToLowerInvariant(), "evidence-channel", Human(channel.ToString()), "Evidence is restricted to the declared " + channel + " channel; channels are not interchangeable.");
        foreach (string elicitation in new[] { "prompted", "spontaneous" })
            Add("elicitation." + elicitation, "elicitation", Human(elicitation), elicitation == "prompted" ? "The response is requested or the target is cued." : "The learner independently chooses the expression in an appropriate context.");
        // The facets used by the bundle's targets, plus four that are always present, deduplicated
        // and sorted ordinally so the term order is stable across bundles.
        foreach (string facet in bundle.Items.SelectMany(q => q.Parts).SelectMany(p => p.Units).SelectMany(u => u.Targets).Select(t => t.Facet).Concat(["spelling", "word-form", "collocation", "register"]).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            Add("facet." + facet, "facet", Human(facet), "Assess only observable " + facet + " performance for this target and scope.");
        // Only the formats that items actually use get a term, so a bundle never references a
        // format term that is missing.
        foreach (string format in bundle.Items.Select(q => q.Format).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            Add("format." + format, "exercise-format", Human(format), "Response activity: " + Human(format) + ". This is distinct from an IELTS question family.");

        // ToDictionary throws on duplicate record ids before any record term is added.
        Dictionary<string, CatalogueRecord> records = bundle.Records.ToDictionary(r => r.Id, StringComparer.Ordinal);
        List<TaxonomyTarget> targets = [];
        foreach (CatalogueRecord r in bundle.Records)
        {
            // Technique records share the "subskill" kind with the hyphenated skill terms, so
            // their labels must not clash with those in Validate's per-kind check.
            string kind = r.Kind switch { RecordKind.Word => "lexical-sense", RecordKind.Concept => "concept", RecordKind.Rule => "rule", RecordKind.Mistake => "mistake", RecordKind.Technique => "subskill", _ => "guide" };
            // These two ids get a disclaimer prefix on their summary, and only the language skill
            // if they also become targets.
            bool nonAssessable = r.Id is "technique.listening" or "technique.speaking-repair";
            Add(r.Id, kind, r.Title, nonAssessable ? "Reference / future audio work. Audio, pronunciation and speaking assessment are not implemented. " + r.Summary : r.Summary,
                r.Aliases, r.Related, r.Prerequisites, r.Sources);
            // Techniques and other record kinds get a term but no target.
            if (r.Kind is RecordKind.Word or RecordKind.Concept or RecordKind.Rule or RecordKind.Mistake)
            {
                // Applies to rules only: the related ids that resolve to Concept records. For
                // other kinds this is empty.
                string[] conceptRelations = r.Kind == RecordKind.Rule ? r.Related.Where(x => records.TryGetValue(x, out var related) && related.Kind == RecordKind.Concept).ToArray() : [];
                // Declared prerequisites merged with the id-based ones from Prerequisites, then
                // limited to ids that exist as records.
                string[] parents = [.. (r.Prerequisites ?? []).Concat(Prerequisites(r.Id)).Where(records.ContainsKey).Distinct()];
                string[] related = [.. r.Related.Concat(conceptRelations).Where(records.ContainsKey).Distinct()];
                // Collects facets only from targets whose ScopeVersion matches the record's
                // current one. Targets written against an older scope contribute nothing.
                string[] facets = bundle.Items.SelectMany(q => q.Parts).SelectMany(p => p.Units).SelectMany(u => u.Targets).Where(t => t.Id == r.Id && t.ScopeVersion == r.ScopeVersion).Select(t => "facet." + t.Facet).Distinct().ToArray();
                targets.Add(new TaxonomyTarget(r.Id, r.ScopeVersion, kind, conceptRelations, parents, related,
                    nonAssessable ? ["skill.language"] : ["skill.language", "skill.reading", "skill.writing"], facets));
                if (r.Kind == RecordKind.Word && r.Lexical is { } lexical)
                {
                    // "Take part" becomes "entry.take-part". Senses that share a lemma share one
                    // entry.
                    string lemmaId = "entry." + Slug(lexical.Lemma);
                    // The entry is created by the first sense of a lemma and relates only to that
                    // record. Later senses reuse it without being added to it.
                    if (!terms.Any(t => t.Id == lemmaId)) Add(lemmaId, "lexical-entry", lexical.Lemma, "Dictionary entry for retrieval. Sense evidence stays separate.", related: [r.Id]);
                    // A lemma containing a space also gets a phrase term tied to this sense and to
                    // the entry.
                    if (lexical.Lemma.Contains(' ')) Add("phrase." + r.Id, "phrase", lexical.Lemma + " — " + lexical.Sense, "Multiword expression in this sense; not credit for unrelated senses.", related: [r.Id, lemmaId]);
                    // Identical cues are collapsed first. Each id uses the first ten characters of
                    // Wire.Hash of the cue, so it stays the same for the same cue.
                    foreach (string cue in lexical.Collocations.Distinct())
                        Add("collocation." + r.Id + "." + Wire.Hash(cue)[..10], "collocation", lexical.Lemma + ": " + cue, "Authored construction example; no corpus frequency is asserted.", related: [r.Id]);
                }
            }
        }
        // Useful editorial browsing families; they are not direct evidence substitutes.
        foreach (var family in new[] { ("participate", "Participate / participation", new[] { "lex.participate.activity", "lex.participation.sense" }),
            ("consume", "Consume / consumption", new[] { "lex.consumption.sense" }), ("produce", "Produce / productivity", new[] { "lex.productivity.sense" }) })
            if (family.Item3.Any(records.ContainsKey)) Add("word-family." + family.Item1, "word-family", family.Item2, "Editorial derivational relationship for retrieval; members retain independent sense/facet evidence.", related: family.Item3.Where(records.ContainsKey).ToArray());

        // Every item is mapped, whatever its role. Each part is classified with Family.
        TaxonomyQuestion[] questionMap = bundle.Items.Select(q =>
        {
            TaxonomyPart[] parts = q.Parts.Select(p => new TaxonomyPart(p.Id, "family." + Family(q, p))).ToArray();
            // One warning per item, however many of its parts are unclassified.
            if (parts.Any(p => p.FamilyId == "family.unclassified")) warnings.Add(q.Id + ": question-family classification needs author review.");
            // Non-practice items with off-list topics are accepted silently here.
            if (!Topics.Contains(q.Topic) && q.Role == "practice") warnings.Add(q.Id + ": topic is outside the controlled editorial contexts.");
            // Every format that starts with "writing-" counts as writing. Formats that are neither
            // reading nor writing map to the language skill only.
            bool reading = q.Format == "reading", writing = q.Format.StartsWith("writing-", StringComparison.Ordinal);
            // The item-level family list deduplicates the part families, so three true/false/not
            // given parts yield one id.
            return new TaxonomyQuestion(q.Id, q.Version, [.. parts.Select(p => p.FamilyId).Distinct()], "format." + q.Format, "topic." + q.Topic, "difficulty." + q.Difficulty,
                reading ? ["skill.reading", "skill.reading-detail", "skill.reading-purpose"] : writing ? ["skill.writing", "skill.writing-development", "skill.writing-precision"] : ["skill.language"], parts, q.Role);
        }).ToArray();
        // Returns a snapshot holding the version, terms, targets, question mappings and warnings
        // collected above.
        return new TaxonomySnapshot(Version, [.. terms], [.. targets], questionMap, [.. warnings]);
    }

    /// <summary>
    /// Builds a full snapshot on every call, then filters records and practice items. All filters
    /// combine with AND, and a null filter is not applied.
    /// </summary>
    public static TaxonomySearchResult Search(ContentBundle bundle, string? query = null, string? kind = null, string? family = null, string? format = null, string? topic = null, int? difficulty = null, string? tag = null)
    {
        TaxonomySnapshot taxonomy = Build(bundle);
        // A tag is widened with AffixClosure, so a group tag finds items tagged with any of its
        // member affixes.
        HashSet<string>? tags = tag is null ? null : AffixClosure(tag);
        // Splits the query on spaces. Every piece must occur somewhere, case-insensitively. With
        // an empty query there are no pieces, and Match is true for any text.
        string[] needles = (query ?? "").Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        bool Match(string text) => needles.All(n => text.Contains(n, StringComparison.OrdinalIgnoreCase));
        Dictionary<string, TaxonomyTerm> terms = taxonomy.Terms.ToDictionary(t => t.Id, StringComparer.Ordinal);
        // The kind filter compares taxonomy kinds such as "lexical-sense" or "rule", not
        // RecordKind names.
        CatalogueRecord[] records = bundle.Records.Where(r => (kind is null || terms[r.Id].Kind == kind) && Match(r.Id + " " + r.Title + " " + r.Summary + " " + string.Join(' ', r.Aliases ?? []))).ToArray();
        // The ids of the matched records; items are then accepted when they target one of these
        // ids.
        HashSet<string> targetIds = records.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, TaxonomyQuestion> maps = taxonomy.Questions.ToDictionary(q => q.ItemId, StringComparer.Ordinal);
        // Family, format and topic accept either bare values or their prefixed term ids. An item
        // passes the query when its own text matches or when it targets a matched record. When
        // kind is given, it must also target a matched record.
        Question[] items = bundle.Items.Where(q => q.Role == "practice" &&
            (family is null || maps[q.Id].FamilyIds.Contains(family.StartsWith("family.") ? family : "family." + family)) &&
            (format is null || q.Format == format || "format." + q.Format == format) &&
            (topic is null || q.Topic == topic || "topic." + q.Topic == topic) && (difficulty is null || q.Difficulty == difficulty) &&
            (tags is null || (q.ContextTags ?? []).Any(tags.Contains)) &&
            ((needles.Length == 0 || Match(q.Id + " " + q.Title + " " + q.Context)) || q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Any(t => targetIds.Contains(t.Id))) &&
            (kind is null || q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Any(t => targetIds.Contains(t.Id)))).ToArray();
        // Returns the version with the filtered records and practice items.
        return new TaxonomySearchResult(Version, records, items);
    }

    /// <summary>
    /// Checks a snapshot, which may have been stored or edited, against the bundle it claims to
    /// describe. Every error is collected, and an empty array means it is consistent.
    /// </summary>
    public static string[] Validate(TaxonomySnapshot taxonomy, ContentBundle bundle)
    {
        List<string> errors = [];
        if (taxonomy.Version != Version) errors.Add("Unsupported taxonomy version.");
        Dictionary<string, TaxonomyTerm> ids = new(StringComparer.Ordinal);
        foreach (TaxonomyTerm term in taxonomy.Terms)
        {
            // The first term with a given id is kept. Each repeat is reported.
            if (string.IsNullOrWhiteSpace(term.Id) || !ids.TryAdd(term.Id, term)) errors.Add("Duplicate or missing taxonomy identity: " + term.Id);
            if (string.IsNullOrWhiteSpace(term.Label) || string.IsNullOrWhiteSpace(term.Description) || string.IsNullOrWhiteSpace(term.Kind))
                errors.Add(term.Id + ": label, kind and description required.");
        }
        // Label uniqueness applies within each kind only. Keys are normalised, and a term reusing
        // its own label as an alias is allowed.
        foreach (var kind in taxonomy.Terms.GroupBy(t => t.Kind))
        {
            Dictionary<string, string> labels = new(StringComparer.OrdinalIgnoreCase);
            foreach (var term in kind) foreach (string label in new[] { term.Label }.Concat(term.Aliases).Where(label => label is not null))
                if (!labels.TryAdd(Normalize(label), term.Id) && labels[Normalize(label)] != term.Id) errors.Add(term.Id + ": ambiguous label or alias in " + term.Kind + ": " + label);
        }
        // Every related and prerequisite id on a term must itself be a term id.
        foreach (var term in taxonomy.Terms) foreach (string related in term.Related.Concat(term.Prerequisites))
            if (!ids.ContainsKey(related)) errors.Add(term.Id + ": orphan relation " + related);
        Dictionary<string, TaxonomyTarget> targetMap = new(StringComparer.Ordinal);
        foreach (TaxonomyTarget target in taxonomy.Targets)
        {
            if (string.IsNullOrWhiteSpace(target.TargetId) || !targetMap.TryAdd(target.TargetId, target)) errors.Add("Duplicate or missing taxonomy target identity: " + target.TargetId);
            // A target must match a record in both id and scope version, so a record whose scope
            // changed makes old targets unknown.
            if (!bundle.Records.Any(r => r.Id == target.TargetId && r.ScopeVersion == target.ScopeVersion)) errors.Add(target.TargetId + ": unknown target scope.");
            // Every id these target fields list must exist as a term.
            foreach (string id in target.ParentIds.Concat(target.Prerequisites).Concat(target.RelatedIds).Concat(target.SkillIds).Concat(target.FacetIds))
                if (!ids.ContainsKey(id)) errors.Add(target.TargetId + ": orphan target mapping " + id);
        }
        foreach (TaxonomyQuestion q in taxonomy.Questions)
        {
            // Matches both id and version. SingleOrDefault throws if two items share both.
            Question? item = bundle.Items.SingleOrDefault(x => x.Id == q.ItemId && x.Version == q.ItemVersion);
            if (item is null) errors.Add(q.ItemId + ": unknown item revision.");
            else if (q.Parts.Length != item.Parts.Length || q.Parts.Select(p => p.PartId).Distinct().Count() != q.Parts.Length || q.Parts.Any(p => !item.Parts.Any(x => x.Id == p.PartId))) errors.Add(q.ItemId + ": ambiguous part mapping.");
            // For example, an item with difficulty 6 fails here, because Build emits only
            // difficulties 1 to 5.
            foreach (string id in q.FamilyIds.Concat([q.FormatId, q.TopicId, q.DifficultyId]).Concat(q.SkillIds).Concat(q.Parts.Select(p => p.FamilyId)))
                if (!ids.ContainsKey(id)) errors.Add(q.ItemId + ": orphan category " + id);
        }
        // Depth-first cycle search: active holds the ids on the current path, and done holds ids
        // already fully explored.
        HashSet<string> active = [], done = [];
        void Visit(string id)
        {
            if (done.Contains(id)) return;
            // Meeting an id that is still on the path means the walk has looped back to it, which
            // is a cycle.
            if (!active.Add(id)) { errors.Add(id + ": prerequisite cycle."); return; }
            // Ids that are not targets have no prerequisites, so the walk stops at them.
            foreach (string p in targetMap.GetValueOrDefault(id)?.Prerequisites ?? []) Visit(p);
            // Marking an id done after its prerequisites have been explored keeps each target from
            // being walked more than once.
            active.Remove(id); done.Add(id);
        }
        // Each target is used as a starting point. Ones already finished return immediately.
        foreach (TaxonomyTarget target in taxonomy.Targets) Visit(target.TargetId);
        return errors.ToArray();
    }

    /// <summary>
    /// Substring rules: any id containing "relative", "conditionals" or "reported" depends on
    /// clause boundaries. For example, "core.concept.relative-clauses" gets
    /// ["core.concept.clause-boundaries"]. Build drops results that are not records.
    /// </summary>
    private static string[] Prerequisites(string id) => id.Contains("relative", StringComparison.Ordinal) || id.Contains("conditionals", StringComparison.Ordinal) || id.Contains("reported", StringComparison.Ordinal)
            ? ["core.concept.clause-boundaries"] : id == "core.concept.paragraph-development" ? ["core.concept.clause-boundaries", "core.concept.cohesion-logic"] :
            id == "core.concept.word-formation" ? ["core.concept.subject-verb-agreement"] : [];
    /// <summary>
    /// Trims, turns runs of whitespace, underscores or hyphens into one space, then lowercases: "
    /// Word_Form " becomes "word form".
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.Trim(), "[\\s_-]+", " ").ToLowerInvariant();
    /// <summary>
    /// Lowercases and replaces each run of characters other than a–z and 0–9 with one hyphen, then
    /// trims hyphens: "Take part!" becomes "take-part".
    /// </summary>
    private static string Slug(string value) => Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    /// <summary>
    /// Uppercases only the first character and turns hyphens into spaces: "problem-solution"
    /// becomes "Problem solution". An empty string throws.
    /// </summary>
    private static string Human(string value) => char.ToUpperInvariant(value[0]) + value[1..].Replace('-', ' ');
}
