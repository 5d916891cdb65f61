/*
 * Immutable record capturing a protocol's profile at a point in time, serialized with
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// Slips and Fixed default to null, and are then omitted from written JSON.
/// </summary>
public record WeaknessProfileSnapshot(string Protocol, DateTimeOffset At, WeaknessSummary Summary, Weakness[] Weaknesses, string[] Notes, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Weakness[]? Slips = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Weakness[]? Fixed = null);
