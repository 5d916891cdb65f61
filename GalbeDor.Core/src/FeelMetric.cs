using System.Text.Json;

namespace GalbeDor;

/// <summary>
/// All fields are strings, so Value needs parsing before any arithmetic.
/// </summary>
public partial record FeelMetric(string Code, string Title, string Value, string Band, string Status, string Meaning);
