namespace GalbeDor;

/// <summary>A published or official source behind a preset value or above-floor claim.</summary>
public record SourceRef(
    string Title,
    string Url,
    string CheckedOn,
    string Context = "IELTS Academic, computer",
    string Status = "recheck-before-release");
