/*
 * Declares three positional records that only hold values, for steps named category, facet and
 * variant, with value equality and no logic; the System.Text.Json attributes control how one
 * property is serialised.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// ShareCapped is optional, and the JsonIgnore attribute on its generated property leaves it out of
/// serialised JSON when it is null, so the key appears only when a value is supplied.
/// </summary>
public record SelectionCategoryStep(string[] Window, int ReviewBudget, bool Capped,
                                    bool OverduePreempted, string OverdueTargetId,
                                    string[] CategoriesPresent, string[] DroppedCategories,
                                    Dictionary<string, double> RawWeights,
                                    Dictionary<string, double> NormalisedWeights,
                                    string[] RelabelledTargets,
                                    bool DiversityApplied,
                                    int PoolSize,
                                    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? ShareCapped = null);

/// <summary>
/// Probability defaults to zero, so a caller that omits it records 0 rather than a distinct unset
/// value.
/// </summary>
public record SelectionFacetStep(string Facet, EvidenceChannel Channel, string Pool,
                                 string Elicitation,
                                 double Need, double Gap, bool Diagnostic,
                                 int PriorOpportunities,
                                 string Reason, bool Chosen, double Probability = 0d);

/// <summary>
/// The last three parameters default to 0, 0 and false, so a caller can pass only the first five
/// arguments.
/// </summary>
public record SelectionVariantStep(int Families, bool UnfamiliarFamiliesPreferred, int Variants,
                                   bool UnfamiliarVariantsPreferred, int PriorContexts,
                                   int SeenMinimum = 0, int LeastSeenItems = 0,
                                   bool WrongItemAvoided = false);
