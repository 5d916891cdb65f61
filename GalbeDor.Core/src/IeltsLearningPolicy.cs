namespace GalbeDor;

/// <summary>One entry on the policy screen: which group it belongs to, what it is, its current value,
/// where it applies and why it is that value.</summary>
public record PolicyFactor(string Group, string Name, string Value, string AppliesIn, string Why);

/// <summary>The learning policy as the learner sees it, with its version and hash.</summary>
public record PolicySnapshot(string Version, string Hash, PolicyFactor[] Factors);

/// <summary>
/// Every readiness and reward number the app uses, in one place, with a readable record.
/// </summary>
public static class IeltsLearningPolicy
{
    /// <summary>Three is the first threshold that distinguishes an isolated slip from the start of a pattern.</summary>
    public const int RecurrenceMinimumInstances = 3;

    /// <summary>Two independent items before a mistake is about content rather than one question.</summary>
    public const int RecurrenceMinimumItems = 2;

    /// <summary>Two separate sessions before it is about practice rather than one day.</summary>
    public const int RecurrenceMinimumSessions = 2;

    /// <summary>Equal comfortable windows are compared; nothing else is claimed about today.</summary>
    public const int TrendWindowDays = 14;

    /// <summary>The comparison bootstraps session clusters, so one long run cannot decide it.</summary>
    public const int BootstrapResamples = 2000;

    /// <summary>Fixed, so the same answers always give the same trend.</summary>
    public const int BootstrapSeed = 1729;

    /// <summary>Below these there are too few independent groups for a trend to mean anything.</summary>
    public const int BootstrapMinimumGroups = 20, BootstrapMinimumSessions = 5;

    /// <summary>Five points on a 0-100 scale; a profile can change it.</summary>
    public const double DefaultMinimumChange = 5.0;

    /// <summary>Detail rows drawn for a very long history; the totals always use every row.</summary>
    public const int OpportunityDetailLimit = 500;

    /// <summary>
    /// Builds the policy screen and its hash from one list. A constant shows up on the screen and
    /// in the hash only if a row here reads it. The readiness constants have no row, so changing
    /// them leaves both unchanged.
    /// </summary>
    public static PolicySnapshot Describe()
    {
        // The row order is both the display order and the order handed to the hash. Doubles go
        // through N so the text does not depend on the machine's culture. For example, WilsonZ
        // appears as 1.96 and GoalRelevanceFocused as 1. The recovery row reads
        // RecurrenceMinimumInstances a second time, so changing it changes two rows. The 0 and 1
        // in the long-question row are fixed text, not constants.
        var factors = new List<PolicyFactor>
        {
            new("Task selection", "Review share", N(ReviewSelectionShare), "Category weights", "Share of adaptive picks that are scheduled reviews, including protected overdue ones."),
            new("Task selection", "Weakness share", N(WeaknessSelectionShare), "Category weights", "Share for targets not due but with real need."),
            new("Task selection", "New/transfer share", N(NewTransferSelectionShare), "Category weights", "Share for targets with little or no evidence or no current need."),
            new("Task selection", "Overdue window", $"{OverdueWindow} picks", "Overdue protection", "Recent adaptive picks examined when deciding whether the review budget is spent."),
            new("Task selection", "Overdue minimum history", $"{OverdueMinimumHistory} picks", "Overdue protection", "With less history the original overdue protection applies unchanged."),
            new("Task selection", "Overdue budget rule", "floor((window + 1) x review share)", "Overdue protection", "A review-type pick is allowed while the count in the window is below this budget."),
            new("Task selection", "Weakness need threshold", N(WeaknessNeedThreshold), "Category rule", "A target is a weakness when its need (1 - index/100) exceeds this."),
            new("Task selection", "Utility weights (due, need, goal, gap)", $"{N(UtilityDueWeight)} / {N(UtilityNeedWeight)} / {N(UtilityGoalWeight)} / {N(UtilityGapWeight)}", "Target utility", "Combine due pressure, relevant need, goal relevance and evidence gap."),
            new("Task selection", "Goal relevance (default, focused)", $"{N(GoalRelevanceDefault)} / {N(GoalRelevanceFocused)}", "Target utility", "A chosen focus raises goal relevance."),
            new("Task selection", "Softmax temperature", N(SoftmaxTemperature), "Target sampling", "Lower values concentrate probability on higher-utility targets."),
            new("Task selection", "Softmax share", $"{N(SoftmaxShare)} (uniform {N(SoftmaxUniformShare)})", "Target sampling", "Every eligible target keeps a small uniform chance."),
            new("Task selection", "Recent items excluded", $"{RecentItemsWindow} distinct items", "Item eligibility", "Items of the latest main tasks are not offered again, whether they were answered, skipped, closed or parked; a multi-part item counts once. When a focus or filter has nothing else, the oldest give way first."),
            new("Task selection", "Wrong-answer wait", $"next local day and {WrongItemMinimumOtherItems} other items", "Item eligibility", "An item answered wrongly waits for both before it can return, unless nothing else is eligible for a chosen focus."),
            new("Task selection", "Recent targets avoided (tasks)", $"{RecentTargetsWindow}", "Target sampling", "Targets assessed in the last few practice tasks are avoided unless no other target remains in the category."),
            new("Task selection", "Target share cap", $"{TargetShareCap} of the last {TargetShareWindow} adaptive picks", "Target sampling", "A target at the cap is left out of the pool and of overdue protection unless nothing else remains."),
            new("Task selection", "Exhausted-target damping", N(ExhaustedTargetDamping), "Target utility", "Due pressure and need are scaled down for a target whose every eligible item has been seen before."),
            new("Task selection", "Facet weights (base, need, gap)", $"{N(FacetBaseWeight)} / {N(FacetNeedWeight)} / {N(FacetGapWeight)}", "Facet choice", "Comparable facets of the chosen target are sampled in proportion to these weights; a diagnostic probe still comes first."),
            new("Task selection", "Lexical direct-broad index", N(LexicalDirectBroadIndex), "Facet choice", "Broad direct evidence at this index asks for the same sense in context."),
            new("Task selection", "Variant choice", "avoid the last wrong item, then the least-seen items, then an untried context; family then variant", "Variant choice", "Uniform within the preferred set unless long questions are weighted; reading a passage never fills a context gap."),
            new("Task selection", "Eligible items", "published, practice role, objective when AI is off", "Item eligibility", "Drafts, held-out checkpoint and benchmark items and rubric-only items are excluded."),
            new("Task selection", "Long item", $"a passage, {LongItemParts}+ parts, over {LongItemWords} words of passage and prompts, {LongItemMinutes}+ minutes, or a minimum word count", "Long questions", "The length class the learner's long-question setting acts on."),
            new("Task selection", "Long-question weights (off, few, balanced, many)", $"0 / {N(LongWeightFew)} / 1 / {N(LongWeightMany)}", "Long questions", "Weight of a long item against a short one in item choice. A target or facet takes the average of its items' weights, except under many, where it takes the largest, so any target with a long item is favoured. Off leaves long items out. Explicit picks, Exam and Checkpoint ignore the setting."),
            new("Review schedule", "Intervals (days)", string.Join(" / ", ReviewIntervalsDays), "Review schedule", "Gap after each stage."),
            new("Review schedule", "Promotion successes", $"{PromotionQualifyingSuccesses}", "Review schedule", "Qualifying delayed successes on different days needed to move up a stage."),
            new("Review schedule", "Repeated item credit", "only when every item met since the streak began is credited; each other item blocks one repeat", "Review schedule", "A due success always moves the due date forward. A repeated item earns promotion credit only when no other item met since the last failure or promotion is uncredited; an uncredited item blocks one repeat and counts again only when it is met again, so an item no longer offered cannot stop a point climbing."),
            new("Review schedule", "Failed-review delay", $"{FailedReviewDelayDays} day", "Review schedule", "A failed review returns after this delay and marks a repair due."),
            new("Review schedule", "Qualifying quality", N(QualifyingQuality), "Review schedule", "Quality counted as a success on non-recognition channels."),
            new("Statistics", "Index half-life", $"{IndexHalfLifeDays} days", "Practice index", "Older evidence counts less."),
            new("Statistics", "Coverage (groups, contexts, days)", $"{CoverageMinimumGroups} / {CoverageMinimumContexts} / {CoverageMinimumDays}", "Broad evidence", "Minimum spread before evidence is called broad."),
            new("Statistics", "Reliable-use index", N(ReliableUseIndex), "Reliable use", "Index needed, together with a delayed and an unfamiliar-context success."),
            new("Statistics", "Recurrence (instances, items, sessions)", $"{RecurrenceMinimumInstances} / {RecurrenceMinimumItems} / {RecurrenceMinimumSessions}", "Recurring mistakes", "Confirmed independent opportunities needed."),
            new("Statistics", "Lexical blend (direct, contextual)", $"{N(LexicalDirectWeight)} / {N(LexicalContextualWeight)}", "Vocabulary index", "Opens only when both pools have broad coverage."),
            new("Statistics", "Wilson interval z", N(WilsonZ), "Error rate intervals", "Approximate 95% interval on independent opportunities."),
            new("Statistics", "Trend window", $"{TrendWindowDays} days", "Comparable-window trend", "Latest window against the one before."),
            new("Statistics", "Bootstrap (resamples, seed, min groups, min sessions)", $"{BootstrapResamples} / {BootstrapSeed} / {BootstrapMinimumGroups} / {BootstrapMinimumSessions}", "Comparable-window trend", "Session-cluster bootstrap; withheld without enough groups."),
            new("Statistics", "Minimum meaningful change", $"{N(DefaultMinimumChange)} points", "Comparable-window trend", "Default; a profile can change it."),
            new("Statistics", "Opportunity detail limit", $"{OpportunityDetailLimit} rows", "Analytics detail", "Totals always use all rows; only the detail list is capped."),
            new("Assessment", "Choices ceiling", N(ChoiceCeiling), "Scoring", "Quality ceiling for units that had choices revealed."),
            new("Assessment", "Study ceiling", N(StudyCeiling), "Scoring", "Study mode produces no scored evidence."),
            new("Weakness profile", "Severity weights (need, error, recurrence, due)", $"{N(WeaknessNeedWeight)} / {N(WeaknessErrorWeight)} / {N(WeaknessRecurrenceWeight)} / {N(WeaknessDueWeight)}", "Severity score", "Error uses the conservative Wilson lower bound."),
            new("Weakness profile", "Confidence damping (confirmed, building, sparse)", $"{N(WeaknessDampingConfirmed)} / {N(WeaknessDampingBuilding)} / {N(WeaknessDampingSparse)}", "Severity score", "Thin evidence cannot outrank a confirmed pattern."),
            new("Weakness profile", "Building confidence", $"{WeaknessBuildingOpportunities} opportunities, {WeaknessBuildingErrors} errors", "Confidence", "Confirmed requires the recurrence rule."),
            new("Weakness profile", "Trend (window, minimum evidence, sessions, change)", $"{WeaknessTrendWindowDays} d / {WeaknessTrendMinimumEvidence} / {WeaknessTrendMinimumSessions} / {N(WeaknessTrendChange)}", "Descriptive trend", "Withheld without enough evidence in both windows."),
            new("Weakness profile", "List size", $"{WeaknessListSize}", "Weakness list", "Ranking never changes what the selector picks."),
            new("Diagnosis", "Ranking order", "level, then severity, then id", "Weakness list", "A persistent pattern always ranks above a building one, and both above an early signal."),
            new("Diagnosis", "Recent opportunities", $"{DiagnosisRecentOpportunities}", "Current state", "A pattern is persistent only while its recurring mistake appears in the latest opportunities of the same evidence group."),
            new("Diagnosis", "Fixed rule (clean run, items, days, due reviews)", $"{ResolvedCleanRun} / {ResolvedCleanItems} / {ResolvedCleanDays} / {ResolvedDueReviews}", "Current state", "Successes after the last error before a weakness leaves the ranking and is listed as recently fixed."),
            new("Diagnosis", "Likely slip", $"one error, at least {SlipMinimumClean} clean answers, latest answer clean", "Current state", "An isolated error is listed apart and never ranked."),
            new("Diagnosis", "Shortfall quality", N(ShortfallQuality), "Errors", "A low score without a coded mistake counts toward a building pattern at most, and not at all when another target on the same answer took the coded mistake."),
            new("Diagnosis", "Named cause", $"{MisconceptionMinimumAttributed} answer-specific or graded instances", "Weakness wording", "With fewer, the cause is reported as not identified."),
            new("Diagnosis", "Same wrong answers", N(WeaknessSharedAnswerShare), "Weakness list", "Two weaknesses that share this much of the smaller one's wrong answers are listed once, under the stronger, which names the other. The same share applies where two points of one answer both reject a form neither anticipated."),
            new("Diagnosis", "Strength sample (opportunities, days)", $"{StrengthMinimumOpportunities} / {StrengthMinimumDays}", "Strengths", "Smallest sample that can pass the success bound."),
            new("Diagnosis", "Strength success bound", N(StrengthSuccessLow), "Strengths", "The Wilson 95% lower bound on the success rate must reach this, and the latest answer must be a success."),
            new("Diagnosis", "Chance check", N(ChanceTailAlpha), "Strengths", "The observed successes must be unlikely from guessing alone on multiple-choice parts."),
            new("Diagnosis", "Strength levels", "reliable use; secure on available material; consistent so far", "Strengths", "Secure applies only where the content cannot supply three topics and the learner has met all of them."),
            new("Diagnosis", "Strength list size", $"{StrengthListSize}", "Strengths", "Display only."),
            new("Comfort mode", "Learnt stage", $"{ComfortLearntStage}", "Learnt target", "Review stage at which a target counts as learnt."),
            new("Comfort mode", "Steady successes", $"{ComfortSteadySuccesses} on {ComfortSteadyDays} days, last {ComfortCleanRun} clean", "Learnt target", "Alternative to the review stage; a recent error or open repair disqualifies."),
            new("Comfort mode", "Item tier", $"difficulty up to {ComfortMaxDifficulty}, tier of at least {ComfortTierMinimum}", "Comfort items", "Easiest tier with enough variety, objective items only."),
            new("Comfort mode", "Recent comfort items avoided", $"{ComfortRecentItems} distinct items", "Comfort items", "Items of the latest comfort tasks, answered or not. Comfort never reads or writes the main record."),
            new("Comfort mode", "Long questions in Comfort", "the learner's setting applies", "Comfort items", "Off leaves long items out; few and many weight the pick."),
            new("Session clock", "Session idle limit", $"{SessionIdleMinutes} minutes", "Session clock", "A Daily, Focused or Comfort session continues while its last task opened or was submitted within this time."),
            new("Session clock", "Task time cap", $"max({SessionTaskCapMinutes}, {SessionTaskCapFactor} x item minutes) minutes", "Session clock", "Active time one submitted task adds to the session; skipped tasks add none."),
            new("Session clock", "Lap", "session minutes x 60 seconds of active time", "Session clock", "Each completed goal records one lap per session and lap number."),
            new("Review bands", "Feel bands", $"streak <= {FeelMaxCategoryStreak}; repeats in 5 <= {FeelMaxRepeatsIn5}, in 10 <= {FeelMaxRepeatsIn10}; distinct targets in 20 >= {FeelMinDistinctIn20}; contexts in 20 >= {FeelMinContextsIn20}; Gini <= {N(FeelMaxGini)}", "Review report", "Targets for a mix that feels varied without being random; shown as ok or watch."),
            new("Review bands", "Share tolerance", $"+/- {N(FeelShareTolerance)}", "Review report", "How far observed category shares may sit from the policy shares before they are flagged."),
            new("Rewards and help", "Hint credits (start, cap)", $"{InitialHintCredits} / {HintCreditCap}", "Wallet", "No automatic refill."),
            new("Rewards and help", "Milestone rewards (family, transfer, recovery)", $"{RewardFamilyHints} / {RewardTransferHints} / {RewardRecoveryHints}", "Milestones", "One award per attempt; Comfort, study, exam and checkpoint never award."),
            new("Rewards and help", "Recovery rule", $"{RecurrenceMinimumInstances} failures, then {RewardRecoveryDays} days and {RewardRecoveryItems} items of due successes", "Milestones", "Uses the recurrence thresholds above."),
        };
        // Each ToArray call makes its own copy with the same factors in the same order. The hash
        // therefore describes exactly the rows returned beside it. Version is a literal and does
        // not follow changes to the rows.
        return new PolicySnapshot(Version, Wire.Hash(Wire.Encode(factors.ToArray())), factors.ToArray());
    }

    /// <summary>Up to three decimals, culture-invariant, for the snapshot hash.</summary>
    private static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Gap in days after each review stage.</summary>
    public static IReadOnlyList<int> ReviewIntervalsDays { get; } = Array.AsReadOnly(new[] { 3, 7, 14, 30, 60 });

    /// <summary>Identifies this generation for diagnostics and software-facing reports.</summary>
    public const string Version = "ielts.learning-policy.v3";

    /// <summary>Quality ceiling for a unit whose choices were revealed.</summary>
    public const double ChoiceCeiling = 0.8;

    /// <summary>Study mode explains and shows answers without becoming evidence.</summary>
    public const double StudyCeiling = 0;

    /// <summary>New learners can start safe verification before the wallet fills.</summary>
    public const int InitialHintCredits = 10;

    /// <summary>Automatic rewards never pile up into an unbounded hint reserve.</summary>
    public const int HintCreditCap = 20;

    /// <summary>Quality counted as a success on non-recognition channels.</summary>
    public const double QualifyingQuality = 0.8;

    /// <summary>Older evidence counts less, halving every thirty days.</summary>
    public const int IndexHalfLifeDays = 30;

    /// <summary>Enough distinct task families that one set cannot satisfy promotion.</summary>
    public const int CoverageMinimumGroups = 5;

    /// <summary>Enough different contexts that one rehearsed setting is not mastery.</summary>
    public const int CoverageMinimumContexts = 3;

    /// <summary>Separate days, because cramming at once cannot show durable readiness.</summary>
    public const int CoverageMinimumDays = 3;

    /// <summary>Weight of direct recognition in the vocabulary blend.</summary>
    public const double LexicalDirectWeight = 0.7;

    /// <summary>Weight of contextual use in the vocabulary blend.</summary>
    public const double LexicalContextualWeight = 0.3;

    /// <summary>Approximately ninety-five percent.</summary>
    public const double WilsonZ = 1.959963984540054;

    /// <summary>Reliable use wants a stable eighty percent-or-better index.</summary>
    public const double ReliableUseIndex = 80.0;

    /// <summary>Qualifying delayed successes on different days needed to move up a stage.</summary>
    public const int PromotionQualifyingSuccesses = 3;

    /// <summary>A lapse returns next day so recovery is visible while it still matters.</summary>
    public const int FailedReviewDelayDays = 1;

    /// <summary>Scheduled reviews should be visible without displacing focused problem work.</summary>
    public const double ReviewSelectionShare = 0.50;

    /// <summary>Share of adaptive picks for targets with real need.</summary>
    public const double WeaknessSelectionShare = 0.30;

    /// <summary>Fresh transfer avoids permanently starving surfaces with no weak history.</summary>
    public const double NewTransferSelectionShare = 0.20;

    /// <summary>A shortage must be sustained before the cap rises.</summary>
    public const int OverdueWindow = 10;

    /// <summary>Below this, absence of data is not evidence of neglect.</summary>
    public const int OverdueMinimumHistory = 4;

    /// <summary>Overdue pressure remains the largest utility factor.</summary>
    public const double UtilityDueWeight = 0.40;

    /// <summary>Need and overdue work can each outrank curiosity over a small scale.</summary>
    public const double UtilityNeedWeight = 0.30;

    /// <summary>A chosen expedition changes weighting without hard-excluding evidence.</summary>
    public const double UtilityGoalWeight = 0.20;

    /// <summary>Fresh targets compete when there is genuinely new information to gain.</summary>
    public const double UtilityGapWeight = 0.10;

    /// <summary>Relevance is neutral when no expedition is selected.</summary>
    public const double GoalRelevanceDefault = 0.5;

    /// <summary>The chosen category gets full goal weight.</summary>
    public const double GoalRelevanceFocused = 1.0;

    /// <summary>A target becomes a weakness only after a reliable use index below eighty.</summary>
    public const double WeaknessNeedThreshold = 0.20;

    /// <summary>Low enough to prefer higher utility without freezing the same target.</summary>
    public const double SoftmaxTemperature = 0.20;

    /// <summary>Nine-tenths of target choice is utility-sensitive...</summary>
    public const double SoftmaxShare = 0.90;

    /// <summary>...and one-tenth is uniform among all currently eligible targets.</summary>
    public const double SoftmaxUniformShare = 0.10;

    /// <summary>Distinct items of the latest main practice tasks that are not offered again.</summary>
    public const int RecentItemsWindow = 5;

    /// <summary>A target already assessed in the latest two tasks is avoided unless no other target remains in the category.</summary>
    public const int RecentTargetsWindow = 2;

    /// <summary>A wrongly answered item returns after the next local day and at least ten other item versions.</summary>
    public const int WrongItemMinimumOtherItems = 10;

    /// <summary>The cap counts the same adaptive picks that overdue protection examines.</summary>
    public const int TargetShareWindow = 10;

    /// <summary>A target may fill at most three of the last ten adaptive picks.</summary>
    public const int TargetShareCap = 3;

    /// <summary>A target whose every eligible item is already behind it keeps work to offer, so its due pressure and need are scaled down rather than moved past genuinely fresh targets.</summary>
    public const double ExhaustedTargetDamping = 0.50;

    /// <summary>Need raises the weight of a facet.</summary>
    public const double FacetNeedWeight = 0.30;

    /// <summary>Gap is secondary so one untested facet cannot swamp need and diagnosis.</summary>
    public const double FacetGapWeight = 0.10;

    /// <summary>Any nonzero floor prevents recommender starvation.</summary>
    public const double FacetBaseWeight = 0.20;

    /// <summary>Same-sense-in-context work opens where direct broad evidence is genuinely high.</summary>
    public const double LexicalDirectBroadIndex = 80.0;

    /// <summary>Three or more parts is a long exam-layout item.</summary>
    public const int LongItemParts = 3;

    /// <summary>More than this many words of passage and prompts makes an item long.</summary>
    public const int LongItemWords = 150;

    /// <summary>An item estimated at this many minutes or more is long.</summary>
    public const int LongItemMinutes = 8;

    /// <summary>With long items off they are left out of ordinary practice; with few a long item weighs about a third of a short one.</summary>
    public const double LongWeightFew = 0.3;

    /// <summary>With many, a long item is picked far more often than a short one of equal priority.</summary>
    public const double LongWeightMany = 6.0;

    /// <summary>A session waits for an explicit check-in after this much inactivity.</summary>
    public const int SessionIdleMinutes = 30;

    /// <summary>One item cannot add unbounded active time even if its estimate is too low.</summary>
    public const int SessionTaskCapMinutes = 10;

    /// <summary>The cap is twice the item's own estimate, never less than the floor above.</summary>
    public const int SessionTaskCapFactor = 2;

    /// <summary>A target at stage two or above, or with the steady run below, counts as learnt in Comfort mode unless an error or open repair follows it.</summary>
    public const int ComfortLearntStage = 2;

    /// <summary>Four successes spread over two distinct days.</summary>
    public const int ComfortSteadySuccesses = 4;

    /// <summary>Spread over two distinct days.</summary>
    public const int ComfortSteadyDays = 2;

    /// <summary>The last three recognised opportunities must all be successes.</summary>
    public const int ComfortCleanRun = 3;

    /// <summary>Difficulty bands are one to five; Comfort mode uses only up to three.</summary>
    public const int ComfortMaxDifficulty = 3;

    /// <summary>The easiest tier is used only when it holds at least this many items.</summary>
    public const int ComfortTierMinimum = 3;

    /// <summary>Several different texts are needed before any text comes back.</summary>
    public const int ComfortRecentItems = 8;

    /// <summary>
    /// The four severity weights sum to 1.00. Changing one without the others shifts the scale of
    /// every severity score, not just that component.
    /// </summary>
    public const double WeaknessNeedWeight = 0.35;

    /// <summary>
    /// Weight on the error component, which the policy row says uses the Wilson lower bound rather
    /// than the raw error rate.
    /// </summary>
    public const double WeaknessErrorWeight = 0.30;

    /// <summary>
    /// Weight on the recurrence component, the third of the four severity terms.
    /// </summary>
    public const double WeaknessRecurrenceWeight = 0.20;

    /// <summary>
    /// Weight on due pressure, the smallest severity term.
    /// </summary>
    public const double WeaknessDueWeight = 0.15;

    /// <summary>
    /// At 1.00 a confirmed pattern keeps its full severity.
    /// </summary>
    public const double WeaknessDampingConfirmed = 1.00;

    /// <summary>
    /// Building evidence sits between confirmed and sparse. Keep it inside that range so the order
    /// the policy row describes still holds.
    /// </summary>
    public const double WeaknessDampingBuilding = 0.80;

    /// <summary>
    /// The lowest factor, for the thinnest evidence.
    /// </summary>
    public const double WeaknessDampingSparse = 0.50;

    /// <summary>Evidence, not just presence, decides confidence.</summary>
    public const int WeaknessBuildingOpportunities = 3;

    /// <summary>Errors needed, with the opportunities above, for building confidence.</summary>
    public const int WeaknessBuildingErrors = 2;

    /// <summary>
    /// Same length as TrendWindowDays but a separate constant. Changing one does not move the
    /// other.
    /// </summary>
    public const int WeaknessTrendWindowDays = 14;

    /// <summary>
    /// Minimum evidence in each of the two windows. If either window falls short, the weakness
    /// trend is withheld.
    /// </summary>
    public const int WeaknessTrendMinimumEvidence = 3;

    /// <summary>
    /// Sessions needed in each window, so one sitting cannot make a trend.
    /// </summary>
    public const int WeaknessTrendMinimumSessions = 2;

    /// <summary>
    /// Shown without a unit, unlike the five-point DefaultMinimumChange. The two are separate
    /// thresholds on different displays.
    /// </summary>
    public const double WeaknessTrendChange = 0.15;

    /// <summary>
    /// Caps the weakness list shown. The policy row states that ranking never changes what the
    /// selector picks.
    /// </summary>
    public const int WeaknessListSize = 8;

    /// <summary>
    /// A pattern stays persistent only while its recurring mistake shows up in this many latest
    /// opportunities of the same evidence group. This matches RecentItemsWindow by value only.
    /// </summary>
    public const int DiagnosisRecentOpportunities = 5;

    /// <summary>
    /// The fixed rule combines this with the three constants below. Three successes after the last
    /// error must span at least two items and two days, with at least one due review. Three clean
    /// answers on one day do not clear a weakness.
    /// </summary>
    public const int ResolvedCleanRun = 3;

    /// <summary>
    /// Distinct items among the clean run, so repeating one question cannot mark a weakness fixed.
    /// </summary>
    public const int ResolvedCleanItems = 2;

    /// <summary>
    /// Distinct days among the clean run.
    /// </summary>
    public const int ResolvedCleanDays = 2;

    /// <summary>
    /// Due reviews needed within the clean run.
    /// </summary>
    public const int ResolvedDueReviews = 1;

    /// <summary>
    /// Four is the smallest count that can clear StrengthSuccessLow with the Wilson bound at
    /// WilsonZ. Four successes out of four give a lower bound of about 0.51, and three out of three
    /// only about 0.44. Raising the bound or lowering this count breaks that pairing.
    /// </summary>
    public const int StrengthMinimumOpportunities = 4;

    public const int StrengthMinimumDays = 2;

    /// <summary>
    /// At the minimum of four opportunities only a perfect run passes, since three out of four give
    /// a lower bound of about 0.30. The latest answer must also be a success, per the policy row.
    /// </summary>
    public const double StrengthSuccessLow = 0.50;

    /// <summary>
    /// This is the tail probability the successes must fall below for guessing to be ruled out. For
    /// example, four right out of four on two-option parts has a guessing chance of 0.0625, which
    /// is above this. On four-option parts the chance is about 0.004, which is below it.
    /// </summary>
    public const double ChanceTailAlpha = 0.05;

    /// <summary>
    /// A single error counts as a likely slip only with at least this many clean answers and a
    /// clean latest answer. Such an error is listed apart and never ranked. This matches
    /// ResolvedCleanRun by value only.
    /// </summary>
    public const int SlipMinimumClean = 3;

    /// <summary>With no coded mistake, a low score shows something fell short, but how could not be named from it alone, so it counts toward a building pattern at most and never toward a confirmed one.</summary>
    public const double ShortfallQuality = 0.5;

    /// <summary>Attributed instances needed before a cause is named.</summary>
    public const int MisconceptionMinimumAttributed = 2;

    /// <summary>A wrong answer another weakness already showed counts for that one, and is reported under it instead of becoming a second weakness.</summary>
    public const double WeaknessSharedAnswerShare = 0.80;

    /// <summary>
    /// Display cap only.
    /// </summary>
    public const int StrengthListSize = 8;

    /// <summary>The review report targets a mix that feels varied without being random.</summary>
    public const int FeelMaxCategoryStreak = 5, FeelMaxRepeatsIn5 = 12, FeelMaxRepeatsIn10 = 28;

    /// <summary>Distinct targets in any twenty-task window.</summary>
    public const int FeelMinDistinctIn20 = 10, FeelMinContextsIn20 = 5;

    /// <summary>Concentration among category picks in one window.</summary>
    public const double FeelMaxGini = 0.70;

    /// <summary>Observed category shares against the policy shares.</summary>
    public const double FeelShareTolerance = 0.12;

    /// <summary>One at each new cross-family explanation.</summary>
    public const int RewardFamilyHints = 1;

    /// <summary>
    /// Hint credits awarded for a transfer milestone. Only one award is made per attempt.
    /// </summary>
    public const int RewardTransferHints = 1;

    /// <summary>A lapsed or overdue target returning cleanly is worth more than easy novelty.</summary>
    public const int RewardRecoveryHints = 2;

    /// <summary>Two separate days and two items after a lapse.</summary>
    public const int RewardRecoveryDays = 2;

    /// <summary>
    /// Items of due successes needed for the recovery reward. Together with RewardRecoveryDays,
    /// this comes after RecurrenceMinimumInstances failures.
    /// </summary>
    public const int RewardRecoveryItems = 2;

    /// <summary>Enough bands, tasks and time for a rough report.</summary>
    public const int ReadinessBasicAnswers = 20;

    /// <summary>
    /// Days and answers per skill for the basic readiness level. None of the readiness numbers
    /// appear in Describe.
    /// </summary>
    public const int ReadinessBasicDays = 2, ReadinessBasicPerSkill = 3;

    /// <summary>A current estimate and evident coverage.</summary>
    public const int ReadinessStandardPoints = 20, ReadinessStandardPointsPerSkill = 4;

    /// <summary>
    /// Standard readiness asks for more days than basic, five against two, and adds a writing
    /// count.
    /// </summary>
    public const int ReadinessStandardDays = 5, ReadinessStandardWriting = 2;

    /// <summary>A current estimate, evident coverage and delayed broad evidence.</summary>
    public const double ReadinessDetailedBroadShare = 0.25;

    /// <summary>
    /// Detailed readiness needs ten days and four writing items, double the standard writing count,
    /// plus ReadinessDetailedBroadShare of broad evidence.
    /// </summary>
    public const int ReadinessDetailedDays = 10, ReadinessDetailedWriting = 4;

    /// <summary>
    /// Days of history needed before a pace is reported.
    /// </summary>
    public const int ReadinessPaceMinimumDays = 3;

    /// <summary>Daily bars shown on the readiness screen.</summary>
    public const int ReadinessStripDays = 14;
}
