/*
 * Positional records for catalogue entries, their optional lexical details, and target references
 * with default settings.
 */
namespace GalbeDor;

/// <summary>
/// The last six members default to null, and record equality compares the array members by
/// reference, not by contents.
/// </summary>
public record CatalogueRecord(
    string Id,
    int Version,
    int ScopeVersion,
    RecordKind Kind,
    string Title,
    string Summary,
    string[] Tags,
    string[] Related,
    string[] Examples,
    string Caution,
    SourceRef[] Sources,
    ReviewStatus Status,
    ReviewRecord Review,
    string? Body = null,
    string? Collection = null,
    string? Supersedes = null,
    string[]? Prerequisites = null,
    string[]? Aliases = null,
    LexicalInfo? Lexical = null);

/// <summary>
/// Reached through CatalogueRecord.Lexical; only its three array members may be null.
/// </summary>
public record LexicalInfo(
    string Lemma,
    string Sense,
    string PartOfSpeech,
    string Frame,
    string[]? Collocations,
    string Register,
    string UsefulnessTier,
    string[]? Topics,
    string[]? Confusions);

/// <summary>
/// Only Id is required, so new TargetRef(id) gets scope version 1 and the Production channel.
/// </summary>
public record TargetRef(
    string Id,
    int ScopeVersion = 1,
    string Facet = "application",
    EvidenceChannel Channel = EvidenceChannel.Production,
    string Elicitation = "prompted",
    string Pool = "direct",
    string Observable = "",
    string[]? Mistakes = null);
