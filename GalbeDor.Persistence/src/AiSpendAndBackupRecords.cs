/*
 * Immutable records for AI spend reservations grouped into a per-period ledger, an import preview
 * sorting supplied items by outcome, and a full profile backup snapshot.
 */
namespace GalbeDor.Persistence;

public record AiSpendReservation(string Id,string Model,string Owner,DateTimeOffset At,decimal Amount,string State="reserved");
public record AiSpendLedger(string Period,AiSpendReservation[] Reservations,bool Frozen=false,string Protocol="ielts.ai-spend.v1");
public record ImportPreview(string CurrentHash,string SuppliedHash,string[] Additions,string[] Updates,string[] Identical,string[] Conflicts,string[] Errors,string[] Similar,bool CanApply,string[] Warnings=null);
/// <summary>
/// ContentVersions defaults to null when omitted, so readers must null-check it before iterating.
/// </summary>
public record ProfileBackup(int SchemaVersion,string Type,IeltsProfile Profile,IeltsEvent[] Events,IeltsTask[] Tasks,IeltsCheckpoint[] Checkpoints,ContentBundle Content,DateTimeOffset ExportedAt,IeltsContent[] ContentVersions=null);
