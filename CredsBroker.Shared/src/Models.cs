/*
 * Holds fixed string codes for broker failure reasons, and the numeric versions and algorithm
 * labels for fingerprints. All values are compile-time constants, so other assemblies copy them in
 * at build time and must be rebuilt to see a changed value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

/// <summary>
/// Each code is a distinct lowercase hyphenated string, so each one names exactly one condition.
/// </summary>
public static class BrokerErrorCodes
{
    public const string InvalidName = "invalid-name";
    public const string InvalidRequest = "invalid-request";
    public const string PersonalTier = "personal-tier";
    public const string ScopeDenied = "scope-denied";
    public const string RegistrationMissing = "registration-missing";
    public const string RegistrationExpired = "registration-expired";
    public const string RegistrationExists = "registration-exists";
    public const string PromptRequired = "prompt-required";
    public const string PromptMismatch = "prompt-mismatch";
    public const string PurposeRequired = "purpose-required";
    public const string RateLimited = "rate-limited";
    public const string AgentLocked = "agent-locked";
    public const string PipePolicyDenied = "pipe-policy-denied";
    public const string CallerUnverified = "caller-unverified";
    public const string AuthorizationRequired = "authorization-required";
    public const string RefreshRequired = "refresh-required";
    public const string NotFound = "not-found";
    public const string VaultUnavailable = "vault-unavailable";
    public const string Disabled = "disabled";
    public const string UnknownOp = "unknown-op";
}

/// <summary>
/// The versions pair with the labels below: version 1 goes with sha256 and version 2 with
/// hmac-sha256.
/// </summary>
public static class FingerprintVersions
{
    public const int LegacySha256 = 1;
    /// <summary>
    /// HMAC-SHA256 output depends on a secret key as well as the input, unlike the plain SHA-256 of
    /// version 1.
    /// </summary>
    public const int KeyedHmac = 2;

    public const string LegacyAlgorithm = "sha256";
    public const string KeyedAlgorithm = "hmac-sha256";
}
