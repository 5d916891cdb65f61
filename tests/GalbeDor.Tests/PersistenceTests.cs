using System.Text.Json;
using GalbeDor.Persistence;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GalbeDor.Tests;

/// <summary>IeltsService on a real SQLite file, as the host joins it.</summary>
public class PersistenceTests
{
    static readonly Actor Owner = new("local-owner", true, true, true, []);

    static async Task<IeltsService> Store(string? file = null)
    {
        file ??= Path.Combine(Directory.CreateTempSubdirectory("ielts").FullName, "profiles.sqlite3");
        var db = new IeltsDbContext(new DbContextOptionsBuilder<IeltsDbContext>().UseSqlite("Data Source=" + file).Options);
        await db.Database.MigrateAsync();
        var service = new IeltsService(db, TimeProvider.System);
        await service.SeedContentAsync(SeedCatalogue.Load());
        return service;
    }

    static Command Cmd(long revision, string action, object payload) => new(Guid.NewGuid().ToString(), revision, action, JsonSerializer.Serialize(payload, Wire.Json));

    [Fact]
    public async Task MigrationsApplyAndSeedingTwiceAddsNothing()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("ielts").FullName, "profiles.sqlite3");
        var service = await Store(file);
        Assert.Equal(SeedCatalogue.Load().Items.Length, (await service.Content()).Items.Length);
        var again = await service.SeedContentAsync(SeedCatalogue.Load());
        Assert.Equal((true, 0), (again.Applied, again.Added));
        await Store(file);
    }

    [Fact]
    public async Task ProfilesAreCreatedOnceAndReadBack()
    {
        var service = await Store();
        var operation = Guid.NewGuid().ToString();
        var created = await service.CreateProfile(Owner, " Ada ", operationId: operation);
        var replayed = await service.CreateProfile(Owner, " Ada ", operationId: operation);
        Assert.Equal(created.Id, replayed.Id);
        Assert.Single(await service.Profiles(Owner));
        Assert.Equal("Ada", (await service.Read(Owner, created.Id)).Profile.Name);
        Assert.Null(await service.Read(new Actor("someone-else", false, false, false, []), created.Id));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateProfile(Owner, "  "));
    }

    [Fact]
    public async Task PracticeRecordsAssessmentsAndEvidence()
    {
        var service = await Store();
        var profile = await service.CreateProfile(Owner, "Ada");
        async Task<Guid> Answer(string item, string text)
        {
            var opened = await service.Apply(profile.Id, Owner, Cmd((await service.Read(Owner, profile.Id)).Profile.Revision, "open-task", new { mode = "focused", itemId = item }), default);
            Assert.True(opened.Ok, opened.Error);
            var task = opened.Value.TaskId!.Value;
            var revision = (await service.Read(Owner, profile.Id)).Profile.Revision;
            Assert.True((await service.Apply(profile.Id, Owner, Cmd(revision, "draft", new { taskId = task, revision = 0, answers = new { p1 = "x" } }), default)).Ok);
            var submitted = await service.Apply(profile.Id, Owner, Cmd(revision + 1, "submit", new { taskId = task, answers = new { p1 = text }, activeSeconds = 20 }), default);
            Assert.True(submitted.Ok, submitted.Error);
            Assert.Equal(revision + 2, submitted.Value.Revision);
            return task;
        }
        await Answer("grammar.agreement.1", "is");
        await Answer("lexical.participate.1", "joined");

        var state = await service.Read(Owner, profile.Id);
        Assert.Equal(2, state.Attempts.Length);
        Assert.Equal([1d, 0d], state.Assessments.Select(a => a.Units.Single().Quality!.Value).ToArray());
        Assert.Contains(state.Evidence, e => e.TargetId == "core.rule.subject-verb-agreement" && e.Quality == 1);

        var stale = await service.Apply(profile.Id, Owner, Cmd(0, "note", "late"), default);
        Assert.Equal("conflict", stale.Code);
    }

    [Fact]
    public async Task BackupRestoresUnderANewName()
    {
        var service = await Store();
        var profile = await service.CreateProfile(Owner, "Ada");
        var opened = await service.Apply(profile.Id, Owner, Cmd(0, "open-task", new { mode = "daily", itemId = "grammar.agreement.1" }), default);
        await service.Apply(profile.Id, Owner, Cmd(1, "submit", new { taskId = opened.Value.TaskId, answers = new { p1 = "is" }, activeSeconds = 9 }), default);

        var backup = (await service.Backup(Owner, profile.Id))!;
        var restored = await service.RestoreAsync(backup, "Ada again", Owner, Guid.NewGuid().ToString());
        Assert.True(restored.Ok, restored.Error);
        Assert.Equal("Ada again", restored.Value.Name);
        Assert.Single((await service.Read(Owner, restored.Value.Id)).Attempts);

        var tampered = backup with { ContentVersions = [.. backup.ContentVersions!.Select((r, i) => i == 0 ? new IeltsContent { Key = r.Key, Id = r.Id, Version = r.Version, Kind = r.Kind, Json = r.Json + " ", Hash = r.Hash, Status = r.Status } : r)] };
        Assert.False((await service.RestoreAsync(tampered, "Forged", Owner, Guid.NewGuid().ToString())).Ok);
    }
}
