/*
 * Holds a total score and its per-unit breakdown; Quality and Earned may be null.
 */
namespace GalbeDor;

public record Score(double? Quality, double? Earned, double Maximum, bool Complete, UnitScore[] Units);
