/*
 * Scoring figures for one unit; Quality and Contribution may be null, State is free text.
 */
namespace GalbeDor;

public record UnitScore(string UnitId, double Weight, double? Quality, double Ceiling, double? Contribution, bool Independent, bool Observable, string State);
