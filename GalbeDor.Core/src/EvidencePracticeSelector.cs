/*
 * Chooses one practice question from a question bank by scoring each learning target against the
 * learner's evidence and then making a chain of weighted random draws. Select narrows published
 * practice items, relaxing filters in a fixed order if needed. It builds a Candidate per target id
 * and scope, holding one Need per facet, channel, elicitation and pool. It then either takes the
 * oldest item overdue by a full interval or samples a category and then a target. The local Finish
 * draws facet, family and variant, multiplies the stage probabilities into a trace, and builds a
 * review record when a request context is given. Every draw goes through Pick and Normalise with
 * the Random passed in.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GalbeDor;

public static class EvidencePracticeSelector
{
    /// <summary>
    /// Written into every SelectionTrace and Selection as the policy name.
    /// </summary>
    public const string Policy = "ielts.selection.v3";
    /// <summary>
    /// Version tag written into the SelectionReview record built in Finish.
    /// </summary>
    public const string ReviewVersion = "ielts.selection-review.v1";
    /// <summary>
    /// Caps how many ranked candidates the review record lists, ordered by utility.
    /// </summary>
    private const int TopCandidateLimit = 25;
    /// <summary>
    /// Only these labels count toward the recent-category window; other strings in recentCategories
    /// are ignored.
    /// </summary>
    private static readonly string[] AdaptiveCategories = ["oldest-overdue", "review", "weakness", "new-transfer"];

    /// <summary>
    /// Returns null when no offered item carries the focus target, or when the offered items carry
    /// no targets at all.
    /// </summary>
    public static Selection? Select(
        Question[] items,
        IEnumerable<Evidence> source,
        DateTimeOffset now,
        Random random,
        string? focus = null,
        string[]? recentItems = null,
        string[]? recentTargets = null,
        string[]? recentCategories = null,
        SelectionRequestContext? context = null,
        SelectionOptions? options = null)
    {
        // Without options: no cooling items, no recent picks and the balanced length setting.
        options ??= new SelectionOptions(null, null, "balanced");
        // Materialised once because the history is scanned several times below.
        var history = source as Evidence[] ?? source.ToArray();
        // Only independent Daily and Focused evidence feeds schedules and needs. The full history
        // still feeds seen counts and wrong-answer waits.
        var evidence = AssessmentEngine.Eligible(history)
            .Where(e => e.Independent && e.Mode is LearningMode.Daily or LearningMode.Focused)
            .ToArray();
        // Only published items with the practice role can be offered.
        var practice = items.Where(q => q.Status == ReviewStatus.Published && q.Role == "practice").ToArray();
        // States are keyed as "id@scope", the same form built for the lookup in the candidate
        // loop.
        var states = ReviewScheduler.Replay(evidence);
        var recentSet = recentItems ?? [];
        var cooling = options.CoolingItems ?? [];
        // Only the last TargetShareWindow picks count toward the per-target share cap.
        var picks = (options.RecentPicks ?? []).TakeLast(IeltsLearningPolicy.TargetShareWindow).ToArray();
        var longWeight = QuestionLength.LongWeight(options.LongQuestions);
        // Counts distinct tasks per item, not raw answers: answers in tasks A, A and B give 2.
        // Comfort-mode evidence and empty item ids are left out.
        var seen = history.Where(e => e.Mode != LearningMode.Comfort && e.ItemId.Length > 0)
            .GroupBy(e => e.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(e => e.TaskId).Distinct(StringComparer.Ordinal).Count(), StringComparer.Ordinal);
        // Keys (item, target, scope) whose most recent attempt failed. Repair answers are left
        // out. When several answers share the latest timestamp, they are judged together.
        var lastWrong = history.Where(e => e.Mode != LearningMode.Comfort && !e.IsRepair && e.ItemId.Length > 0)
            .GroupBy(e => (e.ItemId, e.TargetId, e.ScopeVersion))
            .Where(g =>
            {
                var latest = g.Max(e => e.At);
                return !ReviewScheduler.Succeeded(g.Where(e => e.At == latest));
            })
            .Select(g => g.Key)
            .ToHashSet();

        // Fall back descending rather than choosing to under-offer: what you
        // just answered first, then wrong-answer waits, then the length
        // preference.
        (Question[] Pool, int Recent, bool CoolingRelaxed, bool LengthRelaxed)? eligible = null;
        // Passes run strictest first: all filters, then without cooling, then without cooling and
        // length.
        foreach (var (useCooling, useLength) in new[] { (true, true), (false, true), (false, false) })
        {
            // With nothing cooling, the second pass would match the first, so it is skipped.
            if (!useCooling && useLength && cooling.Length == 0) continue;
            // Dropping the length filter only matters when long items are really excluded (long
            // weight 0), and only a focus can justify it.
            if (!useLength && (focus is null || longWeight > 0)) continue;
            // Each step lets back one more of the earliest recent entries. With recent [a, b, c],
            // skip 1 excludes only b and c. At skip equal to the length, nothing recent is
            // excluded.
            for (int skip = 0; skip <= recentSet.Length; skip++)
            {
                var recent = recentSet[skip..];
                Question[] open = practice.Where(q => !recent.Contains(q.Id)
                    && (!useCooling || !cooling.Contains(q.Id))
                    && (!useLength || longWeight > 0 || !QuestionLength.IsLong(q))
                ).ToArray();
                // A pass succeeds when some open item exists (no focus), or when some open item
                // carries the focus target.
                if (open.Any(q => focus is null || q.Parts.Any(p => p.Units.Any(u => u.Targets.Any(t => t.Id == focus)))))
                {
                    eligible = (open, skip, !useCooling, !useLength);
                    break;
                }
            }
            if (eligible is not null) break;
        }
        // Even the loosest pass found nothing to offer.
        if (eligible is null) return null;
        var (offered, skipped, coolingWasRelaxed, longWasRelaxed) = eligible.Value;
        var stillRecent = recentSet[skipped..];
        // After the length filter is dropped, weights use the balanced setting so the long items
        // that remain are not penalised again.
        var lengthSetting = longWasRelaxed ? "balanced" : options.LongQuestions;
        var relaxed = new List<SelectionExclusion>();
        // Each relaxation is recorded with a count, and later appended to the review's exclusions.
        if (skipped > 0) relaxed.Add(new("recent-relaxed", skipped, "Nothing else was eligible, so the oldest of the recent items were allowed back."));
        if (coolingWasRelaxed) relaxed.Add(new("cooling-relaxed", offered.Count(q => cooling.Contains(q.Id)), "Nothing else was eligible, so items still waiting after a wrong answer were allowed back."));
        if (longWasRelaxed) relaxed.Add(new("long-relaxed", offered.Count(QuestionLength.IsLong), "Only long items assess this focus, so they were offered despite the long-question setting."));

        var allTargets = AllTargets(offered);
        // Groups by target id and scope version in a fixed order, so a given random sequence
        // always lines up with the same candidate order.
        var targets = allTargets.Where(x => focus is null || x.T.Id == focus).GroupBy(x => (x.T.Id, x.T.ScopeVersion)).OrderBy(g => g.Key.Id, StringComparer.Ordinal).ThenBy(g => g.Key.ScopeVersion).ToArray();
        if (targets.Length == 0) return null;

        var candidates = targets.Select(group =>
        {
            var key = $"{group.Key.Id}@{group.Key.ScopeVersion}";
            // review stays null for a target that has no schedule state yet.
            states.TryGetValue(key, out var review);
            // One Need per facet, channel, elicitation and pool, in fixed order, so facet draws
            // are repeatable.
            var needs = group.GroupBy(x => (x.T.Facet, x.T.Channel, x.T.Elicitation, x.T.Pool))
                .OrderBy(g => g.Key.Facet, StringComparer.Ordinal).ThenBy(g => g.Key.Channel).ThenBy(g => g.Key.Elicitation, StringComparer.Ordinal).ThenBy(g => g.Key.Pool, StringComparer.Ordinal)
                .Select(facet =>
                {
                    // All entries in this group share id, scope and the four grouping fields, so
                    // the first one stands for the group.
                    var target = facet.First().T;
                    // Prior evidence must match every field, pool included.
                    var prior = evidence.Where(e => Matches(e, target)).ToArray();
                    var index = Statistics.Index(prior, now);
                    bool misusedInContext = false;
                    var misses = prior.Count(e => e.Mistakes.Length > 0);
                    string reason = prior.Length > 0
                        ? misses > 0
                            ? $"You made a mistake on this point {misses} {(misses == 1 ? "time" : "times")} in {prior.Length} {(prior.Length == 1 ? "try" : "tries")}."
                            : $"A check on a point you have answered {prior.Length} {(prior.Length == 1 ? "time" : "times")} without a mistake."
                        : "You have not practised this point in this way yet.";
                    // For a lexical target in the direct pool: if the newest same-sense answer in
                    // the contextual pool had mistakes and is newer than any direct answer, the
                    // need is flagged. Same sense means id, scope and facet, ignoring channel and
                    // elicitation.
                    if (target.Id.StartsWith("lex.", StringComparison.Ordinal) && target.Pool == "direct")
                    {
                        var contextLatest = evidence.Where(e => SameSenseFacet(e, target) && e.Pool == "contextual")
                            .OrderByDescending(e => e.At).FirstOrDefault();
                        var directLatest = evidence.Where(e => SameSenseFacet(e, target) && e.Pool == "direct")
                            .OrderByDescending(e => e.At).FirstOrDefault();
                        if (contextLatest is not null && contextLatest.Mistakes.Length > 0
                            && (directLatest is null || contextLatest.At > directLatest.At))
                        {
                            misusedInContext = true;
                            reason = "You recently misused this word in a sentence, so this checks the word on its own.";
                        }
                    }
                    // Need is the distance from a full index, so an index of 70 gives 0.3. With no
                    // index, the need is 0.
                    double debt = index is null ? 0 : 1 - index.Value / 100;
                    // Gap is 1 until the prior evidence counts as broad.
                    int gap = Statistics.Broad(prior) ? 0 : 1;
                    // For a contextual lexical target whose direct evidence is broad and strong,
                    // while the contextual evidence is not yet broad, the reason points to the
                    // in-sentence check.
                    if (target.Id.StartsWith("lex.", StringComparison.Ordinal) && target.Pool == "contextual")
                    {
                        var direct = evidence.Where(e => MatchesExceptPool(e, target) && e.Pool == "direct").ToArray();
                        if (Statistics.Broad(direct))
                        {
                            var directIndex = Statistics.Index(direct, now);
                            if (directIndex >= IeltsLearningPolicy.LexicalDirectBroadIndex && !Statistics.Broad(prior))
                            {
                                gap = 1;
                                reason = "You know this word on its own; this checks it inside a sentence.";
                            }
                        }
                    }
                    // Items are deduplicated by id and sorted, so later draws see a stable order.
                    return new Need(target, facet.DistinctBy(x => x.Q.Id).Select(x => x.Q).OrderBy(q => q.Id, StringComparer.Ordinal).ToArray(), prior, debt, gap, reason, misusedInContext);
                }).ToArray();
            var itemIds = needs.SelectMany(n => n.Items).DistinctBy(q => q.Id).ToArray();
            // The target is damped when every item that assesses it has been seen at least once.
            double familyFactor = itemIds.All(q => seen.ContainsKey(q.Id)) ? IeltsLearningPolicy.ExhaustedTargetDamping : 1;
            // Due pressure is the time since the anchor divided by the interval for the current
            // stage, clamped to 0–1: 3 days into a 6-day stage gives 0.5. Need and gap take the
            // highest value over the target's facets.
            var components = new SelectionComponents(
                review is null ? 0 : Math.Clamp((now - review.Anchor).TotalDays / IeltsLearningPolicy.ReviewIntervalsDays[review.Stage], 0, 1),
                needs.Max(n => n.NeedValue),
                focus is null ? IeltsLearningPolicy.GoalRelevanceDefault : IeltsLearningPolicy.GoalRelevanceFocused,
                needs.Max(n => n.Gap),
                familyFactor);
            // The family damping scales only the due and need terms, not the goal and gap terms.
            double u = IeltsLearningPolicy.UtilityDueWeight * familyFactor * components.DuePressure + IeltsLearningPolicy.UtilityNeedWeight * familyFactor * components.RelevantNeed + IeltsLearningPolicy.UtilityGoalWeight * components.GoalRelevance + IeltsLearningPolicy.UtilityGapWeight * components.EvidenceGap;
            // A due review takes precedence. Otherwise a need above the threshold means weakness,
            // and anything else is new-transfer.
            string category = review is not null && review.Due <= now
                ? "review"
                : components.RelevantNeed > IeltsLearningPolicy.WeaknessNeedThreshold ? "weakness" : "new-transfer";
            return new Candidate(group.Key.Id, group.Key.ScopeVersion, review, needs, u, category, components, QuestionLength.GroupWeight(itemIds, lengthSetting));
        }).ToArray();

        // Targets that already took at least TargetShareCap of the recent picks.
        var capped = picks
            .GroupBy(id => id, StringComparer.Ordinal)
            .Where(g => g.Count() >= IeltsLearningPolicy.TargetShareCap)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Cap exhaustion is a per-pick soft constraint: with few distinct
        // eligible targets everything hits the cap and abstaining here has
        // always killed practice, replay and training in one step.
        var selectable = candidates.Any(c => !capped.Contains(c.Id))
            ? candidates.Where(c => !capped.Contains(c.Id)).ToArray()
            : candidates;
        // Ids removed by the share cap, reported in the category step and the exclusions.
        var shareCapped = candidates.Except(selectable).Select(c => c.Id).Distinct(StringComparer.Ordinal).ToArray();

        var window = (recentCategories ?? []).Where(c => AdaptiveCategories.Contains(c)).TakeLast(IeltsLearningPolicy.OverdueWindow).ToArray();
        // The budget counts this pick too. With 9 categories in the window and a share of 0.3,
        // floor(10 × 0.3) gives 3.
        int reviewBudget = (int)Math.Floor((window.Length + 1) * IeltsLearningPolicy.ReviewSelectionShare);
        // Only applies once there is enough history, and only when this pick as a review would
        // exceed the budget.
        bool reviewCapped = window.Length >= IeltsLearningPolicy.OverdueMinimumHistory && window.Count(c => c is "oldest-overdue" or "review") + 1 > reviewBudget;
        // Overdue means past due by at least one full interval of its stage. The earliest due date
        // wins, with ties broken by id and then scope.
        var oldest = reviewCapped ? null : selectable
            .Where(c => c.Review is not null && now - c.Review.Due >= TimeSpan.FromDays(IeltsLearningPolicy.ReviewIntervalsDays[c.Review.Stage]))
            .OrderBy(c => c.Review!.Due).ThenBy(c => c.Id, StringComparer.Ordinal).ThenBy(c => c.Scope)
            .FirstOrDefault();
        // The oldest overdue review pre-empts sampling: category and target probabilities are both
        // 1.
        if (oldest is not null) return Finish(oldest, 1, 1, "oldest-overdue", selectable.Length, candidates, null, true, null);

        // Empty awarded mass is reallocated proportionally; an applied cap is
        // never reversed.
        var weights = new Dictionary<string, double> { ["review"] = IeltsLearningPolicy.ReviewSelectionShare, ["weakness"] = IeltsLearningPolicy.WeaknessSelectionShare, ["new-transfer"] = IeltsLearningPolicy.NewTransferSelectionShare };
        // When reviews are capped, reviews with a need above the weakness threshold move to
        // weakness, so they can still be picked.
        var relabelled = new List<string>();
        if (reviewCapped)
        {
            selectable = selectable.Select(c =>
            {
                if (c.Category != "review" || c.Components.RelevantNeed <= IeltsLearningPolicy.WeaknessNeedThreshold) return c;
                relabelled.Add(c.Id);
                return c with { Category = "weakness" };
            }).ToArray();
        }
        // spendable keeps the list from before the review category is dropped; the difference is
        // reported as dropped.
        var eligibleCategories = selectable.Select(c => c.Category).Distinct().Order(StringComparer.Ordinal).ToArray();
        var spendable = eligibleCategories;
        // Reviews are dropped only if some other category remains, so a pool with nothing but
        // reviews still yields a pick.
        if (reviewCapped && eligibleCategories.Any(c => c != "review"))
            eligibleCategories = eligibleCategories.Where(c => c != "review").ToArray();
        double totalWeight = eligibleCategories.Sum(c => weights[c]);
        // Shares are renormalised over the categories that are present. With review dropped and
        // weights 0.4 and 0.3, the draw is 4/7 and 3/7.
        string category = Pick(eligibleCategories, eligibleCategories.Select(c => weights[c] / totalWeight).ToArray(), random);
        var pool = selectable.Where(c => c.Category == category).ToArray();

        // Recently chosen targets are avoided only if at least one other target stays in the pool.
        var avoided = pool.Where(c => !(recentTargets ?? []).TakeLast(IeltsLearningPolicy.RecentTargetsWindow).Contains(c.Id)).ToArray();
        bool avoidApplied = avoided.Length > 0 && avoided.Length != pool.Length;
        if (avoided.Length > 0) pool = avoided;
        // Tempered softmax over utility, mixed with a uniform floor: p = SoftmaxShare·e^(u/T)/Σ +
        // SoftmaxUniformShare/n.
        var rawWeights = pool.Select(c => Math.Exp(c.Utility / IeltsLearningPolicy.SoftmaxTemperature)).ToArray();
        double total = rawWeights.Sum();
        var probabilities = rawWeights.Select(x => IeltsLearningPolicy.SoftmaxShare * x / total + IeltsLearningPolicy.SoftmaxUniformShare / pool.Length).ToArray();
        // The length weights reshape the probabilities. If the weighted sum is not positive and
        // finite, the unweighted probabilities are kept.
        if (pool.Any(c => c.LengthWeight != 1)) probabilities = Normalise([.. probabilities.Select((p, i) => p * pool[i].LengthWeight)], probabilities);
        int index = Pick([.. Enumerable.Range(0, pool.Length)], probabilities, random);
        var categoryStep = new SelectionCategoryStep(
            window, reviewBudget, reviewCapped, false, null, eligibleCategories,
            spendable.Except(eligibleCategories).ToArray(),
            eligibleCategories.ToDictionary(c => c, c => weights[c]),
            eligibleCategories.ToDictionary(c => c, c => weights[c] / totalWeight),
            relabelled.ToArray(), avoidApplied, pool.Length, shareCapped);
        // Probabilities by (id, scope), used to report each ranked candidate's chance.
        var poolProbs = new Dictionary<(string, int), double>();
        for (int i = 0; i < pool.Length; i++)
            poolProbs[(pool[i].Id, pool[i].Scope)] = probabilities[i];
        return Finish(pool[index], weights[category] / totalWeight, probabilities[index], category, pool.Length, candidates, categoryStep, false, poolProbs);

        // Finish takes a chosen candidate through facet, family and variant draws. It uses
        // lastWrong, seen, lengthSetting and the rest of Select's state.
        Selection Finish(Candidate candidate, double categoryProbability, double targetProbability,
            string categoryName, int eligibleTargets, Candidate[] all, SelectionCategoryStep? categoryStep, bool preempted,
            Dictionary<(string, int), double>? poolProbs)
        {
            // Flagged needs come first, then a higher need-plus-gap score, fewer prior answers,
            // and finally facet, channel and pool as tie-breakers.
            var needs = candidate.Needs.OrderByDescending(n => n.Diagnostic).ThenByDescending(n => IeltsLearningPolicy.FacetNeedWeight * n.NeedValue + IeltsLearningPolicy.FacetGapWeight * n.Gap)
                .ThenBy(n => n.Prior.Length).ThenBy(n => n.Target.Facet, StringComparer.Ordinal).ThenBy(n => n.Target.Channel)
                .ThenBy(n => n.Target.Pool, StringComparer.Ordinal).ToArray();
            // A flagged need at the front is taken with probability 1, and every other facet gets
            // 0.
            double[] facetProbabilities = needs[0].Diagnostic
                ? needs.Select((_, i) => i == 0 ? 1d : 0).ToArray()
                : Normalise([.. needs.Select(n => (IeltsLearningPolicy.FacetBaseWeight + IeltsLearningPolicy.FacetNeedWeight * n.NeedValue + IeltsLearningPolicy.FacetGapWeight * n.Gap) * QuestionLength.GroupWeight(n.Items, lengthSetting))]);
            int facetIndex = needs.Length == 1 || needs[0].Diagnostic ? 0 : Pick([.. Enumerable.Range(0, needs.Length)], facetProbabilities, random);
            var need = needs[facetIndex];
            // Items last answered wrongly for this exact target are set aside, unless that would
            // leave none.
            var fresh = need.Items.Where(q => !lastWrong.Contains((q.Id, need.Target.Id, need.Target.ScopeVersion))).ToArray();
            bool lastWrongAvoided = fresh.Length > 0 && fresh.Length != need.Items.Length;
            if (fresh.Length > 0) need = need with { Items = fresh };
            // Only the least-seen items go on: if counts are 0, 1 and 1, only the item with 0
            // remains.
            int fewest = need.Items.Min(q => seen.GetValueOrDefault(q.Id));
            var least = need.Items.Where(q => seen.GetValueOrDefault(q.Id) == fewest).ToArray();
            var groups = least.GroupBy(q => q.Family).OrderBy(g => g.Key, StringComparer.Ordinal).ToArray();
            // Families with at least one item whose topic the learner has not met in prior
            // evidence for this need are preferred when any exist.
            var unfamiliarFamilies = groups.Where(g => g.Any(q => !need.Prior.Any(e => e.Context == q.Topic))).ToArray();
            bool freshApplied = unfamiliarFamilies.Length > 0;
            if (unfamiliarFamilies.Length > 0) groups = unfamiliarFamilies;
            var familyWeights = groups.Select(g => QuestionLength.GroupWeight(g, lengthSetting)).ToArray();
            // Equal weights use a plain uniform draw. Normalised equal weights give the same 1/n
            // reported below.
            int familyIndex = familyWeights.All(w => w == familyWeights[0])
                ? random.Next(groups.Length)
                : Pick([.. Enumerable.Range(0, groups.Length)], Normalise(familyWeights), random);
            var variants = groups[familyIndex].ToArray();
            // Within the family, variants on unmet topics are preferred, falling back to all
            // variants.
            var profiled = variants.Where(q => !need.Prior.Any(e => e.Context == q.Topic)).ToArray();
            bool profileApplied = profiled.Length > 0;
            if (profiled.Length == 0) profiled = variants;
            var variantWeights = profiled.Select(q => QuestionLength.Weight(q, lengthSetting)).ToArray();
            int variantIndex = variantWeights.All(w => w == variantWeights[0])
                ? random.Next(profiled.Length)
                : Pick([.. Enumerable.Range(0, profiled.Length)], Normalise(variantWeights), random);
            var question = profiled[variantIndex];
            string categoryReason = categoryName == "oldest-overdue" ? "This review is at least one full interval overdue. " : categoryName == "review" ? "A scheduled review checks retention. " : "";
            categoryReason += need.Reason;
            // The probabilities are normalised again here to report the chance of the draw
            // actually made.
            double familyProbability = Normalise(familyWeights)[familyIndex];
            double variantProbability = Normalise(variantWeights)[variantIndex];
            double facetProbability = facetProbabilities[facetIndex];
            // The joint probability multiplies every stage: category, target, facet, family and
            // variant.
            var trace = new SelectionTrace(Policy, candidate.Scope, need.Target.Facet, need.Target.Channel, need.Target.Elicitation, need.Target.Pool, candidate.Components,
                categoryProbability, targetProbability, familyProbability, variantProbability,
                categoryProbability * targetProbability * facetProbability * familyProbability * variantProbability,
                groups.Length, profiled.Length, need.Prior.Length, need.Prior.Count(e => e.Mistakes.Length > 0), need.Prior.Select(e => e.Context).Distinct().Count(),
                ["Only published practice with explicit observable targets is eligible.",
                 "Reserved assessments, the 5 most recent distinct items and items still waiting after a wrong answer are excluded.",
                 "Pending, excluded, assisted, exam and repair evidence cannot supply independent practice quality.",
                 "Selection probabilities describe sampling, not mastery or an IELTS band."],
                facetProbability);
            SelectionReview? review = null;
            if (context is not null)
            {
                // A pre-empted pick has no sampling step, so an empty step is built naming the
                // candidate as pre-empted.
                var step = categoryStep ?? new SelectionCategoryStep(window, reviewBudget, reviewCapped, preempted,
                    preempted ? candidate.Id : null, [], [], new Dictionary<string, double>(), new Dictionary<string, double>(), [], false, 0, shareCapped);
                // Ranked from all candidates, including share-capped ones, so the review shows
                // what the cap removed.
                var ranked = all.OrderByDescending(c => c.Utility).ThenBy(c => c.Id, StringComparer.Ordinal).Take(TopCandidateLimit)
                    .Select(c =>
                    {
                        bool chosen = c.Id == candidate.Id && c.Scope == candidate.Scope;
                        bool inPool = poolProbs is not null && poolProbs.ContainsKey((c.Id, c.Scope));
                        // A pre-empted pick shows 1 for the chosen candidate and 0 for the rest.
                        // Otherwise only candidates in the final pool carry a probability.
                        double probability = preempted ? (chosen ? 1d : 0d) : inPool ? poolProbs![(c.Id, c.Scope)] : 0d;
                        return new SelectionCandidate(c.Id, c.Scope, preempted && chosen ? "oldest-overdue" : c.Category, c.Utility, c.Components,
                            probability, preempted || inPool, chosen);
                    }).ToArray();
                var exclusions = new List<SelectionExclusion>();
                // Zero counts produce no entry.
                void Add(string code, int count, string text) { if (count > 0) exclusions.Add(new(code, count, text)); }
                Add("filtered", context.FilteredOut, "Items removed by the requested question family, format, topic or difficulty.");
                Add("not-objective", context.NotObjective, "Items needing a rubric assessment, left out because AI assessment is not available or not allowed.");
                Add("not-published", items.Count(q => q.Status != ReviewStatus.Published), "Draft or retired items are never offered.");
                Add("held-out", items.Count(q => q.Role != "practice"), "Checkpoint and benchmark items are kept for assessments.");
                // Counted over every item, not just practice items.
                Add("recent-item", items.Count(q => stillRecent.Contains(q.Id)), "The most recent items are not offered again.");
                // Items already counted as recent are not counted again. The count is 0 once
                // cooling was relaxed.
                Add("wrong-answer-wait", coolingWasRelaxed ? 0 : practice.Count(q => cooling.Contains(q.Id) && !stillRecent.Contains(q.Id)),
                    "Items answered wrongly wait for the next day and for other items before they return.");
                // Items already counted under recent or cooling are not counted again, and the
                // count is 0 when long items were allowed.
                Add("long-setting", longWasRelaxed || longWeight > 0 ? 0 : practice.Count(q => QuestionLength.IsLong(q) && !stillRecent.Contains(q.Id)
                    && (coolingWasRelaxed || !cooling.Contains(q.Id))),
                    "Long items are off in your settings.");
                Add("share-capped", shareCapped.Length, "Targets that already took 3 of the last 10 adaptive picks.");
                exclusions.AddRange(relaxed);
                if (focus is not null)
                    Add("outside-focus", allTargets.Select(x => (x.T.Id, x.T.ScopeVersion)).Distinct().Count() - targets.Length,
                        "Targets other than the chosen focus.");
                // Only the first five facets in sorted order are recorded, with rounded values.
                var facetSteps = needs.Take(5).Select((n, i) => new SelectionFacetStep(n.Target.Facet, n.Target.Channel, n.Target.Pool, n.Target.Elicitation,
                    Math.Round(n.NeedValue, 4), n.Gap, n.Diagnostic, n.Prior.Length, n.Reason, i == facetIndex, Math.Round(facetProbabilities[i], 6))).ToArray();
                review = new SelectionReview(
                    ReviewVersion, context.PolicyHash, now, context.Seed, context.Mode, context.Filters, focus, context.FocusSource,
                    recentSet, recentTargets ?? [], recentCategories ?? [], evidence.Length, evidence.Length == 0 ? null : evidence.Max(e => e.At), targets.Length,
                    exclusions.ToArray(),
                    step,
                    ranked,
                    facetSteps,
                    new SelectionVariantStep(groups.Length, freshApplied, profiled.Length, profileApplied, need.Prior.Select(e => e.Context).Distinct().Count(), fewest,
                        least.Length, lastWrongAvoided),
                    null, cooling, picks, options.LongQuestions);
            }
            // targetProbability is the within-category chance, or 1 for a pre-empted pick.
            return new Selection(candidate.Id, question.Id, question.Family, categoryName, candidate.Utility, targetProbability, categoryReason, eligibleTargets, Policy, trace, review);
        }
    }

    /// <summary>
    /// The int computed as gap is stored as Gap, and the misused-in-context flag is stored
    /// as Diagnostic.
    /// </summary>
    private sealed record Need(TargetRef Target, Question[] Items, Evidence[] Prior, double NeedValue, double Gap, string Reason, bool Diagnostic);
    private sealed record Candidate(string Id, int Scope, ReviewState? Review, Need[] Needs, double Utility, string Category, SelectionComponents Components, double LengthWeight);

    internal static (Question Q, TargetRef T)[] AllTargets(Question[] pool) =>
        [.. pool.SelectMany(q => q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Select(t => (q, t)))];

    /// <summary>
    /// When the sum is not positive or not finite, the fallback is returned, or else a uniform
    /// split.
    /// </summary>
    private static double[] Normalise(double[] weights, double[]? fallback = null)
    {
        double sum = weights.Sum();
        if (sum <= 0 || !double.IsFinite(sum)) return fallback ?? weights.Select(_ => 1d / weights.Length).ToArray();
        return weights.Select(weight => weight / sum).ToArray();
    }

    /// <summary>
    /// Matches id, scope, facet, channel and elicitation, but not pool, so direct and contextual
    /// evidence can be compared.
    /// </summary>
    private static bool MatchesExceptPool(Evidence e, TargetRef t) =>
        e.TargetId == t.Id && e.ScopeVersion == t.ScopeVersion && e.Facet == t.Facet && e.Channel == t.Channel
        && e.Elicitation == t.Elicitation;

    /// <summary>
    /// A looser match on id, scope and facet only, across channels, elicitations and pools.
    /// </summary>
    private static bool SameSenseFacet(Evidence e, TargetRef t) =>
        e.TargetId == t.Id && e.ScopeVersion == t.ScopeVersion && e.Facet == t.Facet;

    /// <summary>
    /// An exact match, pool included, used for a need's prior evidence.
    /// </summary>
    private static bool Matches(Evidence e, TargetRef t) => MatchesExceptPool(e, t) && e.Pool == t.Pool;

    /// <summary>
    /// Walks the cumulative probabilities. With [0.2, 0.5, 0.3] and a draw of 0.6, the remainder is
    /// 0.4 after the first value and −0.1 after the second, so index 1 is chosen. If rounding
    /// leaves some remainder, the last value is returned.
    /// </summary>
    private static T Pick<T>(T[] values, double[] probabilities, Random random)
    {
        double draw = random.NextDouble();
        for (int i = 0; i < values.Length; i++)
        {
            draw -= probabilities[i];
            if (draw <= 0) return values[i];
        }
        return values[^1];
    }
}
