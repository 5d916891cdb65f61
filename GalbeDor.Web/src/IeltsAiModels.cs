/*
 * Defines three AI model tiers, each priced in USD per million input and output tokens, and a
 * lookup from tier name to preset. It also holds the monthly and per-session spend and call
 * limits, plus records for a budget reservation request, the granted reservation, and its
 * settlement.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace GalbeDor.Web;

public sealed record IeltsAiModelPreset(string Tier, string Model, string Provider,
    decimal InputUsdPerMillion, decimal OutputUsdPerMillion, string PriceSource,
    string PricingVersion = "openai-standard-2026-10-31");

public static class IeltsAiModels
{
    public const string PriceSource = "https://developers.openai.com/api/docs/pricing";

    public static readonly IeltsAiModelPreset[] Presets =
    [
        new("efficient", "gpt-6-luna", "OpenAI", 0.10m, 0.50m, PriceSource),
        new("balanced", "gpt-6.1-terra", "OpenAI", 1m, 5m, PriceSource),
        new("premium", "gpt-6.1-sol", "OpenAI", 2m, 10m, PriceSource)
    ];

    /// <summary>
    /// The tier match is exact and case-sensitive. An unknown or null tier throws
    /// InvalidDataException, and SingleOrDefault would also throw if two presets shared a tier.
    /// </summary>
    public static IeltsAiModelPreset ForTier(string tier) =>
        Presets.SingleOrDefault(p => p.Tier == tier)
        ?? throw new InvalidDataException("Select efficient, balanced or premium AI.");
}

public sealed class IeltsAiBudgetOptions
{
    public decimal MonthlyBudgetUsd { get; set; } = 4m;
    public int MaxCalls { get; set; } = 1000;
    public decimal SessionBudgetUsd { get; set; } = 1m;
    public int SessionMaxCalls { get; set; } = 100;
    public bool IsValid()
    {
        // The monthly budget must be above zero and at most 4 USD, so setting it above 4 makes the
        // options invalid. The other limits only need to be positive, and session limits are not
        // compared with monthly ones.
        return MonthlyBudgetUsd > 0 && MonthlyBudgetUsd <= 4m && MaxCalls > 0 && SessionBudgetUsd > 0 && SessionMaxCalls > 0;
    }
}
public sealed record AiBudgetReservationInput(string Model, string Tier, decimal EstimatedUsd,
    long InputUpperBound, int MaxOutputTokens, decimal InputUsdPerMillion, decimal OutputUsdPerMillion,
    string PriceSource, string PricingVersion);
public sealed record AiBudgetReservation(string Id, decimal EstimatedUsd, long InputUpperBound,
    int MaxOutputTokens, string Model);
/// <summary>
/// Reserved and charged amounts are kept separately, and the token counts are nullable.
/// </summary>
public sealed record AiBudgetSettlement(string ReservationId, string Model, string Tier,
    decimal ReservedUsd, decimal ChargedUsd, long? InputTokens, long? OutputTokens,
    bool UsageVerified, string State);
