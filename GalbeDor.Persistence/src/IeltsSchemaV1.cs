/*
 * Creates and removes the database schema through the EF Core migration builder. IeltsProfiles is
 * the parent table, and IeltsTasks, IeltsEvents and IeltsCheckpoints each hold a cascading foreign
 * key to it. IeltsContent and IeltsOperations stand without foreign keys. Up builds every table
 * first and then the indexes. Down drops the tables in an order that removes each referencing
 * table before IeltsProfiles.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalbeDor.Persistence;

// Plain data-shape migration. It holds no behaviour.
public static class IeltsSchemaV1
{
    /// <summary>
    /// IeltsProfiles is created before the three tables whose foreign keys name it. Indexes come
    /// last because each one refers to a table that must already exist.
    /// </summary>
    public static void Up(MigrationBuilder m)
    {
        // StartedAt and PartitionKey are stored as plain 64-bit integers, so any conversion to
        // times or partitions happens outside the schema.
        m.CreateTable(
            name: "IeltsProfiles",
            columns: t => new
            {
                Id = t.Column<Guid>(nullable: false),
                Name = t.Column<string>(maxLength: 450, nullable: false),
                Kind = t.Column<string>(maxLength: 120, nullable: false),
                OwnerId = t.Column<string>(nullable: false),
                PartitionKey = t.Column<long>(nullable: false),
                StartedAt = t.Column<long>(nullable: false),
            },
            constraints: t => t.PrimaryKey("PK_IeltsProfiles", x => x.Id));

        // The primary key is the string Key. The unique index on Id and Version at the end of Up
        // lets one Id appear under several Versions, but never the same Version twice.
        m.CreateTable(
            name: "IeltsContent",
            columns: t => new
            {
                Key = t.Column<string>(maxLength: 210, nullable: false),
                Type = t.Column<string>(maxLength: 180, nullable: false),
                Version = t.Column<int>(nullable: false),
                Id = t.Column<string>(maxLength: 40, nullable: false),
                Payload = t.Column<string>(nullable: false),
                ContentHash = t.Column<string>(maxLength: 64, nullable: false),
                Lifecycle = t.Column<string>(maxLength: 30, nullable: false),
            },
            constraints: t => t.PrimaryKey("PK_IeltsContent", x => x.Key));

        // ProfileId here carries an index but no foreign key. Operation rows are not checked
        // against IeltsProfiles and are not removed when a profile is deleted.
        m.CreateTable(
            name: "IeltsOperations",
            columns: t => new
            {
                Id = t.Column<string>(maxLength: 180, nullable: false),
                ProfileId = t.Column<Guid>(nullable: false),
                Command = t.Column<string>(maxLength: 64, nullable: false),
                Payload = t.Column<string>(nullable: false),
                ReceiveSequence = t.Column<long>(nullable: false),
            },
            constraints: t => t.PrimaryKey("PK_IeltsOperations", x => x.Id));

        // Phase is the only nullable column in the whole schema. Every other column, here and in
        // the other tables, rejects null.
        m.CreateTable(
            name: "IeltsTasks",
            columns: t => new
            {
                Id = t.Column<Guid>(nullable: false),
                ProfileId = t.Column<Guid>(nullable: false),
                TaskType = t.Column<string>(maxLength: 100, nullable: false),
                TaskVersion = t.Column<string>(maxLength: 180, nullable: false),
                State = t.Column<string>(nullable: false),
                Content = t.Column<string>(nullable: false),
                Submission = t.Column<string>(nullable: false),
                Mode = t.Column<string>(maxLength: 30, nullable: false),
                OrdinalKind = t.Column<string>(maxLength: 30, nullable: false),
                Phase = t.Column<string>(maxLength: 180, nullable: true),
                TimeLimitSeconds = t.Column<long>(nullable: false),
                PartitionKey = t.Column<long>(nullable: false),
            },
            constraints: t =>
            {
                t.PrimaryKey("PK_IeltsTasks", x => x.Id);
                // Deleting a profile deletes all of its tasks with it.
                t.ForeignKey(
                    name: "FK_IeltsTasks_IeltsProfiles_ProfileId",
                    column: x => x.ProfileId,
                    principalTable: "IeltsProfiles",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Sequence is generated by the database: an autoincrement column on SQLite, or an identity
        // column starting at 1 and stepping by 1 on SQL Server.
        m.CreateTable(
            name: "IeltsEvents",
            columns: t => new
            {
                Sequence = t.Column<long>(nullable: false)
                    .Annotation("Sqlite:Autoincrement", true)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Id = t.Column<string>(maxLength: 180, nullable: false),
                ProfileId = t.Column<Guid>(nullable: false),
                Kind = t.Column<string>(maxLength: 60, nullable: false),
                Body = t.Column<string>(nullable: false),
                ReceiveSequence = t.Column<long>(nullable: false),
            },
            constraints: t =>
            {
                // The key is the generated Sequence, not the string Id. Id gets its own unique
                // index below.
                t.PrimaryKey("PK_IeltsEvents", x => x.Sequence);
                t.ForeignKey(
                    name: "FK_IeltsEvents_IeltsProfiles_ProfileId",
                    column: x => x.ProfileId,
                    principalTable: "IeltsProfiles",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        m.CreateTable(
            name: "IeltsCheckpoints",
            columns: t => new
            {
                Id = t.Column<Guid>(nullable: false),
                ProfileId = t.Column<Guid>(nullable: false),
                FoldName = t.Column<string>(maxLength: 120, nullable: false),
                State = t.Column<string>(nullable: false),
                At = t.Column<long>(nullable: false),
            },
            constraints: t =>
            {
                // As with tasks and events, deleting the owning profile removes its checkpoints.
                t.PrimaryKey("PK_IeltsCheckpoints", x => x.Id);
                t.ForeignKey(
                    name: "FK_IeltsCheckpoints_IeltsProfiles_ProfileId",
                    column: x => x.ProfileId,
                    principalTable: "IeltsProfiles",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        m.CreateIndex(name: "IX_IeltsProfiles_OwnerId", table: "IeltsProfiles", column: "OwnerId");
        m.CreateIndex(name: "IX_IeltsTasks_ProfileId_State", table: "IeltsTasks", columns: new[] { "ProfileId", "State" });
        // Because this index is unique, inserting a second event with an Id that is already stored
        // fails.
        m.CreateIndex(name: "IX_IeltsEvents_Id", table: "IeltsEvents", column: "Id", unique: true);
        // Leading with ProfileId and then Sequence serves queries that read one profile's events
        // in insertion order.
        m.CreateIndex(name: "IX_IeltsEvents_ProfileId_Sequence", table: "IeltsEvents", columns: new[] { "ProfileId", "Sequence" });
        m.CreateIndex(name: "IX_IeltsContent_Id_Version", table: "IeltsContent", columns: new[] { "Id", "Version" }, unique: true);
        m.CreateIndex(name: "IX_IeltsOperations_ProfileId", table: "IeltsOperations", column: "ProfileId");
        m.CreateIndex(name: "IX_IeltsCheckpoints_ProfileId", table: "IeltsCheckpoints", column: "ProfileId");
    }

    /// <summary>
    /// Tables are dropped one at a time in the listed order, and each table's indexes go with it.
    /// </summary>
    public static void Down(MigrationBuilder m)
    {
        // Checkpoints, events and tasks are dropped before profiles because their foreign keys
        // reference it. Operations and content have no foreign keys, so their place in the list is
        // free.
        foreach (string table in new[] { "IeltsCheckpoints", "IeltsEvents", "IeltsTasks", "IeltsOperations", "IeltsContent", "IeltsProfiles" })
        {
            m.DropTable(table);
        }
    }
}
