using System.Text.Json;
using System.Text.Json.Nodes;
using GalbeDor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// The content of a stored version without its identity: the JSON with id, version and status
    /// removed, hashed with its kind. Equal fingerprints under different ids are the same content.
    /// </summary>
    private static string Fingerprint(IeltsContent row)
    {
        var node = JsonNode.Parse(row.Json);
        if (node is JsonObject obj) { obj.Remove("id"); obj.Remove("version"); obj.Remove("status"); }
        return Wire.Hash(row.Kind + ":" + node?.ToJsonString(Wire.Json));
    }

    /// <summary>
    /// Checks what a backup saved besides its curriculum: the profile settings, each task's saved
    /// answers, the assistance and timings of its attempts, its help, notes and conversations.
    /// Returns the first failure's message, or null when the backup is consistent.
    /// </summary>
    private static string? ValidateBackup(ProfileBackup backup)
    {
        try
        {
            var checkpoints = backup.Checkpoints.Select(c => c.Id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            ValidateBackupSettings(Wire.Decode<ProfileSettings>(backup.Profile.SettingsJson), checkpoints);
            var tasks = backup.Tasks.ToDictionary(t => t.Id.ToString(), StringComparer.OrdinalIgnoreCase);
            foreach (var t in backup.Tasks)
                ValidateBackupAnswers(Wire.Decode<Dictionary<string, string>>(t.DraftJson), Wire.Decode<Question>(t.ItemJson));
            foreach (var e in backup.Events)
                switch (e.Kind)
                {
                    case "submitted":
                        var attempt = Wire.Decode<Attempt>(e.Payload);
                        if (!FiniteNonnegative(attempt.ActiveSeconds, attempt.HelpSeconds, attempt.ServiceSeconds, attempt.InterruptedSeconds))
                            return "Saved attempt timings are out of range.";
                        foreach (var exposure in attempt.Exposures ?? []) ValidateBackupExposure(exposure, attempt.Question);
                        break;
                    case "help":
                        var help = Wire.Decode<HelpDelivery>(e.Payload);
                        if (!tasks.TryGetValue(help.TaskId, out var task)) return "Saved assistance references unknown tasks.";
                        ValidateBackupExposure(help.Exposure, Wire.Decode<Question>(task.ItemJson));
                        break;
                    case "learning-note":
                        var note = Wire.Decode<LearningNote>(e.Payload);
                        if (note.TargetId is not null && !BackupTargetExists(backup, note.TargetId, note.ScopeVersion))
                            return "Saved notes reference unknown curriculum targets.";
                        break;
                    case "conversation":
                        if (!BackupConversationExists(Wire.Decode<ConversationMessage>(e.Payload).ConversationId, tasks))
                            return "Saved conversations reference unknown tasks.";
                        break;
                }
            return null;
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or TimeZoneNotFoundException or InvalidTimeZoneException)
        { return e.Message; }
    }
}

/// <summary>Fixed bounds of the product's stored records.</summary>
public static class IeltsProductBounds
{
    /// <summary>Protocol of a stored AI spending ledger.</summary>
    public const string AiSpendSchema = "ielts.ai-spend.v1";

    /// <summary>
    /// How long a reservation may stay pending before it counts as expired, and how far back an
    /// owner's session reaches.
    /// </summary>
    public static readonly TimeSpan AiPendingLease = TimeSpan.FromHours(1);
}

public static class AiSpendLedgerRules
{
    extension(AiSpendLedger ledger)
    {
        /// <summary>
        /// Reservations still pending after their lease become "expired". They keep their amount:
        /// the provider may have charged them, so unknown usage retains its reservation.
        /// </summary>
        public AiSpendLedger Settle(DateTimeOffset now) => ledger with
        {
            Reservations = [.. ledger.Reservations.Select(r => r.State == "reserved" && r.At + IeltsProductBounds.AiPendingLease <= now
                ? r with { State = "expired" } : r)]
        };

        /// <summary>
        /// Reserves an amount for one call. Refused (false) when the ledger is frozen, or when the
        /// call would pass the period's amount or call limit, or the owner's session limits; the
        /// session is the owner's reservations of the last lease.
        /// </summary>
        public bool Add(decimal amount, string model, DateTimeOffset now, decimal monthlyLimit, int maxCalls, TimeSpan lease,
            decimal sessionLimit, int sessionCalls, string owner, out AiSpendLedger? ready, out string? id)
        {
            ready = null; id = null;
            var session = ledger.Reservations.Where(r => r.Owner == owner && r.At > now - lease).ToArray();
            if (ledger.Frozen || ledger.Reservations.Sum(r => r.Amount) + amount > monthlyLimit || ledger.Reservations.Length >= maxCalls ||
                session.Sum(r => r.Amount) + amount > sessionLimit || session.Length >= sessionCalls)
                return false;
            id = Guid.NewGuid().ToString("N");
            ready = ledger with { Reservations = [.. ledger.Reservations, new AiSpendReservation(id, model, owner, now, amount)] };
            return true;
        }
    }
}

public static class IeltsDataContextTracking
{
    extension(IIeltsDataContext context)
    {
        /// <summary>The change tracker of the DbContext behind the contract.</summary>
        public ChangeTracker ChangeTracker => ((DbContext)context).ChangeTracker;
    }
}
