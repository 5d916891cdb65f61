/*
 * Holds an item count and the topics covered, for a coverage cell.
 */
namespace GalbeDor;

public record CoverageCell(int Items, string[] Topics);
