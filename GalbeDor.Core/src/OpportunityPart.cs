namespace GalbeDor;

/// <summary>A single item's envelope within a collection: the part id, its unit id, the span,
/// and an optional start position and length (null when unknown).</summary>
public record OpportunityPart(string PartId, string UnitId, string Span, int? Start, int? Length);
