namespace GalbeDor;

/// <summary>Why a learning projection was refused.</summary>
public enum LearningControlStatus { InvalidScope, InvalidScore, UnboundedProjection, DuplicateItem }

/// <summary>A projection that breaks its contract: the reason, the projection it concerns and the message.</summary>
public sealed class LearningControlException(LearningControlStatus status, string owner, string message) : Exception(message)
{
    public LearningControlStatus Status { get; } = status;
    public string Owner { get; } = owner;
}
