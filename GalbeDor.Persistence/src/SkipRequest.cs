/*
 * Request record naming a task and its revision; ActiveSeconds defaults to zero when omitted.
 */
using System;

namespace GalbeDor.Persistence;

public record SkipRequest(Guid TaskId, long Revision, double ActiveSeconds = 0);
