/*
 * Positional record for a taxonomy term with aliases, related terms, prerequisites and sources.
 */
namespace GalbeDor;

public record TaxonomyTerm(string Id, string Kind, string Label, string Description, string[] Aliases, string[] Related, string[] Prerequisites, SourceRef[] Sources);
