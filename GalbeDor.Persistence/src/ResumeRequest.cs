/*
 * Immutable request record that carries only the Guid of the task to resume.
 */
using System;

namespace GalbeDor.Persistence;

public record ResumeRequest(Guid TaskId);
