/*
 * Applies an AI rubric grade to one practice attempt and reads back stored AI work for a profile.
 * ApplyUnitAssessment works inside a serializable transaction: it returns a saved receipt for a
 * repeated operation, rejects stale or invalid grades, appends a revised assessment, raises the
 * profile revision, scores against sibling attempts and stores the receipt before committing.
 * LatestAiWorkAsync decodes a stored operation row as AI work.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalbeDor;

namespace GalbeDor.Persistence;
public sealed partial class IeltsService
{
    public async Task<Outcome<CommandReceipt>> ApplyUnitAssessment(Actor actor,string operationId,string attemptId,Guid profileId,long expectedRevision,int assessmentRevision,UnitJudgment[] units,CancellationToken ct)
    {
        await using var transaction = await _ctx.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // A null Read result is treated as denied access. A known operation id returns its saved
        // receipt only when both profile and hash match; any other reuse is a conflict.
        ProfileProjection? before=await Read(actor,profileId,ct);if(before is null)return Outcome<CommandReceipt>.Fail("Profile access denied.","forbidden");var existing=await _ctx.IeltsOperations.SingleOrDefaultAsync(o=>o.Id==operationId,ct);var hash=GradeHash(actor,profileId,attemptId,expectedRevision);if(existing is not null)return existing.ProfileId==profileId&&existing.Hash==hash?new(Wire.Decode<CommandReceipt>(existing.ResultJson),null,null):Outcome<CommandReceipt>.Fail("Operation identity conflict.","conflict");
            // The caller's assessmentRevision must equal the stored one. A non-GUID operation id
            // gets the same conflict message.
            var current=before.Assessments.SingleOrDefault(g=>g.AttemptId==attemptId);var attempt=before.Attempts.SingleOrDefault(a=>a.Id==attemptId);if(!Guid.TryParse(operationId,out _)||current is null||current.Revision!=assessmentRevision||attempt is null)return Outcome<CommandReceipt>.Fail("A newer revision exists; this late grade was not applied.","conflict");
            // A grade asked for at an older profile revision is stale too.
            if(before.Profile.Revision!=expectedRevision)return Outcome<CommandReceipt>.Fail("A newer revision exists; this late grade was not applied.","conflict");
            var invalid=ValidateAssessment(attempt,units);if(invalid is not null)return Outcome<CommandReceipt>.Fail(invalid,"invalid");
            var assessment=new Assessment(attemptId,current.Revision+1,units,"MyLLMConnector:AI-rubric",Now,null,false,"ielts.practice.v1");AddEvent(profileId,"assessed",assessment);var profile=await _ctx.IeltsProfiles.SingleAsync(p=>p.Id==profileId,ct);
            // Reloading takes the profile from the database, so the increment starts from the
            // stored revision rather than a cached entity.
            if(_ctx is DbContext connected)await connected.Entry(profile).ReloadAsync(ct);
            profile.Revision++;var siblings=before.Attempts.Where(a=>a.TaskId==attempt.TaskId&&a.Id!=attempt.Id).ToArray();
            // Units from other attempts on the same task are combined with the new units, and only
            // the siblings' exposures are passed.
            var known=before.Assessments.Where(g=>siblings.Any(s=>s.Id==g.AttemptId)).SelectMany(g=>g.Units).Concat(units).ToArray();var score=AssessmentEngine.Score(attempt.Question,known,siblings.SelectMany(a=>a.Exposures).ToArray());
            // The operation row is saved with the award, so a retry with this id returns this
            // receipt.
            Award(profile,before,attempt,assessment,score);var receipt=new CommandReceipt(operationId,profile.Revision,null,"Rubric assessment saved with AI provenance.",null);_ctx.IeltsOperations.Add(new IeltsOperation{Id=operationId,ProfileId=profileId,Hash=hash,ResultJson=Wire.Encode(receipt),At=Now});await _ctx.SaveChangesAsync(ct);await transaction.CommitAsync(ct);return new(receipt,null,null);
    }
    public async Task<AiWork?> LatestAiWorkAsync(Actor actor, string operationId, Guid id, CancellationToken ct)
    {
        if(!await Authorized(actor,id,ct))return null;
        var row=await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o=>o.Id==operationId&&o.ProfileId==id,ct);if(row is null)return null;
        // A running job last updated six minutes ago is reported as indeterminate. Undecodable
        // JSON gives null, as a missing row does.
        try{var work=Wire.Decode<AiWork>(row.ResultJson);return work.State=="running"&&Now-work.UpdatedAt>TimeSpan.FromMinutes(5)?work with{State="indeterminate"}:work;}catch(JsonException){return null;}
    }
}
