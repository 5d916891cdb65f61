/*
 * Declares an immutable positional record holding one assessable opportunity's identifiers,
 * scoring attributes, timing and eligibility flags, with no behaviour of its own.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalbeDor {
/// <summary>
/// Record equality compares the array members by reference, so copies whose arrays hold equal
/// contents are unequal; omitted trailing arguments default to weight 1, null arrays and group, an
/// empty correlation family and false flags.
/// </summary>
public record AssessableOpportunity(string Id,string AttemptId,string TaskId,string ItemId,string SessionId,string TargetId,int ScopeVersion,string Facet,EvidenceChannel Channel,string Pool,string Elicitation,string Family,string Format,string Context,int Difficulty,string LocalDay,DateTimeOffset At,bool Independent,string[] Assistance,LearningMode Mode,int? AssessmentRevision,string AssessmentSource,string State,bool Corrected,bool Correlated,bool IsRepair,bool Eligible,double? Quality,string[] Mistakes,OpportunityPart[] Parts,bool WasDue,bool Transfer,double Weight=1,string[]? ComponentIds=null,string CorrelationFamily="",string? GroupId=null,bool GroupEligible=false,bool Revised=false,string[]? AssessableMistakes=null,bool RetentionQualified=false);
}
