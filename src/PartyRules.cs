using MoonSharp.Interpreter;

/// <summary>
/// The party's write policies: spending stat points and changing jobs. PartyMember's own
/// primitives (SpendStatPoint, CopyTo) stay on the member as primitives the policies call.
/// </summary>
public static class PartyRules
{
    public static bool SpendStatPoint(PartyMember member, string statKey)
    {
        // Checked up front so the snapshot is not made for a spend that cannot happen.
        if (member == null || string.IsNullOrEmpty(statKey) || member.UnspentStatPoints <= 0)
            return false;

        statKey = statKey.ToLowerInvariant();

        // Snapshot taken before the spend so the hook gets the old and new sheets.
        PartyMember before = new PartyMember();
        member.CopyTo(before);

        if (!member.SpendStatPoint(statKey))
            return false;
        // Recomputed before the hook so the new sheet shows derived values; again after, in case
        // the script changed the member.
        member.RecalculateDerivedStats();

        PartyMemberLua oldMember = new PartyMemberLua(before);
        PartyMemberLua newMember = new PartyMemberLua(member);

        Script script = LuaEnvironment.Instance.CoreScript;

        DynValue hook = script.Globals.Get("core").Table.Get("onStatUp");

        if (hook.Type == DataType.Function)
        {
            script.Call(
                hook,
                oldMember,
                newMember,
                DynValue.NewString(statKey)
            );
        }

        member.RecalculateDerivedStats();
        return true;
    }

    /// <summary>
    /// Outcome of a job-change attempt. Keep the refusal reasons apart: a closed job is a
    /// fact about the job, while "not here" is a fact about where the member stands — and
    /// the caller can word its refusal differently for each.
    /// </summary>
    public enum JobChange { Changed, Closed, NotHere }

    public static JobChange ChangeJob(PartyMember member, JobInstance job, bool allowed)
    {
        // Staying in the current job is never refused as closed; the closed check only applies to
        // switching jobs.
        if ((member.currentJob == null || member.currentJob.jobId != job.jobId)
            && JobMastery.IsClosed(job))
            return JobChange.Closed;
        // Closed is checked first, so a closed job reports Closed even where changing is not
        // allowed.
        if (!allowed) return JobChange.NotHere;
        member.currentJob = job;
        member.RecalculateDerivedStats();
        return JobChange.Changed;
    }
}
