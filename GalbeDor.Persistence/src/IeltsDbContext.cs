using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GalbeDor.Persistence;

/// <summary>One learner profile. SettingsJson is stored in the Kind column, Revision in PartitionKey.</summary>
public class IeltsProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string SettingsJson { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; }
    public long Revision { get; set; }
}

/// <summary>One opened practice task with its item, draft answers and selection record.</summary>
public class IeltsTask
{
    public Guid Id { get; set; }
    public Guid ProfileId { get; set; }
    public string SessionId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemJson { get; set; } = "{}";
    public string DraftJson { get; set; } = "{}";
    public string SelectionJson { get; set; } = "null";
    public string State { get; set; } = "attempt";
    public string Mode { get; set; } = "daily";
    public string? FormId { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
    public long Revision { get; set; }
}

/// <summary>One entry of a profile's event log; Sequence orders the log.</summary>
public class IeltsEvent
{
    public long Sequence { get; set; }
    public string Id { get; set; } = "";
    public Guid ProfileId { get; set; }
    public string Kind { get; set; } = "";
    public string Payload { get; set; } = "{}";
    public DateTimeOffset At { get; set; }
}

/// <summary>One version of a curriculum record, item or form.</summary>
public class IeltsContent
{
    public string Key { get; set; } = "";
    public string Id { get; set; } = "";
    public int Version { get; set; }
    public string Kind { get; set; } = "";
    public string Json { get; set; } = "{}";
    public string Hash { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>The stored result of one idempotent operation, keyed by its operation id.</summary>
public class IeltsOperation
{
    public string Id { get; set; } = "";
    public Guid ProfileId { get; set; }
    public string Hash { get; set; } = "";
    public string ResultJson { get; set; } = "{}";
    public DateTimeOffset At { get; set; }
}

/// <summary>A named snapshot of a profile's plan.</summary>
public class IeltsCheckpoint
{
    public Guid Id { get; set; }
    public Guid ProfileId { get; set; }
    public string Name { get; set; } = "";
    public string Json { get; set; } = "{}";
    public DateTimeOffset At { get; set; }
}

/// <summary>The model both migrations create: tables, columns, keys and indexes of IeltsSchemaV1 and V2.</summary>
public static class IeltsModel
{
    // Timestamps are stored as Unix milliseconds.
    static readonly ValueConverter<DateTimeOffset, long> UnixMs = new(v => v.ToUnixTimeMilliseconds(), v => DateTimeOffset.FromUnixTimeMilliseconds(v));

    /// <summary>
    /// Column names here often differ from property names and must match what the migrations
    /// created. Changing a HasColumnName mapping without a matching migration breaks reads and
    /// writes.
    /// </summary>
    public static void Configure(ModelBuilder b)
    {
        b.Entity<IeltsProfile>(e =>
        {
            e.ToTable("IeltsProfiles");
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).HasMaxLength(450).IsRequired();
            e.Property(x => x.SettingsJson).HasColumnName("Kind").HasMaxLength(120).IsRequired();
            e.Property(x => x.OwnerId).IsRequired();
            e.Property(x => x.Revision).HasColumnName("PartitionKey");
            // Stored as Unix milliseconds, so sub-millisecond ticks are dropped and values read
            // back with offset zero. For example, 10:00 at +02:00 returns as 08:00 at +00:00.
            e.Property(x => x.CreatedAt).HasColumnName("StartedAt").HasConversion(UnixMs);
            e.HasIndex(x => x.OwnerId).HasDatabaseName("IX_IeltsProfiles_OwnerId");
        });
        b.Entity<IeltsContent>(e =>
        {
            e.ToTable("IeltsContent");
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(210);
            e.Property(x => x.Kind).HasColumnName("Type").HasMaxLength(180).IsRequired();
            e.Property(x => x.Id).HasMaxLength(40).IsRequired();
            e.Property(x => x.Json).HasColumnName("Payload").IsRequired();
            e.Property(x => x.Hash).HasColumnName("ContentHash").HasMaxLength(64).IsRequired();
            e.Property(x => x.Status).HasColumnName("Lifecycle").HasMaxLength(30).IsRequired();
            // At most one row per Id and Version pair; a second row for the same version fails to
            // insert. Key stays the primary key.
            e.HasIndex(x => new { x.Id, x.Version }).IsUnique().HasDatabaseName("IX_IeltsContent_Id_Version");
        });
        b.Entity<IeltsOperation>(e =>
        {
            e.ToTable("IeltsOperations");
            // The operation id is the primary key, so a second insert with the same id fails at
            // SaveChanges. BeginAi turns that DbUpdateException into a conflict.
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasMaxLength(180);
            e.Property(x => x.Hash).HasColumnName("Command").HasMaxLength(64).IsRequired();
            e.Property(x => x.ResultJson).HasColumnName("Payload").IsRequired();
            e.Property(x => x.At).HasColumnName("ReceiveSequence").HasConversion(UnixMs);
            // This is an index only, with no foreign key, so deleting a profile leaves its
            // operation rows in place.
            e.HasIndex(x => x.ProfileId).HasDatabaseName("IX_IeltsOperations_ProfileId");
        });
        b.Entity<IeltsTask>(e =>
        {
            e.ToTable("IeltsTasks");
            e.HasKey(x => x.Id);
            e.Property(x => x.ItemId).HasColumnName("TaskType").HasMaxLength(100).IsRequired();
            e.Property(x => x.SessionId).HasColumnName("TaskVersion").HasMaxLength(180).IsRequired();
            e.Property(x => x.State).IsRequired();
            e.Property(x => x.ItemJson).HasColumnName("Content").IsRequired();
            e.Property(x => x.DraftJson).HasColumnName("Submission").IsRequired();
            e.Property(x => x.Mode).HasMaxLength(30).IsRequired();
            e.Property(x => x.SelectionJson).HasColumnName("OrdinalKind").HasMaxLength(30).IsRequired();
            e.Property(x => x.FormId).HasColumnName("Phase").HasMaxLength(180);
            e.Property(x => x.OpenedAt).HasColumnName("TimeLimitSeconds").HasConversion(UnixMs);
            e.Property(x => x.Revision).HasColumnName("PartitionKey");
            // Deleting a profile cascades to its tasks, and likewise to its events and checkpoints
            // below.
            e.HasOne<IeltsProfile>().WithMany().HasForeignKey(x => x.ProfileId).OnDelete(DeleteBehavior.Cascade).HasConstraintName("FK_IeltsTasks_IeltsProfiles_ProfileId");
            e.HasIndex(x => new { x.ProfileId, x.State }).HasDatabaseName("IX_IeltsTasks_ProfileId_State");
        });
        b.Entity<IeltsEvent>(e =>
        {
            e.ToTable("IeltsEvents");
            e.HasKey(x => x.Sequence);
            // SQLite AUTOINCREMENT never reuses a sequence number, even after deletes, so Sequence
            // keeps insertion order across the whole table.
            e.Property(x => x.Sequence).ValueGeneratedOnAdd().HasAnnotation("Sqlite:Autoincrement", true);
            e.Property(x => x.Id).HasMaxLength(180).IsRequired();
            e.Property(x => x.Kind).HasMaxLength(60).IsRequired();
            e.Property(x => x.Payload).HasColumnName("Body").IsRequired();
            e.Property(x => x.At).HasColumnName("ReceiveSequence").HasConversion(UnixMs);
            e.HasOne<IeltsProfile>().WithMany().HasForeignKey(x => x.ProfileId).OnDelete(DeleteBehavior.Cascade).HasConstraintName("FK_IeltsEvents_IeltsProfiles_ProfileId");
            // Event ids are unique across all profiles, not per profile; summary ids include the
            // profile id.
            e.HasIndex(x => x.Id).IsUnique().HasDatabaseName("IX_IeltsEvents_Id");
            e.HasIndex(x => new { x.ProfileId, x.Sequence }).HasDatabaseName("IX_IeltsEvents_ProfileId_Sequence");
            // Serves per-kind scans in sequence order, such as the session-ended and
            // conversation-summary lookups.
            e.HasIndex(x => new { x.ProfileId, x.Kind, x.Sequence }).HasDatabaseName("IX_IeltsEvents_ProfileId_Kind_Sequence");
        });
        b.Entity<IeltsCheckpoint>(e =>
        {
            e.ToTable("IeltsCheckpoints");
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).HasColumnName("FoldName").HasMaxLength(120).IsRequired();
            e.Property(x => x.Json).HasColumnName("State").IsRequired();
            e.Property(x => x.At).HasConversion(UnixMs);
            e.HasOne<IeltsProfile>().WithMany().HasForeignKey(x => x.ProfileId).OnDelete(DeleteBehavior.Cascade).HasConstraintName("FK_IeltsCheckpoints_IeltsProfiles_ProfileId");
            e.HasIndex(x => x.ProfileId).HasDatabaseName("IX_IeltsCheckpoints_ProfileId");
        });
    }
}

/// <summary>The app's SQLite database; its model is IeltsModel and its schema the two migrations.</summary>
public class IeltsDbContext(DbContextOptions<IeltsDbContext> options) : DbContext(options), IIeltsDataContext
{
    public DbSet<IeltsProfile> IeltsProfiles => Set<IeltsProfile>();
    public DbSet<IeltsTask> IeltsTasks => Set<IeltsTask>();
    public DbSet<IeltsEvent> IeltsEvents => Set<IeltsEvent>();
    public DbSet<IeltsContent> IeltsContent => Set<IeltsContent>();
    public DbSet<IeltsOperation> IeltsOperations => Set<IeltsOperation>();
    public DbSet<IeltsCheckpoint> IeltsCheckpoints => Set<IeltsCheckpoint>();

    /// <summary>
    /// The whole model comes from IeltsModel; entity configuration belongs there, not here.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => IeltsModel.Configure(modelBuilder);
}
