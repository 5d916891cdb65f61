/*
 * Immutable record of a titled, versioned form listing item ids, with a default of 20 minutes.
 */
namespace GalbeDor;

public record CheckpointForm(string Id, int Version, string Title, string[] ItemIds, int Minutes = 20);
