/*
 * Computes the practice statistics behind learner reports and trend comparisons from Evidence
 * records. Report keeps daily and focused evidence that AssessmentEngine.Eligible accepts, replays
 * the review schedule over it, applies a ReportFilter, then builds per-target rows from Index,
 * Broad and Wilson and per-word lexical rows from LexicalBlend. CompareCheckpoints and Compare
 * reduce two evidence sets to the strata they share, as keyed by Stratum, and compare equally
 * weighted stratum means. Compare adds a seeded session-cluster bootstrap interval when enough
 * sessions cover every shared stratum.
 */
namespace GalbeDor;

public static class Statistics
{
    /// <summary>
    /// Gives a score interval for the error rate errors/opportunities, clamped to 0 to 1. Counts
    /// outside 0 ≤ errors ≤ opportunities throw, and zero opportunities returns null instead of an
    /// interval. With 0 errors in 10, p is 0 but the centre is above 0, so the upper bound stays
    /// above 0 and the lower bound is held at 0 or more.
    /// </summary>
    public static Interval Wilson(int errors, int opportunities)
    {
        if (errors<0 || errors>opportunities || opportunities<0)throw new ArgumentOutOfRangeException(nameof(errors));
        if(opportunities==0)return null!;
        var p=(double)errors/opportunities;
        var n=1+3.8414588206941254/opportunities;
        var centre=(p+3.8414588206941254/(2*opportunities))/n;
        var margin=IeltsLearningPolicy.WilsonZ*Math.Sqrt(p*(1-p)/opportunities+3.8414588206941254/(4*opportunities*opportunities))/n;
        return new Interval(Math.Max(0,centre-margin),Math.Min(1,centre+margin),"95% Wilson; approximate independent-opportunity interval");
    }
    /// <summary>
    /// Returns 100 times the recency-weighted mean of Quality, where each item's weight halves
    /// every IndexHalfLifeDays of age. With half-life H, quality 1 today and quality 0 aged H days
    /// weigh 1 and 0.5, giving 100 × 1 / 1.5 ≈ 66.7. An empty sequence returns null, not 0.
    /// </summary>
    public static double? Index(IEnumerable<Evidence>evidence,DateTimeOffset now)
    {
        double denominator=0,numerator=0;
        foreach(var e in evidence)
        {
            // Evidence dated after now counts as age zero, so it never outweighs fresh evidence.
            var ageDays=Math.Max(0,(now-e.At).TotalDays);
            var weight=Math.Pow(2,-ageDays/IeltsLearningPolicy.IndexHalfLifeDays);
            numerator+=weight*e.Quality;denominator+=weight;
        }
        return denominator==0?null:100*numerator/denominator;
    }
    public static bool Broad(IEnumerable<Evidence>evidence)
    {
        // Materialised once because the three thresholds below each enumerate the data.
        var data=evidence.ToArray();
        return data.Length>=IeltsLearningPolicy.CoverageMinimumGroups
            && data.Select(e=>e.Context).Distinct().Count()>=IeltsLearningPolicy.CoverageMinimumContexts
            && data.Select(e=>e.LocalDay).Distinct().Count()>=IeltsLearningPolicy.CoverageMinimumDays;
    }
    public static double? LexicalBlend(IEnumerable<Evidence> direct,IEnumerable<Evidence> contextual,DateTimeOffset now)
    {
        var d=AssessmentEngine.Eligible(direct).Where(e=>e.Independent).ToArray();
        var x=AssessmentEngine.Eligible(contextual).Where(e=>e.Independent).ToArray();
        // Both pools together must share exactly one target, scope version, facet, channel and
        // elicitation. Mixed keys, two empty pools (zero keys) or either pool failing Broad return
        // null.
        if(d.Concat(x).Select(e=>(e.TargetId,e.ScopeVersion,e.Facet,e.Channel,e.Elicitation)).Distinct().Count()!=1
            || !Broad(d) || !Broad(x))return null;
        var directScore=Index(d,now);var direct70=directScore is null?null:IeltsLearningPolicy.LexicalDirectWeight*directScore;
        var contextScore=Index(x,now);var context30=contextScore is null?null:IeltsLearningPolicy.LexicalContextualWeight*contextScore;
        // Lifted nullable arithmetic: a null index in either pool makes the whole blend null.
        return direct70+context30;
    }
    /// <summary>
    /// A null filter field leaves that dimension unrestricted; From is inclusive and To exclusive,
    /// so adjacent ranges never share an item.
    /// </summary>
    public static Evidence[] Filter(IEnumerable<Evidence> source,ReportFilter f)=>source.Where(e=>(f.Target is null || e.TargetId==f.Target)
        && (f.Facet is null || e.Facet==f.Facet) && (f.Channel is null || e.Channel==f.Channel)
        && (f.Independent is null || e.Independent==f.Independent) && (f.From is null || e.At>=f.From)
        && (f.To is null || e.At<f.To) && (f.Difficulty is null || e.Difficulty==f.Difficulty)
        && (f.Pool is null || e.Pool==f.Pool) && (f.ScopeVersion is null || e.ScopeVersion==f.ScopeVersion)).ToArray();
    public static ReportSnapshot Report(IEnumerable<Evidence> source,ReportFilter filter,DateTimeOffset now,int pending=0)
    {
        var eligible=AssessmentEngine.Eligible(source.Where(e=>e.Mode is LearningMode.Daily or LearningMode.Focused));
        var retentionQualified=new HashSet<string>(StringComparer.Ordinal);
        // Replay gets the whole eligible set rather than the filtered one, so the IDs it leaves in
        // retentionQualified do not depend on the report filter.
        ReviewScheduler.Replay(eligible,retentionQualified);
        var scoped=Filter(eligible,filter);
        // One row per combination of these seven fields, so evidence never pools across Pool or
        // Independent.
        var targets=scoped.GroupBy(e=>(e.TargetId,e.ScopeVersion,e.Facet,e.Channel,e.Pool,e.Independent,e.Elicitation)).Select(g=>{
            // Counts items bearing any mistake code, not codes, so it never exceeds the group size
            // passed to Wilson.
            var mistakes=g.Count(e=>e.Mistakes.Length>0);
            var codes=g.SelectMany(e=>e.Mistakes).Distinct().Where(code=>{
                var bearers=g.Where(e=>e.Mistakes.Contains(code)).ToArray();
                // A code counts as recurring only when its items reach the instance minimum and
                // span enough distinct items and sessions.
                return bearers.Length>=IeltsLearningPolicy.RecurrenceMinimumInstances && bearers.Select(e=>e.ItemId).Distinct().Count()>=IeltsLearningPolicy.RecurrenceMinimumItems && bearers.Select(e=>e.SessionId).Distinct().Count()>=IeltsLearningPolicy.RecurrenceMinimumSessions;
            }).ToArray();
            var broad=Broad(g);
            var score=Index(g,now);
            // A null score compares false, so a group without an index never qualifies.
            bool reliableUse=broad && g.Key.Independent && score>=IeltsLearningPolicy.ReliableUseIndex && g.Any(e=>retentionQualified.Contains(e.Id) && e.Quality>=IeltsLearningPolicy.QualifyingQuality) && g.Any(e=>e.Unfamiliar && e.Quality>=IeltsLearningPolicy.QualifyingQuality);
            return new TargetReport(g.Key.TargetId,g.Key.Facet,g.Key.Channel,g.Key.Pool,g.Key.Independent,score,g.Count(),mistakes,Wilson(mistakes,g.Count()),
                g.Select(e=>e.Context).Distinct().Count(),g.Select(e=>e.LocalDay).Distinct().Count(),broad,reliableUse,
                g.Max(e=>e.At),g.Select(e=>e.Id).ToArray(),codes,g.Key.ScopeVersion,g.Key.Elicitation);
        }).ToArray();
        // Pool is left out of this key so the "direct" and "contextual" items for one target share
        // a group; items with any other Pool value fall into neither half.
        var lexical=scoped.Where(e=>e.TargetId.StartsWith("lex.",StringComparison.Ordinal) && e.Independent)
            .GroupBy(e=>(e.TargetId,e.ScopeVersion,e.Facet,e.Channel,e.Elicitation)).Select(g=>{
                var direct=g.Where(e=>e.Pool=="direct").ToArray();var context=g.Where(e=>e.Pool=="contextual").ToArray();
                return new LexicalSummary(g.Key.TargetId,g.Key.ScopeVersion,g.Key.Facet,g.Key.Channel,g.Key.Elicitation,Index(direct,now),Index(context,now),LexicalBlend(direct,context,now),direct.Length,context.Length,Broad(direct),Broad(context),
                    "The 70/30 blend requires five eligible groups, three contexts and three days in each pool. Missing reviewed contexts require content expansion, not a lower learner score.");
            }).ToArray();
        return new ReportSnapshot("ielts.practice.v1",now,filter,targets,scoped,pending,
            ["Unobservable, pending, disputed and excluded results do not enter rates.",
             "Immediate repairs and repeated family/day observations do not add independent evidence.",
             "Practice indices are not IELTS bands or probabilities of knowledge.",
             "Reliable-use delay is qualified by the full corrected schedule before filtering, not the historical WasDue submission flag; next-day repair obligations do not qualify as normal delayed checks."],lexical);
    }
    /// <summary>
    /// Two items share a stratum only if all nine fields print identically.
    /// </summary>
    static string Stratum(Evidence e)=>$"{e.TargetId}|{e.ScopeVersion}|{e.Facet}|{e.Channel}|{e.Pool}|{e.Elicitation}|{e.Independent}|{e.Difficulty}|{e.Protocol}";
    public static Trend CompareCheckpoints(IEnumerable<Evidence> earlier,IEnumerable<Evidence> later)
    {
        var a=AssessmentEngine.Eligible(earlier.Where(e=>e.Mode==LearningMode.Checkpoint));
        var b=AssessmentEngine.Eligible(later.Where(e=>e.Mode==LearningMode.Checkpoint));
        var common=a.Select(Stratum).Intersect(b.Select(Stratum)).Order(StringComparer.Ordinal).ToArray();
        a=a.Where(e=>common.Contains(Stratum(e))).ToArray();b=b.Where(e=>common.Contains(Stratum(e))).ToArray();
        // Averages within each stratum, then across strata, so each stratum counts equally: three
        // items of quality 1 in one stratum and one of quality 0 in another give 100 × (1 + 0) / 2
        // = 50, not the pooled 75.
        double? Mean(Evidence[]data)=>data.Length==0?null:100*data.GroupBy(Stratum).Average(g=>g.Average(e=>e.Quality));
        var p=Mean(a);var c=Mean(b);
        // Checkpoint comparisons never carry an interval; the change is null when either side has
        // no shared evidence.
        return new Trend(p,c,c-p,null,"Descriptive change on shared sampled targets only. Two editorially matched forms do not support a statistical improvement claim; they are not psychometrically equivalent.",
            a.Length,b.Length,a.Select(e=>e.SessionId).Distinct().Count(),b.Select(e=>e.SessionId).Distinct().Count(),common,"ielts.checkpoint-comparison.v1",IeltsLearningPolicy.BootstrapSeed,0,IeltsLearningPolicy.DefaultMinimumChange);
    }
    /// <summary>
    /// Keeps eligible daily and focused evidence whose stratum occurs on both sides, returning both
    /// arrays and the ordinal-sorted shared strata so output order does not depend on input order.
    /// </summary>
    static (Evidence[],Evidence[],string[]) Comparable(IEnumerable<Evidence> previous,IEnumerable<Evidence> current)
    {
        var a=AssessmentEngine.Eligible(previous.Where(e=>e.Mode is LearningMode.Daily or LearningMode.Focused));
        var b=AssessmentEngine.Eligible(current.Where(e=>e.Mode is LearningMode.Daily or LearningMode.Focused));
        var common=a.Select(Stratum).Intersect(b.Select(Stratum)).Order(StringComparer.Ordinal).ToArray();
        var shared=common.ToHashSet(StringComparer.Ordinal);
        return (a.Where(e=>shared.Contains(Stratum(e))).ToArray(),b.Where(e=>shared.Contains(Stratum(e))).ToArray(),common);
    }
    public static (int previous,int current,int previousSessions,int currentSessions) ComparableCounts(IEnumerable<Evidence> previous,IEnumerable<Evidence> current)
    {
        var (a,b,_)=Comparable(previous,current);
        return (a.Length,b.Length,a.Select(e=>e.SessionId).Distinct().Count(),b.Select(e=>e.SessionId).Distinct().Count());
    }
    public static Trend Compare(IEnumerable<Evidence> previous,IEnumerable<Evidence> current,int seed=IeltsLearningPolicy.BootstrapSeed,double minimumChange=IeltsLearningPolicy.DefaultMinimumChange)
    {
        // The threshold must be finite and between 0 and 50 index points.
        if(!double.IsFinite(minimumChange) || minimumChange<0 || minimumChange>50)throw new ArgumentOutOfRangeException(nameof(minimumChange));
        var (a,b,common)=Comparable(previous,current);
        var previousSessions=a.Select(e=>e.SessionId).Distinct().Count();var currentSessions=b.Select(e=>e.SessionId).Distinct().Count();
        double? Mean(Evidence[]pool)=>pool.Length==0?null:100*pool.GroupBy(Stratum).Average(g=>g.Average(e=>e.Quality));
        var pointA=Mean(a);var pointB=Mean(b);var point=pointB-pointA;
        // Too few items or sessions on either side returns point estimates only.
        if(a.Length<IeltsLearningPolicy.BootstrapMinimumGroups || b.Length<IeltsLearningPolicy.BootstrapMinimumGroups || previousSessions<IeltsLearningPolicy.BootstrapMinimumSessions || currentSessions<IeltsLearningPolicy.BootstrapMinimumSessions)return new Trend(pointA,pointB,point,null,"Insufficient comparable evidence for an interval; change is descriptive.",
            a.Length,b.Length,previousSessions,currentSessions,common,"ielts.cluster-bootstrap.v1",seed,IeltsLearningPolicy.BootstrapResamples,minimumChange);
        var rng=new Random(seed);
        var clustersA=a.GroupBy(e=>e.SessionId).Select(g=>g.ToArray()).ToArray();
        var clustersB=b.GroupBy(e=>e.SessionId).Select(g=>g.ToArray()).ToArray();
        // Every session must hold every shared stratum; otherwise a resample could lack one and
        // Average over an empty sequence would throw.
        bool MissingStratum(Evidence[]cluster)=>common.Any(s=>!cluster.Any(e=>Stratum(e)==s));
        if(clustersA.Any(MissingStratum) || clustersB.Any(MissingStratum))return new Trend(pointA,pointB,point,null,"Insufficient comparable coverage within sessions. Select one target, channel, assistance condition and difficulty for a supported interval.",
            a.Length,b.Length,previousSessions,currentSessions,common,"ielts.cluster-bootstrap.v1",seed,IeltsLearningPolicy.BootstrapResamples,minimumChange);
        // One replicate: resample current sessions, then previous ones, and subtract the equally
        // weighted stratum means. Both draw from one seeded rng in that order, so the same seed
        // repeats the same draws.
        double Draw(int _)
        {
            double Resample(Evidence[][] clusters)
            {
                // Picks as many sessions as exist, with replacement, and pools their items.
                var pool=Enumerable.Range(0,clusters.Length).SelectMany(_=>clusters[rng.Next(clusters.Length)]).ToArray();
                return 100*common.Average(s=>pool.Where(e=>Stratum(e)==s).Average(e=>e.Quality));
            }
            return Resample(clustersB)-Resample(clustersA);
        }
        var draws=Enumerable.Range(0,IeltsLearningPolicy.BootstrapResamples).Select(Draw).Order().ToArray();
        // Percentile bounds on the sorted draws; with 1000 draws the indices are 25 − 1 = 24 and
        // 975 − 1 = 974.
        var interval=new Interval(draws[(int)Math.Ceiling(.025*draws.Length)-1],draws[(int)Math.Ceiling(.975*draws.Length)-1],
            $"95% session-cluster percentile bootstrap; {IeltsLearningPolicy.BootstrapResamples:N0} draws; equal common-stratum weights");
        // A direction is claimed only when the change passes the threshold and the whole interval
        // lies on that side of zero.
        var synthesis=point>minimumChange && interval.Low>0?"Evidence suggests improvement under comparable conditions.":
            point<-minimumChange && interval.High<0?"Evidence suggests a decline under comparable conditions.":
            $"No clear change beyond the configured {minimumChange:g}-point threshold.";
        return new Trend(pointA,pointB,point,interval,synthesis,a.Length,b.Length,
            previousSessions,currentSessions,common,"ielts.cluster-bootstrap.v1",seed,IeltsLearningPolicy.BootstrapResamples,minimumChange);
    }
}
