/*
 * Immutable record for one AI work item; ReplyJson defaults to null and Protocol defaults to a
 * fixed tag.
 */
using System;

namespace GalbeDor.Persistence;

public record AiWork(
    string Id,
    string Kind,
    string State,
    string Hash,
    DateTimeOffset At,
    DateTimeOffset UpdatedAt,
    string? ReplyJson = null,
    string Protocol = "ielts.ai-request.v1");
