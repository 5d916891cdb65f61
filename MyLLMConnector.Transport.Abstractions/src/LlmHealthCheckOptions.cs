namespace MyLLMConnector.Transport.Abstractions;

/// <summary>Options shared by transports' built-in health probe.</summary>
public sealed record LlmHealthCheckOptions
{
    /// <summary>Bounded evidence level for the passive probe.</summary>
    public LlmProbeDepth Depth { get; init; } = LlmProbeDepth.Reachability;

    /// <summary>Optional stable profile names advertised without echoing values.</summary>
    public IReadOnlyList<string> Profiles { get; init; } = [];

    /// <summary>Timeout for the single bounded model-list request.</summary>
    public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Timeout for the bounded no-spend inference preflight.</summary>
    public TimeSpan InferenceTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>Whether the health probe may use cloud inference.</summary>
    public bool AllowCloudInference { get; init; }
}
