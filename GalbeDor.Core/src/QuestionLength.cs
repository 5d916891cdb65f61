using System.Linq;
using System.Runtime.CompilerServices;

namespace GalbeDor;

/// <summary>User's preference for how often long questions are chosen.</summary>
public static class QuestionLength
{
    public const string Off = "off", Few = "few", Balanced = "balanced", Many = "many";

    /// <summary>
    /// Entries are weakly keyed, so a cached question can still be collected. Each instance is
    /// classified once; changes to a question after its first IsLong call are not seen.
    /// </summary>
    static readonly ConditionalWeakTable<Question, StrongBox<bool>> Cache = new();

    public static bool Valid(string? setting) =>
        setting is Off or Few or Balanced or Many;

    /// <summary>A question is long when it has a passage, three or more parts,
    /// eight or more minutes or a minimum word count; otherwise when its
    /// passage and prompts together exceed 150 words.</summary>
    public static bool IsLong(Question q) => Cache.GetValue(q, x =>
        new StrongBox<bool>(Classify(x))).Value;

    static bool Classify(Question q)
    {
        // Any structural marker makes a question long without counting words. A null Constraints
        // does not count as a minimum, since a null MinWords compared with 0 is false.
        if (string.IsNullOrWhiteSpace(q.Passage)
            && q.Parts.Length < IeltsLearningPolicy.LongItemParts
            && q.Minutes < IeltsLearningPolicy.LongItemMinutes
            && !q.Parts.Any(p => p.Constraints?.MinWords > 0))
            return AssessmentEngine.CountWords(q.Passage ?? "")
                + q.Parts.Sum(p => AssessmentEngine.CountWords(p.Prompt)) > IeltsLearningPolicy.LongItemWords;
        return true;
    }

    /// <summary>
    /// Balanced and any unrecognised setting give 1.0. For example, under Few a long question
    /// weighs 0.3 against 1.0 for a short one.
    /// </summary>
    public static double LongWeight(string setting) => setting switch
    {
        Off => 0.0, Few => IeltsLearningPolicy.LongWeightFew, Many => IeltsLearningPolicy.LongWeightMany, _ => 1.0
    };

    /// <summary>Short questions keep weight 1.0; long ones scale by setting.</summary>
    public static double Weight(Question q, string setting) =>
        IsLong(q) ? LongWeight(setting) : 1.0;

    /// <summary>Groups take their largest weight under Many and their
    /// average weight otherwise.</summary>
    public static double GroupWeight(
        System.Collections.Generic.IEnumerable<Question> items, string setting) =>
        setting == Many
            ? items.Max(q => Weight(q, setting))
            : items.Average(q => Weight(q, setting));
}
