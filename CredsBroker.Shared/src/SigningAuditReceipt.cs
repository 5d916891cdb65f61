/*
 * Immutable record pairing two SHA-256 entry hash strings with a persistence-confirmed flag.
 */
namespace CredsBroker.Shared;

public sealed record SigningAuditReceipt(
    string IntentEntrySha256,
    string IssueEntrySha256,
    bool PersistenceConfirmed);
