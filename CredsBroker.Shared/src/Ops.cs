/*
 * Holds the operation names used in a request's "op" field and marks which of them change state.
 */
namespace CredsBroker.Shared;

public static class Ops
{
    public const string Get = "get";
    public const string SecretDeliver = "secret.deliver";
    public const string InputReceive = "input.receive";
    public const string Capabilities = "capabilities";
    public const string RequestSign = "request.sign";
    public const string SecretFingerprint = "secret.fingerprint";
    public const string SecretUpsert = "secret.upsert";
    public const string AgentList = "agent.list";
    public const string AgentRegister = "agent.register";
    public const string AgentExtendScope = "agent.extend_scope";
    public const string AgentCreate = "agent.register_new";
    /// <summary>
    /// The wire name differs from the constant's name: requests send "agent.register_new".
    /// </summary>
    public const string AgentRevoke = "agent.revoke";
    public const string Status = "status";
    public const string AdminPushJwt = "admin.push_jwt";
    public const string SecretSniff = "secret.sniff";

    /// <summary>
    /// The constant pattern match is exact and case-sensitive, so "GET" returns false. Read-only
    /// ops such as Get, Status and AgentList also return false, as does any unknown string.
    /// </summary>
    public static bool IsMutating(string op)
        => op is SecretUpsert or AgentRegister or AdminPushJwt or SecretDeliver or AgentCreate or AgentExtendScope or AgentRevoke or RequestSign;
}
