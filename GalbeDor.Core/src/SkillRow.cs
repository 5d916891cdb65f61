/*
 * Holds one skill's report row: answer and error counts, plus an optional correct rate.
 */
namespace GalbeDor;

public record SkillRow(string Skill, string Title, int Measured, int Answers, int Errors,
    double? Correct, int ToWorkOn, int KnownWell, int Fixed);
