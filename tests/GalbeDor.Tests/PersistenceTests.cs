using System.Text.Json;
using GalbeDor.Persistence;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GalbeDor.Tests;

/// <summary>IeltsService on a real SQLite file, as the host joins it.</summary>
public class PersistenceTests
{
    static readonly Actor Owner = new("local-owner", true, true, true, []);

    static readonly Actor Stranger = new("someone-else", false, false, false, []);

    // A clock that never moves, so every opening shares one time.
    sealed class Frozen : TimeProvider { public override DateTimeOffset GetUtcNow() => new(2026, 11, 2, 9, 0, 0, TimeSpan.Zero); }

    static IeltsDbContext Db(string file) => new(new DbContextOptionsBuilder<IeltsDbContext>().UseSqlite("Data Source=" + file).Options);

    static async Task<IeltsService> Store(string? file = null, TimeProvider? clock = null)
    {
        file ??= Path.Combine(Directory.CreateTempSubdirectory("ielts").FullName, "profiles.sqlite3");
        var db = Db(file);
        await db.Database.MigrateAsync();
        var service = new IeltsService(db, clock ?? TimeProvider.System);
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
        Assert.Null(await service.Read(Stranger, created.Id));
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

        // A later version of the answered item joins the curriculum, so the backup carries both.
        var curriculum = SeedCatalogue.Load();
        await service.SeedContentAsync(curriculum with { Items = [.. curriculum.Items.Where(q => q.Id == "grammar.agreement.1").Select(q => q with { Version = 2 })] });

        var backup = (await service.Backup(Owner, profile.Id))!;
        var restored = await service.RestoreAsync(backup, "Ada again", Owner, Guid.NewGuid().ToString());
        Assert.True(restored.Ok, restored.Error);
        Assert.Equal("Ada again", restored.Value.Name);
        Assert.Single((await service.Read(Owner, restored.Value.Id)).Attempts);

        var tampered = backup with { ContentVersions = [.. backup.ContentVersions!.Select((r, i) => i == 0 ? new IeltsContent { Key = r.Key, Id = r.Id, Version = r.Version, Kind = r.Kind, Json = r.Json + " ", Hash = r.Hash, Status = r.Status } : r)] };
        Assert.False((await service.RestoreAsync(tampered, "Forged", Owner, Guid.NewGuid().ToString())).Ok);
    }

    [Fact]
    public async Task AiWorkIsFinishedOnlyByThoseWithRightsOnTheProfile()
    {
        var service = await Store();
        var profile = await service.CreateProfile(Owner, "Ada");
        var operation = Guid.NewGuid().ToString();
        Assert.True((await service.BeginAi(Owner, profile.Id, operation, "assistant", "hash", "Why 'is'?")).Ok);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.FinishAi(Stranger, profile.Id, operation, "{}", "completed", "Another answer"));
        Assert.Equal("running", (await service.AiRequest(Owner, profile.Id, operation))!.State);
    }

    [Fact]
    public async Task EveryPageLeadsToTheOlderEntries()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("ielts").FullName, "profiles.sqlite3");
        var service = await Store(file, new Frozen());
        var profile = await service.CreateProfile(Owner, "Ada");
        foreach (var item in new[] { "grammar.agreement.1", "lexical.participate.1", "passive.report.1" })
            Assert.True((await service.Apply(profile.Id, Owner, Cmd((await service.Read(Owner, profile.Id)).Profile.Revision, "open-task", new { mode = "focused", itemId = item }), default)).Ok);
        // Three openings at one instant, two to a page.
        var decisions = 0; string? cursor = null;
        do
        {
            var page = (await service.GetSelectionLogAsync(Owner, profile.Id, cursor is null ? null : DateTimeOffset.Parse(cursor), 2, default))!;
            decisions += page.Items.Length; cursor = page.NextCursor;
        } while (cursor is not null);
        Assert.Equal(3, decisions);

        // Legacy chat rows of task A, and rows of task B that quote task A further in; a page of two.
        string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
        await using (var db = Db(file))
            foreach (var (task, text) in new[] { (a, "oldest"), (b, "b1"), (a, "newest"), (b, "b2") })
            {
                db.IeltsEvents.Add(new IeltsEvent { Id = Guid.NewGuid().ToString("N"), ProfileId = profile.Id, Kind = "chat", At = DateTimeOffset.UtcNow,
                    Payload = JsonSerializer.Serialize(new { taskId = task, text, about = new { taskId = a } }) });
                await db.SaveChangesAsync();
            }
        var messages = new List<string>(); long? before = null;
        do
        {
            var page = await service.Conversation(Owner, profile.Id, "task:" + a, before, 2);
            messages.AddRange(page.Items.Select(m => m.Text)); before = page.NextCursor;
        } while (before is not null);
        Assert.Equal(["newest", "oldest"], messages);
    }
}
