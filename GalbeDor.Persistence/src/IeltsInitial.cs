/*
 * Declares the first EF Core migration, which delegates to IeltsSchemaV1, and the model snapshot.
 * Both migrations and the snapshot build their model through the same IeltsModel.Configure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalbeDor.Persistence;

[DbContext(typeof(IeltsDbContext))]
[Migration("20261031220000_IeltsInitial")]
public sealed class IeltsInitial : Migration
{
    protected override void Up(MigrationBuilder m) => IeltsSchemaV1.Up(m);
    protected override void Down(MigrationBuilder m) => IeltsSchemaV1.Down(m);
    protected override void BuildTargetModel(ModelBuilder b) => IeltsModel.Configure(b);
}

/// <summary>
/// EF Core compares this snapshot with the current model when it scaffolds the next migration.
/// </summary>
[DbContext(typeof(IeltsDbContext))]
public sealed class IeltsModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder b)
    {
        // Records the EF Core version in the snapshot model before the shared configuration runs.
        b.HasAnnotation("ProductVersion", "10.0.3");
        IeltsModel.Configure(b);
    }
}
