/*
 * Five review statuses, read and written as JSON name strings via IeltsEnumConverter.
 */
namespace GalbeDor;

[System.Text.Json.Serialization.JsonConverter(typeof(global::GalbeDor.IeltsEnumConverter<global::GalbeDor.ReviewStatus>))]
public enum ReviewStatus
{
    Draft,
    Reviewed,
    Published,
    Retired,
    Quarantined
}
