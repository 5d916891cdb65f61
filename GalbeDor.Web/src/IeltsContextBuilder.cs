/*
 * Builds the size-bounded context envelope handed to an AI assistant for an IELTS learner, plus
 * the payloads and prompts derived from it. Build scores catalogue records against the request's
 * words and uses the matching record ids to rank report evidence, target summaries and learning
 * notes. It then shrinks the assembled envelope in a fixed priority order until its UTF-8 encoded
 * size fits under a ceiling. ProviderPayload takes such an envelope back from a request, strips
 * bulky parts and trims again against a tighter budget. StrongMatches is a stricter whole-word
 * matcher that Build uses first for definitions, and Enhancement renders a markdown prompt for
 * content or implementation work.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalbeDor;
using GalbeDor.Persistence;
using MyLLMConnector.Transport;

namespace GalbeDor.Web;

public static class IeltsContextBuilder
{
    /// <summary>
    /// Returns the trimmed envelope; its receipt's EstimatedInputTokens is the UTF-8 byte count of
    /// the final encoded envelope, not a tokenizer count.
    /// </summary>
    public static AiContextEnvelope Build(string role, AssistantRequest request, ProfileSettings settings,
        ReportSnapshot report, ContentBundle content,
        ConversationMessage[] messages, LearningNote[] notes, long revision, int contextWindow = 32_768,
        StoredConversationSummary? priorSummary = null, WeaknessProfileSnapshot? weaknesses = null)
    {
        // Out-of-range windows are pulled into bounds, so 4000 becomes 8192 and 200000 becomes
        // 131072.
        contextWindow = Math.Clamp(contextWindow, 8_192, 131_072);
        var lower = request.Text.ToLowerInvariant();
        var stop = new HashSet<string>("this that what your have does make more about from into some there than their when only will want practice practise learn learning notes saved review question answer english ielts using need please would could should with explain simple examples example help".Split(' '));
        // Splits on anything that is not a letter, digit or hyphen, so "present-perfect" stays one
        // term while "how", "use" and "do" fall to the length filter.
        var terms = Regex.Split(lower, @"[^\p{L}\p{N}-]+").Where(t => t.Length > 3 && !stop.Contains(t)).Distinct().ToArray();
        var scoredRecords = content.Records.Select(record =>
        {
            // A record named by the request's target filter gets 1000, which puts it ahead of any
            // word-scored record.
            if (record.Id == request.Filters?.Target) return (record, Score: 1_000);
            var heading = record.Id + " " + record.Title + " " + string.Join(" ", record.Tags) + " " + string.Join(" ", record.Aliases ?? []);
            var detail = record.Summary + " " + record.Body + " " + string.Join(" ", record.Examples);
            // Each term adds 10 if it appears as a case-insensitive substring of the heading text,
            // otherwise 1 if found in the detail text; one term in a title plus one only in a body
            // gives 11. Records scoring 0 are dropped.
            return (record, Score: terms.Sum(term => heading.Contains(term, StringComparison.OrdinalIgnoreCase) ? 10 : detail.Contains(term, StringComparison.OrdinalIgnoreCase) ? 1 : 0));
        }).Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.record.Id, StringComparer.Ordinal).ToArray();
        var targets = scoredRecords.Select(x => x.record.Id).ToHashSet();
        int EvidenceScore(Evidence e) => !targets.Contains(e.TargetId) ? 0 : 100;
        // Evidence on a matched target gets 100 and evidence with mistakes gets 20 more, so
        // matched evidence with mistakes (120) leads; ties go to the newest, and at most 40 are
        // kept.
        var selected = report.Evidence.OrderByDescending(e => EvidenceScore(e) + (e.Mistakes.Length != 0 ? 20 : 0)).ThenByDescending(e => e.At).Take(40).ToArray();
        // Matched targets come first, then those with more recurring mistakes, then the most
        // recent; at most 30 are kept.
        var summaries = report.Targets.OrderByDescending(t => targets.Contains(t.TargetId)).ThenByDescending(t => t.RecurringMistakes.Length).ThenByDescending(t => t.Latest).Take(30).ToArray();
        // Only notes with status "active" or "hypothesis" qualify; pinned notes lead, then notes
        // on matched targets, then the most recently seen, up to 20.
        var chosenNotes = notes.Where(n => n.Status is "active" or "hypothesis").OrderByDescending(n => n.Pinned).ThenByDescending(n => n.TargetId != null && targets.Contains(n.TargetId)).ThenByDescending(n => n.LastSeenAt).Take(20).ToArray();
        // DistinctBy keeps the first occurrence, so up to three strong matches outrank word-scored
        // records, which outrank records referenced by selected evidence; 15 at most.
        var definitions = StrongMatches(request.Text, content.Records, 3)
            .Concat(scoredRecords.Select(x => x.record))
            .Concat(content.Records.Where(r => selected.Any(e => e.TargetId == r.Id)))
            .DistinctBy(r => r.Id).Take(15).ToArray();
        // Keeps the last 24 messages, i.e. the newest.
        var conversation = messages.TakeLast(24).ToArray();
        var omissions = new List<string>();
        // Omission notes travel in the receipt so the model knows the selection is partial.
        if (report.Evidence.Length > selected.Length) omissions.Add($"Selected {selected.Length} illustrative groups from {report.Evidence.Length}; totals below are unchanged.");
        if (messages.Length > conversation.Length) omissions.Add("Older conversation retrieved selectively; full history remains stored.");

        // Convert persisted summary entries into a compact historical extract.
        var historicalSummary = string.Join(" ",
            chosenNotes.Take(5).Select(n => $"[{n.LastSeenAt:yyyy-MM-dd}; {n.Source}; {n.Status}; {n.Id}] {n.Text}"));
        // The stored summary is capped at 4000 characters and placed before the note extract built
        // from up to five chosen notes.
        if (priorSummary is not null)
            historicalSummary = "Historical conversation extract (source dates apply; current reports override old claims): "
                + priorSummary.Text[..Math.Min(4000, priorSummary.Text.Length)] + "\n" + historicalSummary;

        // Trimming order: conversation, evidence, definitions, notes/history,
        // weakness examples, weaknesses, then target summaries.
        var ceiling = contextWindow - Math.Min(8_192, contextWindow / 3);
        // The ceiling above reserves the smaller of 8192 and a third of the window: 32768 gives
        // 24576, 8192 gives 5462. build reads the current arrays on each call, so reassignments in
        // the loop below change what it encodes; the report copy's exclusion line keeps the
        // untrimmed evidence total.
        AiContextEnvelope build() => new("ielts.context.v2", role, report.At, IeltsRulebook.For(role), settings, conversation, chosenNotes, definitions,
            report with
            {
                Evidence = selected,
                Targets = summaries,
                Exclusions = [.. report.Exclusions, $"Authoritative total eligible groups={report.Evidence.Length}; pending={report.Pending}; profileRevision={revision}."]
            },
            new("ielts.context.v2", report.At, selected.Select(e => e.Id).ToArray(), chosenNotes.Select(n => n.Id).ToArray(), omissions.ToArray(), 0, contextWindow, priorSummary?.SourceIds),
            historicalSummary, ["Answer from authorized profile data", "Suggest editable notes", "Preview supported changes; explicit user apply required", "Prepare content/architecture enhancement prompts"], weaknesses);
        // Each pass removes one item from the first non-empty category and re-encodes the whole
        // envelope to measure it again.
        while (Encoding.UTF8.GetByteCount(Wire.Encode(build())) > ceiling)
        {
            // Conversation loses its oldest message; the other lists lose their last,
            // lowest-ranked entry. The first note removal also clears the whole historical
            // extract.
            if (conversation.Length != 0) conversation = conversation.Skip(1).ToArray();
            else if (selected.Length != 0) selected = selected.Take(selected.Length - 1).ToArray();
            else if (definitions.Length != 0) definitions = definitions.Take(definitions.Length - 1).ToArray();
            else if (chosenNotes.Length != 0) { chosenNotes = chosenNotes.Take(chosenNotes.Length - 1).ToArray(); historicalSummary = ""; }
            else if (weaknesses?.Weaknesses.Any(w => w.Examples.Length > 0) == true)
                weaknesses = weaknesses with { Weaknesses = weaknesses.Weaknesses.Select(w => w with { Examples = [] }).ToArray() };
            else if (weaknesses is not null && weaknesses.Weaknesses.Length > 3)
                weaknesses = weaknesses with { Weaknesses = weaknesses.Weaknesses.Take(weaknesses.Weaknesses.Length - 1).ToArray() };
            else if (summaries.Length != 0) summaries = summaries.Take(summaries.Length - 1).ToArray();
            else break;
            // The trim notice is added at most once, however many passes run.
            if (!omissions.Contains("Context budget trimmed lower-priority history/examples.")) omissions.Add("Context budget trimmed lower-priority history/examples.");
        }
        // Encodes once more to fill in the estimate from the final trimmed content.
        var context = build();
        // Conservative estimate of the complete envelope to be serialized for the
        // provider. Use a byte-equivalent margin for non-Latin characters without
        // paying for tokenizer support here.
        return context with { Receipt = context.Receipt with { EstimatedInputTokens = Encoding.UTF8.GetByteCount(Wire.Encode(context)) } };
    }

    /// <summary>
    /// Unlike the split in Build, hyphens also separate tokens here, so "present-perfect" yields
    /// "present" and "perfect".
    /// </summary>
    static string[] MatchTokens(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(t => t.Length > 0).ToArray();
    /// <summary>
    /// Drops one trailing "s" only from tokens longer than four characters: "rules" becomes "rule",
    /// while "news" stays.
    /// </summary>
    static string Stem(string token) => token.Length > 4 && token.EndsWith('s') ? token[..^1] : token;
    static readonly HashSet<string> MatchStop = new(("this that what your have does make more about from into some there than their when only will want " +
        "practice practise learn learning notes saved review question answer english ielts using need please would could should with explain simple examples example " +
        "help how why which where tell show give mean means meaning word words grammar difference between use used core concept concepts rule rules technique techniques guide lex").Split(' '));

    /// <summary>A paraphrase matches only on exact word boundaries, exact multi-word alias
    /// phrase, exact title or exact topic-id tokens — never on substrings.</summary>
    public static CatalogueRecord[] StrongMatches(string question, IEnumerable<CatalogueRecord> records, int take = 2)
    {
        // Spaces pad both ends so the phrase check below only matches whole token sequences, never
        // part of a word.
        var questionString = " " + string.Join(' ', MatchTokens(question)) + " ";
        // Topical tokens must be longer than three characters, outside MatchStop, and are stemmed.
        var topical = MatchTokens(question).Where(t => t.Length > 3 && !MatchStop.Contains(t)).Select(Stem).ToHashSet();
        // A question made only of short or stop words matches nothing.
        if (topical.Count == 0) return [];
        var hits = new List<(CatalogueRecord Record, int Score)>();
        // Only concept, technique, guide and rule records compete, and a repeated id is scored
        // once.
        foreach (var record in records.Where(r => r.Kind is RecordKind.Concept or RecordKind.Technique or RecordKind.Guide or RecordKind.Rule).DistinctBy(r => r.Id))
        {
            var score = 0;
            // Exact id-leaf match (e.g. "deductive-reading" == "Deductive reading").
            if (record.Kind != RecordKind.Guide)
            {
                // Takes the id after its last dot, split on hyphens and stemmed; if every part is
                // topical, each adds 10, so "x.deductive-reading" scores 20 for a question
                // containing both words.
                var idTerms = record.Id[(record.Id.LastIndexOf('.') + 1)..].Split('-', StringSplitOptions.RemoveEmptyEntries).Select(Stem).ToArray();
                if (idTerms.Length > 0 && idTerms.All(topical.Contains)) score += 10 * idTerms.Length;
            }
            foreach (var phrase in (record.Aliases ?? []).Append(record.Title))
            {
                var tokens = MatchTokens(phrase);
                // Single-token phrases that are short or stop words are skipped so common words
                // cannot trigger a match.
                if (tokens.Length == 0 || (tokens.Length == 1 && (tokens[0].Length <= 3 || MatchStop.Contains(tokens[0])))) continue;
                // Each alias or the title found contiguously in the question adds 20; phrase
                // tokens are not stemmed here, so plural forms must agree.
                if (questionString.Contains(" " + string.Join(' ', tokens) + " ", StringComparison.Ordinal)) score += 20;
            }
            var recordTokens = MatchTokens(record.Id.Replace('.', ' ') + " " + record.Title + " " + string.Join(" ", record.Aliases ?? [])).Select(Stem).ToHashSet();
            var overlap = topical.Count(recordTokens.Contains);
            // Shared stems between the question and the record's id, title and aliases count only
            // when at least two overlap, at 5 each.
            if (overlap >= 2) score += 5 * overlap;
            if (score > 0) hits.Add((record, score));
        }
        // Highest scores first, ties broken by ordinal id, then at most take records.
        return hits.OrderByDescending(x => x.Score).ThenBy(x => x.Record.Id, StringComparer.Ordinal).Take(take).Select(x => x.Record).ToArray();
    }

    /// <summary>
    /// Same payload, with the receipt discarded.
    /// </summary>
    public static string ProviderPayload(AssistantRequest request, Question? question, ReportSnapshot fallback)
        => ProviderPayload(request, question, fallback, out _);

    public static string ProviderPayload(AssistantRequest request, Question? question, ReportSnapshot fallback, out ContextReceipt? receipt)
    {
        // Clears the rulebook and each question part's help text before any size check.
        var context = request.Context is null ? null : request.Context with { Rulebook = "" };
        var compact = question is null ? null : question with { Parts = question.Parts.Select(p => p with { Help = [] }).ToArray() };
        // Without a context the fallback report goes out untrimmed and no receipt is produced.
        if (context is null) { receipt = null; return Wire.Encode(new { request.Purpose, request.Mode, question = compact, answers = request.Answers, context, report = fallback, text = request.Text }); }
        // Provider input must also fit beside the configured system prompt and output.
        var budget = context.Receipt.ContextWindowTokens - 4_096
            - Encoding.UTF8.GetByteCount(IeltsRulebook.ConversationInstructions(request)) - 1_024;
        // The budget subtracts 4096 and the instructions' byte count plus 1024 from the window; a
        // 32768 window with 3000 bytes of instructions leaves 24648.
        while (Encoding.UTF8.GetByteCount(Currently()) > budget)
        {
            // Follows Build's order but without the step that strips weakness examples; when
            // nothing removable remains it throws with a message meant for the user.
            if (context.Conversation.Length != 0) context = context with { Conversation = context.Conversation.Skip(1).ToArray() };
            else if (context.Report.Evidence.Length != 0) context = context with { Report = context.Report with { Evidence = context.Report.Evidence.Take(context.Report.Evidence.Length - 1).ToArray() } };
            else if (context.Definitions.Length != 0) context = context with { Definitions = context.Definitions.Take(context.Definitions.Length - 1).ToArray() };
            else if (context.Notes.Length != 0) context = context with { Notes = context.Notes.Take(context.Notes.Length - 1).ToArray(), Summary = "" };
            else if (context.Weaknesses is not null && context.Weaknesses.Weaknesses.Length > 3) context = context with { Weaknesses = context.Weaknesses with { Weaknesses = context.Weaknesses.Weaknesses.Take(context.Weaknesses.Weaknesses.Length - 1).ToArray() } };
            else if (context.Report.Targets.Length != 0) context = context with { Report = context.Report with { Targets = context.Report.Targets.Take(context.Report.Targets.Length - 1).ToArray() } };
            else throw new InvalidDataException("This task and question exceed the admitted context. Ask about a smaller part; full work remains saved.");
            // Filtering before appending keeps a single copy of the trim notice, placed last.
            context = context with { Receipt = context.Receipt with { Omissions = [.. context.Receipt.Omissions.Where(x => x != "Provider envelope trimmed to its configured budget."), "Provider envelope trimmed to its configured budget."] } };
        }
        // The receipt's evidence and note ids are rewritten to match what survived trimming.
        context = context with { Receipt = context.Receipt with { EvidenceIds = context.Report.Evidence.Select(e => e.Id).ToArray(), NoteIds = context.Notes.Select(n => n.Id).ToArray() } };
        // The estimate is the payload size measured before the estimate is written, plus 512
        // bytes.
        context = context with { Receipt = context.Receipt with { EstimatedInputTokens = Encoding.UTF8.GetByteCount(Currently()) + 512 } };
        receipt = context.Receipt;
        return Currently();
        // A local function capturing the current context; past the early return, context is
        // non-null, so the separate report field is null and the report travels inside context.
        string Currently() => Wire.Encode(new { request.Purpose, request.Mode, question = compact, answers = request.Answers, context, report = context is null ? fallback : null, text = request.Text });
    }

    public static EnhancementPrompt Enhancement(EnhancementRequest request, ContentBundle content, ReportSnapshot report, bool canAuthor, bool canCorrect)
    {
        // Null or empty target ids mean every record and every target summary are in scope.
        var targets = request.TargetIds ?? [];
        // Only the kind "content" gets the curriculum brief; any other kind gets the
        // implementation brief.
        var requirements = request.Kind == "content"
            ? "Draft original diverse exercises with observable rubric units and valid alternatives. Include direct/contextual opportunities across three topics; preserve scopes and assistance rules. Return unpublished versioned curriculum through ledger-patch/import gates. Include item-specific review findings and no fabricated sources or human-review claims."
            : "Prepare an implementation brief for the existing .NET10/Razor/EF SQLite+SQLServer modules. State concrete behavior, contract/migration compatibility, failure handling and meaningful offline/database/browser/package acceptance. Preserve pinned tasks, corrections, privacy and recovery. No deployment or credential changes are authorized by this prompt.";
        // Scope is capped at 120 records and the learner profile at 80 targets; canPublish is
        // always false whatever permissions are passed.
        var context = new
        {
            schema = "ielts.enhancement.v1",
            request.Kind,
            request.Goal,
            report.At,
            contentId = content.Id,
            contentHash = content.BaseHash,
            rulebook = IeltsRulebook.Version,
            scope = content.Records
                .Where(r => targets.Length == 0 || targets.Contains(r.Id))
                .Select(r => new { r.Id, r.Version, r.ScopeVersion, r.Kind, r.Title })
                .Take(120).ToArray(),
            learnerProfile = report.Targets
                .Where(t => targets.Length == 0 || targets.Contains(t.TargetId))
                .Select(t => new { t.TargetId, t.ScopeVersion, t.Opportunities, t.Errors, t.Contexts, t.Days, mistakes = t.RecurringMistakes })
                .Take(80).ToArray(),
            canAuthor,
            canCorrect,
            canPublish = false,
            requirements
        };
        // The JSON block reuses the Wire.Json serializer options with indentation turned on.
        var full = $"""
        # IELTS {request.Kind} enhancement

        ## Requested outcome
        {request.Goal}

        ## Requirements
        {requirements}

        ## Current app rules
        {IeltsRulebook.For("Helper")}

        ## Versioned context (no private answers or notebook text)
        ```json
        {JsonSerializer.Serialize(context, new JsonSerializerOptions(Wire.Json) { WriteIndented = true })}
        ```

        ## Acceptance
        Validate exact scoring/attribution, idempotency, permissions, old-profile compatibility and recoverable saves. Report drafted, tested and reviewed status separately.

        """;
        // The prompt id is a new GUID written as 32 hex digits without hyphens.
        return new(Guid.NewGuid().ToString("N"), request.Kind, full, context);
    }

}
