/*
 * Models LLM connection health checks. Each probe record carries one target's status, the depth it
 * reached and optional measurements. A report wraps the probes with a schema tag, the connector
 * version and a timestamp, then derives an overall status and a process exit code.
 */
namespace MyLLMConnector.Transport.Abstractions;

public static class MyLlmConnectorInfo
{
    public const string HealthSchema = "myllmconnector.health/1";

    public static string Version { get; } = ReadVersion();

    /// <summary>
    /// Prefers the informational version attribute, falls back to the assembly version, and returns
    /// "unknown" when neither is present.
    /// </summary>
    private static string ReadVersion()
    {
        System.Reflection.Assembly assembly = typeof(MyLlmConnectorInfo).Assembly;

        string? informational = System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly)
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
            return informational;

        return assembly.GetName().Version?.ToString() ?? "unknown";
    }
}

/// <summary>
/// Members are declared from best to worst because the report's overall status takes their maximum,
/// so reordering them changes that result.
/// </summary>
public enum LlmHealthStatus
{
    Healthy,
    Degraded,
    Unavailable,
    Misconfigured,
    Failed
}

public enum LlmProbeDepth
{
    Configuration,
    Reachability,
    Inference
}

public sealed record LlmConnectionProbe(
    string Target,
    string Provider,
    string? Model,
    string? Endpoint,
    LlmHealthStatus Status,
    LlmProbeDepth DepthReached,
    string Detail)
{
    public bool? ModelListed { get; init; }

    public string? ReportedModel { get; init; }

    public long? LatencyMs { get; init; }
}

public sealed record LlmConnectionHealthReport
{
    public string Schema { get; init; } = MyLlmConnectorInfo.HealthSchema;

    public string ConnectorVersion { get; init; } = MyLlmConnectorInfo.Version;

    public DateTimeOffset CheckedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public LlmProbeDepth RequestedDepth { get; init; }

    public IReadOnlyList<LlmConnectionProbe> Probes { get; init; } = [];

    /// <summary>
    /// A report with no probes counts as Misconfigured; probes Healthy and Unavailable give
    /// Unavailable.
    /// </summary>
    public LlmHealthStatus Overall => Probes.Count == 0
        ? LlmHealthStatus.Misconfigured
        : Probes.Max(probe => probe.Status);

    /// <summary>
    /// Misconfigured, Unavailable and Failed all map to 2.
    /// </summary>
    public int ExitCode => Overall switch
    {
        LlmHealthStatus.Healthy => 0,
        LlmHealthStatus.Degraded => 1,
        _ => 2
    };
}
