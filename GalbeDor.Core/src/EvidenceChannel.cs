/*
 * Four channel values, stored in JSON as name strings via IeltsEnumConverter.
 */
namespace GalbeDor;

[System.Text.Json.Serialization.JsonConverter(typeof(global::GalbeDor.IeltsEnumConverter<global::GalbeDor.EvidenceChannel>))]
public enum EvidenceChannel
{
    Recognition,
    CuedRecall,
    Production,
    Transfer
}
