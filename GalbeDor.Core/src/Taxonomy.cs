/*
 * Positional records describing taxonomy targets and questions, a versioned snapshot bundling them
 * with terms and warnings, and a search result of catalogue targets and items.
 */
using System;

namespace GalbeDor;

public record TaxonomyTarget(
    string TargetId,
    int ScopeVersion,
    string Kind,
    string[] ParentIds,
    string[] Prerequisites,
    string[] RelatedIds,
    string[] SkillIds,
    string[] FacetIds);

public record TaxonomyPart(string PartId, string FamilyId);

public record TaxonomyQuestion(
    string ItemId,
    int ItemVersion,
    string[] FamilyIds,
    string FormatId,
    string TopicId,
    string DifficultyId,
    string[] SkillIds,
    TaxonomyPart[] Parts,
    string Role);

/// <summary>
/// Generated record equality compares these array members by reference, so snapshots with identical
/// contents in separate arrays are unequal.
/// </summary>
public record TaxonomySnapshot(
    string Version,
    TaxonomyTerm[] Terms,
    TaxonomyTarget[] Targets,
    TaxonomyQuestion[] Questions,
    string[] Warnings);

public record TaxonomySearchResult(string Version, CatalogueRecord[] Targets, Question[] Items);
