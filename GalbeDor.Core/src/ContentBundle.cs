/*
 * Immutable records carry a content bundle (catalogue records, questions, checkpoint forms and an
 * optional ledger patch of per-target operations) and a profile configuration package, each with a
 * schema version and compared by value.
 */
namespace GalbeDor;

/// <summary>
/// Type defaults to "curriculum-batch"; Route and LedgerPatch default to null when omitted.
/// </summary>
public record ContentBundle(int SchemaVersion, string Id, int Version, string BaseHash, CatalogueRecord[] Records, Question[] Items, CheckpointForm[] Forms, string Type = "curriculum-batch", string? Route = null, LedgerPatch? LedgerPatch = null);
public record LedgerPatch(int SchemaVersion, string Type, string Id, string LedgerId, string BaseHash, LedgerOperation[] Operations);
public record LedgerOperation(string Operation, string TargetId, int ExpectedVersion, int ExpectedScopeVersion, CatalogueRecord Proposed, string MigrationEffect, string Reason);
public record ConfigurationPackage(int SchemaVersion, string Type, string OperationId, Guid ProfileId, long ExpectedRevision, ProfileSettings Settings);
