/*
 * Immutable record pairing a profile's id and name with a weakness summary and top weaknesses.
 */
using GalbeDor;
using System;

namespace GalbeDor.Persistence;

public record LearnerWeaknessOverview(Guid ProfileId, string Name, WeaknessSummary Summary, Weakness[] Top);
