using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeDor;

/// <summary>SessionClock counts how long the learner actually studies and cuts that time into laps of the daily goal. Active time is each task's attempt seconds, capped per task at twice its prescribed Minutes (at least ten minutes). Nothing here is stored: it is pure derivation from the attempt log. It applies only to daily, focused and comfort practice.</summary>
public static class SessionClock
{
    /// <summary>The event name for a lap boundary.</summary>
    public const string LapEvent = "session-lap";

    /// <summary>Whether the clock applies in this mode: daily, focused and comfort practice only.</summary>
    public static bool Applies(LearningMode mode) => mode is LearningMode.Daily or LearningMode.Focused or LearningMode.Comfort;
    /// <summary>
    /// Matches only these exact lowercase names, ordinally: "Daily", " daily" or a null mode give
    /// false. An attempt whose mode fails this adds nothing to ActiveSeconds, so mode text must be
    /// written in this exact form wherever it is logged.
    /// </summary>
    public static bool Applies(string? mode) => mode is "daily" or "focused" or "comfort";

    /// <summary>One task's active ceiling in seconds: twice its prescribed Minutes, floored at ten minutes.</summary>
    public static double TaskCapSeconds(Question q) => 60.0 * Math.Max(IeltsLearningPolicy.SessionTaskCapMinutes, IeltsLearningPolicy.SessionTaskCapFactor * q.Minutes);

    /// <summary>The clock's active seconds from a slice of the attempt log: attempts in modes the clock applies to, grouped by task, each task's summed active seconds held under its ceiling.</summary>
    public static double ActiveSeconds(IEnumerable<Attempt> attempts)
        => attempts.Where(a => Applies(a.Mode))
                   .GroupBy(a => a.TaskId, StringComparer.Ordinal)
                   .Sum(g => Math.Min(g.Sum(a => a.ActiveSeconds), TaskCapSeconds(g.First().Question)));

    /// <summary>Whole laps completed: the active seconds divided by goalSeconds, floored. A goal below one second is no goal, so there are no laps.</summary>
    public static int Laps(double activeSeconds, int goalSeconds) => goalSeconds >= 1 ? (int)Math.Floor(activeSeconds / goalSeconds) : 0;
}

/// <summary>SessionClockView is the session-clock state for one sitting: the session id, the mode, the active seconds, the goal in seconds, the current lap and the laps counted today and in total.</summary>
public record SessionClockView(string SessionId, string Mode, int ActiveSeconds, int GoalSeconds, int Lap, int LapsToday, int LapsTotal);

/// <summary>One lap boundary: the session, the lap reached, the mode and the goal in seconds.</summary>
public record SessionLap(string SessionId, int Lap, string Mode, int GoalSeconds);
