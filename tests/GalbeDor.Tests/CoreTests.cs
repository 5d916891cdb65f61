/*
 * Unit tests of the learning core against the packaged seed curriculum. They cover content and
 * taxonomy validation, objective marking and feedback, how help exposure changes a score, rubric
 * parts that stay pending, review scheduling intervals, and the reports built from evidence.
 * Answer builds one attempt on an item's first part and marks it with
 * AssessmentEngine.GradeObjective. Evidence turns such pairs into observations through
 * AssessmentEngine.Observe, so the scheduler and report tests start from the same records the
 * marking produces. All times are offsets from one fixed UTC instant, which keeps due dates exact.
 */
using GalbeDor;
using Xunit;

namespace GalbeDor.Tests;

public class CoreTests
{
    /// <summary>
    /// Loaded once and shared by every test; tests that need broken content derive a copy with
    /// 'with' instead of changing this one.
    /// </summary>
    static readonly ContentBundle Curriculum = SeedCatalogue.Load();
    static readonly DateTimeOffset Day0 = new(2026, 11, 2, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Single throws if the id is absent or appears twice, so a renamed seed item fails the test at
    /// once.
    /// </summary>
    static Question Item(string id) => Curriculum.Items.Single(q => q.Id == id);

    // One submitted attempt on the item's first part, marked by the answer key, as the service does.
    static (Attempt Attempt, Assessment Assessment) Answer(Question q, string text, DateTimeOffset at, LearningMode mode = LearningMode.Daily)
    {
        var answers = new[] { new SubmittedAnswer(q.Parts[0].Id, text, at) };
        // The session id and day key come from the answer time, so answers given on different days
        // land on different days.
        var attempt = new Attempt(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString(), "s-" + at.ToString("yyyyMMdd"), q, answers, [], at, at.ToString("yyyy-MM-dd"), mode, []);
        return (attempt, new Assessment(attempt.Id, 1, AssessmentEngine.GradeObjective(q, answers), "reviewed-item-key", at));
    }

    /// <summary>
    /// Flattens the observations of every pair, in the order the pairs are given.
    /// </summary>
    static Evidence[] Evidence(params (Attempt Attempt, Assessment Assessment)[] done) => done.SelectMany(d => AssessmentEngine.Observe(d.Attempt, d.Assessment)).ToArray();

    [Fact]
    public void PackagedCurriculumLoadsAndValidates()
    {
        Assert.NotEmpty(Curriculum.Items);
        Assert.Empty(ContentValidator.Validate(Curriculum, false));
        Assert.Empty(CurriculumTaxonomy.Validate(CurriculumTaxonomy.Build(Curriculum), Curriculum));
        // Makes sure the catalogue still carries at least one rubric-graded part.
        Assert.Contains(Curriculum.Items, q => q.Parts.Any(p => p.GradingMode == "rubric"));
    }

    [Fact]
    public void BrokenContentIsReportedNotThrown()
    {
        var q = Item("grammar.agreement.1");
        var part = q.Parts[0];
        var unit = part.Units[0];
        // A null key beside a free hint on the same unit.
        var broken = q with { Parts = [part with { Units = [unit with { AcceptedAnswers = [.. unit.AcceptedAnswers, null!] }],
            Help = [.. part.Help, new HelpAsset("h-free", HelpKind.Hint, "Look at the head of the subject.", [unit.Id], Reviewed: true, Free: true)] }] };
        // Only the item with the same id is swapped, so the expected error can come only from the
        // broken copy.
        var errors = ContentValidator.Validate(Curriculum with { Items = [.. Curriculum.Items.Select(x => x.Id == q.Id ? broken : x)] });
        Assert.Contains(q.Id + ".u1: empty accepted answers are not answer keys.", errors);

        var taxonomy = CurriculumTaxonomy.Build(Curriculum);
        // Only the first term loses its label; validation must report this as a message rather
        // than throw.
        var unlabelled = taxonomy with { Terms = [taxonomy.Terms[0] with { Label = null! }, .. taxonomy.Terms[1..]] };
        Assert.Contains(taxonomy.Terms[0].Id + ": label, kind and description required.", CurriculumTaxonomy.Validate(unlabelled, Curriculum));
    }

    [Fact]
    public void ObjectiveAnswersAreMarkedAndExplained()
    {
        var q = Item("grammar.agreement.1");
        var right = Answer(q, "is", Day0);
        var wrong = Answer(q, "are", Day0);
        Assert.Equal(1, right.Assessment.Units.Single().Quality);
        Assert.Equal(0, wrong.Assessment.Units.Single().Quality);
        Assert.NotEmpty(wrong.Assessment.Units.Single().Mistakes);
        // A fully correct answer on this single-unit item scores quality 5.
        Assert.Equal(5, AssessmentEngine.Score(q, right.Assessment.Units, []).Quality);

        var feedback = AnswerFeedback.For(q, q.Parts[0], wrong.Attempt.Id, "are", wrong.Assessment.Units, null);
        Assert.NotEqual(AnswerFeedback.For(q, q.Parts[0], right.Attempt.Id, "is", right.Assessment.Units, null).Verdict, feedback.Verdict);
    }

    [Fact]
    public void ChoicesHelpCapsAndStudyHelpLeavesTheScoreOpen()
    {
        var q = Item("grammar.agreement.1");
        var right = Answer(q, "is", Day0);
        var units = q.Parts[0].Units.Select(u => u.Id).ToArray();
        // With choices help shown on every unit, the same correct answer earns 4. With study help
        // the score stays incomplete, with a maximum of 0.
        Assert.Equal(4, AssessmentEngine.Score(q, right.Assessment.Units, [new Exposure("six", HelpKind.Choices, units, Day0)]).Earned);
        var study = AssessmentEngine.Score(q, right.Assessment.Units, [new Exposure("study", HelpKind.Study, units, Day0)]);
        Assert.Equal((false, 0d), (study.Complete, study.Maximum));
    }

    [Fact]
    public void RubricPartsStayPendingUntilJudged()
    {
        var q = Item("passive.report.1");
        // p1 has an objective key and is accepted; p2 is free text and stays pending until it is
        // judged.
        var judged = AssessmentEngine.GradeObjective(q, [new SubmittedAnswer("p1", "was opened", Day0), new SubmittedAnswer("p2", "The bridge was built in 1990.", Day0)]);
        Assert.Equal("accepted", judged.Single(u => u.UnitId == "u1").State);
        Assert.Equal("pending", judged.Single(u => u.UnitId == "u2").State);
    }

    [Fact]
    public void ReviewsFollowThePolicyIntervals()
    {
        var q = Item("grammar.agreement.1");
        var key = q.Parts[0].Units[0].Targets[0].Id;
        // Replays all the evidence given and picks the state of the first unit's first target.
        ReviewState After(params (Attempt, Assessment)[] done) => ReviewScheduler.Replay(Evidence(done)).Values.Single(s => s.TargetId == key);

        var first = After(Answer(q, "is", Day0));
        // After one success the target sits at stage 0 and falls due 3 days later, with no repair.
        Assert.Equal((0, Day0.AddDays(3), false), (first.Stage, first.Due, first.RepairDue));

        // Three successes on separate due days promote to the next interval.
        var promoted = After(Answer(q, "is", Day0), Answer(q, "is", Day0.AddDays(3)), Answer(q, "is", Day0.AddDays(6)), Answer(q, "is", Day0.AddDays(9)));
        // Answers on days 0, 3, 6 and 9 give three on-time successes after the first. Stage 1 then
        // falls due on day 16, which is 7 days after the last answer.
        Assert.Equal((1, Day0.AddDays(16)), (promoted.Stage, promoted.Due));

        // A failed review comes back after the failed-review delay with a repair due.
        var failed = After(Answer(q, "is", Day0), Answer(q, "are", Day0.AddDays(3)));
        // The failure on day 3 reschedules the target to day 4, one day later, and sets a repair.
        Assert.Equal((Day0.AddDays(4), true), (failed.Due, failed.RepairDue));
        // An early success changes nothing.
        Assert.Equal(first.Due, After(Answer(q, "is", Day0), Answer(q, "is", Day0.AddDays(1))).Due);
    }

    [Fact]
    public void ReportsAreBuiltFromEvidence()
    {
        // Items alternate with i: i = 0, 2 and 4 answer the agreement item, and i = 1, 3 and 5
        // answer the participate item. i = 0 and i = 3 give 'wrong', so two of the six answers
        // miss, one per item, across days 0 to 5.
        var done = Enumerable.Range(0, 6).Select(i => Answer(Item(i % 2 == 0 ? "grammar.agreement.1" : "lexical.participate.1"), i % 3 == 0 ? "wrong" : i % 2 == 0 ? "is" : "participated", Day0.AddDays(i))).ToArray();
        var evidence = Evidence(done);
        var now = Day0.AddDays(7);
        var input = new LearnerReportInput(evidence, done.Select(d => d.Attempt).ToArray(), done.Select(d => d.Assessment).ToArray(), Curriculum.Records, Curriculum.Items, [], Curriculum.BaseHash, "UTC", true);

        var stats = Statistics.Report(evidence, new ReportFilter(), now);
        Assert.NotEmpty(stats.Targets);
        var report = LearnerReport.Build(input, new LearnerReportFilter(), now);
        // The Markdown rendering must carry at least one heading.
        Assert.Contains("##", LearnerReport.Markdown(report));
        // Six answers on six days, two of them wrong.
        Assert.Equal(6, ReportReadiness.Build(input, now).Levels[0].Days.Sum(d => d.Answers));
        var analytics = LearningAnalytics.Build(input.Attempts, input.Assessments, Curriculum.Records, now).Summary;
        // Six opportunities and two errors, matching the two wrong answers.
        Assert.Equal((6, 2), (analytics.Opportunities, analytics.Errors));
        var review = ReviewReportBuilder.Build([], ReviewScheduler.Replay(evidence), now, IeltsLearningPolicy.Describe(), false, 0);
        // The review report records the hash of the policy it was built with.
        Assert.Equal(IeltsLearningPolicy.Describe().Hash, review.PolicyHash);
        // Two days after the last review fell due, every due review is overdue past a day.
        var reviews = ReviewScheduler.Replay(evidence);
        var late = ReviewReportBuilder.Build([], reviews, reviews.Values.Max(r => r.Due).AddDays(2), IeltsLearningPolicy.Describe(), false, 0).Backlog;
        // Both counts must equal the number of tracked targets.
        Assert.Equal((reviews.Count, reviews.Count), (late.DueNow, late.OverduePastDay));
        // A target the catalogue has no title for is named by its id.
        var untitled = WeaknessProfile.Build(stats, reviews, (_, _) => null, now).Weaknesses;
        Assert.NotEmpty(untitled);
        Assert.All(untitled, w => Assert.Equal(w.TargetId, w.Title));
    }
}
