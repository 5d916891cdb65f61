using Microsoft.EntityFrameworkCore.Migrations;

namespace GalbeDor.Persistence;

/// <summary>The event log gains a (profile, kind, sequence) index. Up creates exactly
/// that index and Down drops it.</summary>
public static class IeltsSchemaV2
{
    /// <summary>
    /// ProfileId and Kind lead, so a query filtering on both reads events already ordered by
    /// Sequence.
    /// </summary>
    public static void Up(MigrationBuilder m) => m.CreateIndex(
        "IX_IeltsEvents_ProfileId_Kind_Sequence", "IeltsEvents",
        new[] { "ProfileId", "Kind", "Sequence" });

    public static void Down(MigrationBuilder m) => m.DropIndex("IX_IeltsEvents_ProfileId_Kind_Sequence", "IeltsEvents");
}
