/*
 * Value-equality records for a named checkpoint and its optional per-task plan snapshots.
 */
using System;

namespace GalbeDor;

/// <summary>
/// ParentId and PlanTasks may be null, and PlanTasks defaults to null when omitted.
/// </summary>
public record CheckpointSnapshot(string Id, string Name, DateTimeOffset At, long Watermark, ProfileSettings Settings, string ContentHash, string? ParentId, string[] TaskIds, PlanTaskSnapshot[]? PlanTasks = null);
public record PlanTaskSnapshot(string TaskId, string ItemJson, string DraftJson, string SessionId, string? FormId, DateTimeOffset OpenedAt, string Mode);
