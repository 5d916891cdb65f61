/*
 * Ten record kinds, serialized as JSON strings; snake_case input such as checkpoint_form also
 * parses.
 */
namespace GalbeDor;

[System.Text.Json.Serialization.JsonConverter(typeof(global::GalbeDor.IeltsEnumConverter<global::GalbeDor.RecordKind>))]
public enum RecordKind
{
    Concept, Rule, Word, Technique, Guide, Item, CheckpointForm, Mistake, Collection, Note
}
