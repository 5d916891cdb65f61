/*
 * Handles a submit command for a practice task: it decodes the request, checks the task and answer
 * parts, then either stores a linked repair or builds a new graded attempt. For a first submission
 * it collects help exposures, works out expiry from mode and form, grades objective answers, and
 * raises submitted and assessed events. It then updates the task's draft and state. Once every
 * part has an answer, the task moves to review and a score combined over all attempts is awarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GalbeDor;
namespace GalbeDor.Persistence;

public sealed partial class IeltsService {
    /// <summary>
    /// Requests are refused when there are no answers, when the text totals more than 100000
    /// characters, or when any key is not a part id of the stored question. A repair must name an
    /// earlier attempt on this task. It only adds a repair event and returns the unchanged profile
    /// revision, with no grading.
    /// </summary>
    private async Task<Outcome<CommandReceipt>> SubmitAsync(IeltsProfile profile, ProfileProjection state, Command command, CancellationToken ct) {var request=Wire.Decode<SubmitRequest>(command.Payload);var task=(await _ctx.IeltsTasks.SingleOrDefaultAsync(t=>t.Id==request.TaskId && t.ProfileId==profile.Id,ct));if(task==null)return Outcome<CommandReceipt>.Fail("Task not found.","invalid");var question=Wire.Decode<Question>(task.ItemJson);if(request.Answers.Count==0 || request.Answers.Values.Sum(s=>s.Length)>100000 || request.Answers.Keys.Any(x=>question.Parts.All(p=>p.Id!=x)))return Outcome<CommandReceipt>.Fail("Invalid answer parts or size.","invalid");var previous=state.Attempts.Where(a=>a.TaskId==task.Id.ToString()).ToArray();if(request.RepairOf!=null){if(!previous.Any(a=>a.Id==request.RepairOf))return Outcome<CommandReceipt>.Fail("Repair must refer to this task's submitted answer.","invalid");AddEvent(profile.Id,"repair",new{TaskId=task.Id,request.RepairOf,request.Answers,At=Now});return new Outcome<CommandReceipt>(new CommandReceipt(command.OperationId,profile.Revision,new{Repaired=true},"Repair saved as learning activity, without adding independent evidence or rewards."));}
// Repairs return above, so they still work after the task leaves the "attempt" state; only first
// submissions are blocked here.
if(task.State!="attempt")return Outcome<CommandReceipt>.Fail("This task is already submitted. Use Repair to revise an answer.","conflict");
// Each part gets a single first submission, so a part answered in any earlier attempt on this task
// is refused even while the task is open.
var earlier=previous.SelectMany(a=>a.Answers).Select(a=>a.PartId).ToHashSet();if(request.Answers.Keys.Any(earlier.Contains))return Outcome<CommandReceipt>.Fail("A part already has a first submission; use a linked repair.","conflict");
var settings=Wire.Decode<ProfileSettings>(profile.SettingsJson);var zone=TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZone);
// Task-level help (no part id) counts if it is a guide or was delivered against an earlier attempt
// of this task.
var help=state.Events.Where(e=>e.Kind=="help").Select(e=>Wire.Decode<HelpDelivery>(e.Payload)).Where(e=>e.TaskId==task.Id.ToString()&&e.PartId==null&&(e.Purpose is HelpPurpose.Guide||previous.Any(a=>a.Id==e.AttemptId)));
var exposures=help.Select(e=>e.Exposure).ToArray();
var mode=Enum.Parse<LearningMode>(task.Mode,true);
var guides=state.Events.Where(e=>e.Kind=="guide-read").Select(e=>Wire.Decode<string>(e.Payload)).ToHashSet();
// Units with a target whose guide was read get a guide-reading hint. Study mode marks every unit
// as studied from the opening time. Taught targets come from every attempt in the same session.
var guided=question.Parts.SelectMany(p=>p.Units).Where(u=>u.Targets.Any(t=>guides.Contains(t.Id))).Select(u=>u.Id).ToArray();if(guided.Length!=0)exposures=[..exposures,new Exposure("guide-reading",HelpKind.Hint,guided,Now)];if(mode is LearningMode.Study)exposures=[..exposures,new Exposure("study-mode",HelpKind.Study,question.Parts.SelectMany(p=>p.Units).Select(u=>u.Id).ToArray(),task.OpenedAt)];var attempts=state.Attempts.Where(a=>a.SessionId==task.SessionId).ToArray();var recentlyTaught=attempts.SelectMany(a=>a.Question.Parts).SelectMany(p=>p.Units).SelectMany(u=>u.Targets).Select(t=>t.Id).ToHashSet();
// Recent teaching counts only on the first attempt and never in Study mode.
var recovered=question.Parts.SelectMany(p=>p.Units).Where(u=>u.Targets.Any(t=>recentlyTaught.Contains(t.Id))).Select(u=>u.Id).ToArray();if(recovered.Length!=0&&previous.Length==0&&mode is not LearningMode.Study)exposures=[..exposures,new Exposure("recent-teaching",HelpKind.Hint,recovered,task.OpenedAt)];
var targets=question.Parts.SelectMany(p=>p.Units).SelectMany(u=>u.Targets).ToArray();
var speakingIds=targets.Where(t=>t.Id.StartsWith("speaking.",StringComparison.Ordinal)).Select(t=>t.Id).Distinct().ToArray();
var speakingParts=targets.Where(t=>t.Id.StartsWith("speaking.part",StringComparison.Ordinal)).Select(t=>t.Id).Distinct().ToArray();
var particularSpeaking=speakingParts.Length!=0;
var opened=task.OpenedAt;
// Checkpoint and benchmark tasks share one clock: the earliest opening time of any task with the
// same form in this session.
if(mode is LearningMode.Checkpoint||task.FormId=="reading-benchmark-v1")
    opened=await _ctx.IeltsTasks.Where(t=>t.ProfileId==profile.Id&&t.SessionId==task.SessionId&&t.FormId==task.FormId).MinAsync(t=>t.OpenedAt,ct);
// Only Exam and Checkpoint expire. An Exam task with Minutes 0 and SessionMinutes 45,
// opened at 10:00, expires after 10:45. Expired answers are still saved, with the flag set.
var expired=mode is LearningMode.Exam or LearningMode.Checkpoint && Now>opened.AddMinutes(mode is LearningMode.Checkpoint?20:task.FormId=="reading-benchmark-v1"?60:question.Minutes>0?question.Minutes:settings.SessionMinutes);
// Active seconds are clamped to 0..86400, so -5 becomes 0 and 90000 becomes 86400. The attempt
// date is Now in the profile's time zone.
var answers=request.Answers.Select(x=>new SubmittedAnswer(x.Key,x.Value,Now)).ToArray();var attempt=new Attempt(Guid.NewGuid().ToString("N"),task.Id.ToString(),task.SessionId,question,answers,exposures,Now,
    TimeZoneInfo.ConvertTime(Now,
    zone).ToString("yyyy-MM-dd"),mode,speakingIds,null,particularSpeaking,Math.Clamp(request.ActiveSeconds,0,86400),0,0,0,expired,speakingParts);
var judgments=AssessmentEngine.GradeObjective(question,answers);
var assessment=new Assessment(attempt.Id,1,judgments,"reviewed-item-key",Now,null,false,"ielts.practice.v1");
AddEvent(profile.Id,"submitted",attempt);AddEvent(profile.Id,"assessed",assessment);
RecordLaps(profile, state, task, attempt, settings);
// A part counts as submitted if it was answered earlier or now. Once every question part is
// covered, the task moves to review.
var submitted=earlier.Concat(request.Answers.Keys).ToHashSet();
if(question.Parts.All(p=>submitted.Contains(p.Id)))task.State="review";
// The draft keeps the latest text for each part answered, and the revision bump marks the task as
// changed.
var draft=Wire.Decode<Dictionary<string,string>>(task.DraftJson);foreach(var x in request.Answers)draft[x.Key]=x.Value;task.DraftJson=Wire.Encode(draft);task.Revision++;
// The score uses units from earlier attempts' assessments plus this attempt's judgments, and
// exposures deduplicated across attempts.
var all=state.Assessments.Where(x=>previous.Any(p=>p.Id==x.AttemptId)).SelectMany(x=>x.Units).Concat(judgments).ToArray();
var allExposures=previous.SelectMany(x=>x.Exposures).Concat(exposures).Distinct().ToArray();
var score=AssessmentEngine.Score(question,all,allExposures);
// Rewards are given only on the submission that completes the task.
if(task.State=="review")Award(profile,state,attempt,assessment,score);
return new Outcome<CommandReceipt>(new CommandReceipt(command.OperationId,profile.Revision,new{Task=task,Attempt=attempt,Assessment=assessment,Score=score},judgments.Any(u=>u.State=="pending") ?
 "Answer saved. Written answers wait for marking and never count as wrong." : "Answer saved."));
}
}
