/*
 * Declares three positional records: a correction package tied to a profile and an expected
 * revision, a manual estimate for a target, and profile settings in which every field has a
 * default, so new ProfileSettings() yields a complete configuration.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor;

public record PersonalCorrectionPackage(int SchemaVersion, string Type, string OperationId, Guid ProfileId, long ExpectedRevision, Correction Correction);

/// <summary>
/// Effect falls back to display-only when a caller omits it.
/// </summary>
public record ManualEstimate(string TargetId, int ScopeVersion, double Value, string Reason, string Effect = "display-only");

/// <summary>
/// SoundKey and Tutorials are dropped from serialized JSON when null, while ExamDate and Branch are
/// still written out as null.
/// </summary>
public record ProfileSettings(
    string TimeZone = "America/Vancouver",
    int SessionMinutes = 20,
    string Language = "en",
    string? ExamDate = null,
    string Goal = "Precise, flexible Academic English",
    bool ReducedMotion = false,
    bool WeeklyCheckpoints = true,
    string Theme = "light",
    string? Branch = null,
    bool AllowCloudAssistance = false,
    double TrendMinimumChange = IeltsLearningPolicy.DefaultMinimumChange,
    string TextSize = "standard",
    bool PlainView = false,
    string AiTier = "efficient",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SoundKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Tutorials = null,
    string LongQuestions = "balanced",
    bool PublicLeaderboard = false);
