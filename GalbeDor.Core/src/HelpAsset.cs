/*
 * Records describing a help item of a HelpKind, optionally carrying choices, each marked correct
 * and given a rationale.
 */
namespace GalbeDor;

using System.Text.Json.Serialization;

public record Choice(
    string Id,
    string Text,
    bool Correct,
    string Rationale,
    string? Mistake = null);

/// <summary>
/// Free is left out of written JSON while null.
/// </summary>
public record HelpAsset(
    string Id,
    HelpKind Kind,
    string Text,
    string[] Exposes,
    Choice[]? Choices = null,
    bool Reviewed = false,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Free = null);
