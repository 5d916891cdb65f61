namespace GalbeDor;

using System.Text.Json.Serialization;

/// <summary>What the source actually gave — the width of the answerable
/// claims.</summary>
public record ReportCoverage(
    int Measurable,
    int Measured,
    int Unmeasured,
    int Answers,
    int Days,
    DateTimeOffset? First,
    DateTimeOffset? Latest,
    int Pending,
    int SelfChecked,
    string[] Limits,

    // The two bounding days, as strings. Optional tail so a caller
    // without them needs none of this.
    string? FirstDay = null,
    string? LatestDay = null,

    // Held-back sessions are excluded from the counts above — and said so,
    // rather than silently withheld.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int HeldBySetting = 0);
