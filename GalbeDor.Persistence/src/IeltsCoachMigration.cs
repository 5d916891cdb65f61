/*
 * Registers the second EF Core migration for IeltsDbContext, which delegates its schema steps to
 * IeltsSchemaV2.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalbeDor.Persistence;

/// <summary>
/// Its migration id sorts after the one on IeltsInitial, so EF Core applies this migration second
/// and reverts it first.
/// </summary>
[DbContext(typeof(IeltsDbContext))]
[Migration("20261031233000_IeltsCoach")]
public sealed class IeltsCoachMigration : Migration
{
    protected override void Up(MigrationBuilder m) => IeltsSchemaV2.Up(m);
    protected override void Down(MigrationBuilder m) => IeltsSchemaV2.Down(m);
    protected override void BuildTargetModel(ModelBuilder b) => IeltsModel.Configure(b);
}
