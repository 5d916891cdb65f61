/*
 * Positional record holding one target's review schedule, its streak and the families and days
 * that succeeded.
 */
using System.Security.Cryptography;

namespace GalbeDor;

public record ReviewState(
    string TargetId,
    int Stage,
    int Streak,
    DateTimeOffset Anchor,
    DateTimeOffset Due,
    bool RepairDue,
    string[] SuccessfulFamilies,
    string[] SuccessfulDays);
