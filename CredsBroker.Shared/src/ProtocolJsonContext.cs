using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

// -------------------------------------------------------------------
// JSON source generation context.
//
// This is declared in the shared library so that every consumer of
// the broker protocol serializes through the same generated metadata.
// Using this context at every call site keeps the JSON layer
// trim-safe and free of runtime reflection. Property names are
// written in snake_case and null values are left out.
// -------------------------------------------------------------------
/// <summary>
/// Source-generated JSON context for broker protocol types. Avoids reflection at runtime.
/// Snake-case property naming matches the wire protocol.
/// All JSON serialization MUST use this context — never JsonSerializer.Serialize without options.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
[JsonSerializable(typeof(BrokerRequest))]
[JsonSerializable(typeof(RequestSigningRequest))]
[JsonSerializable(typeof(RequestSigningResult))]
[JsonSerializable(typeof(SigningAuditReceipt))]
[JsonSerializable(typeof(BrokerInputDelivery))]
[JsonSerializable(typeof(BrokerInputValue))]
[JsonSerializable(typeof(BrokerInputReceipt))]
[JsonSerializable(typeof(BrokerResponse))]
[JsonSerializable(typeof(AgentInfo))]
[JsonSerializable(typeof(AgentInfo[]))]
[JsonSerializable(typeof(StatusInfo))]
[JsonSerializable(typeof(RuntimePrincipalInfo))]
[JsonSerializable(typeof(SecretUpsertInfo))]
[JsonSerializable(typeof(SecretFingerprintInfo))]
[JsonSerializable(typeof(SecretSniffEntry))]
[JsonSerializable(typeof(SecretSniffEntry[]))]
[JsonSerializable(typeof(SecretSniffInfo))]
[JsonSerializable(typeof(MetricsInfo))]
[JsonSerializable(typeof(MetricsOpInfo))]
[JsonSerializable(typeof(Dictionary<string, MetricsOpInfo>))]
public partial class ProtocolJsonContext : JsonSerializerContext { }
