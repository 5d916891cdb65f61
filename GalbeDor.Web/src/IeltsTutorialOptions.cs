namespace GalbeDor.Web;

using System.Text.Json.Serialization;

/// <summary>Options for the tutorial board.</summary>
public sealed class IeltsTutorialOptions
{
    /// <summary>
    /// AddIelts registers these options without binding them. A host must bind this section itself
    /// for ShowAll to take effect.
    /// </summary>
    public const string SectionName = "Ielts:Tutorials";

    /// <summary>Show every note even when its version is not newer than the last one read on this device.</summary>
    public bool ShowAll { get; set; }
}

/// <summary>One of the practice surface's own tutorials as the board sees it: identity, version, and what it says.</summary>
public sealed record TutorialNote(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("page")] string Page,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("lines")] string[] Lines);
