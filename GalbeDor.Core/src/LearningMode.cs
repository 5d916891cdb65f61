/*
 * Six learning modes, carried in JSON as name strings through IeltsEnumConverter.
 */
namespace GalbeDor;

[System.Text.Json.Serialization.JsonConverter(typeof(global::GalbeDor.IeltsEnumConverter<global::GalbeDor.LearningMode>))]
public enum LearningMode
{
    Daily,
    Focused,
    Exam,
    Study,
    Checkpoint,
    Comfort
}
