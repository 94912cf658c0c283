using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The victory sequence as the headless host plays it: the same calls, with no awaits or
/// delays.
///
/// Each seam is the action the victory screen binds to a button. The sequence stops in
/// <see cref="Step.SigilPick"/> while a sigil offer is open, and in <see cref="Step.StatPoints"/>
/// while a member has points to spend.
/// </summary>
public sealed class HeadlessVictory
{
    readonly BattleController controller;
    /// <summary>
    /// Set once the level-up menu opens, so party stats are initialized only the first time.
    /// </summary>
    bool menuOpen;

    public enum Step
    {
        SigilPick,
        StatPoints,
        Done
    }

    public Step At { get; private set; }

    public PartyMember Member { get; private set; }

    public List<Sigil> Sigils { get; private set; } = new();

    public bool RerollShown { get; private set; }

    public int Picks { get; private set; }

    /// <summary>True until the next Continue is taken.</summary>
    public bool AwaitingContinue { get; private set; } = true;

    public HeadlessVictory(BattleController controller)
    {
        this.controller = controller;
    }

    public void Continue()
    {
        AwaitingContinue = false;
        // Every action, including Continue, counts as a pick.
        ++Picks;
        controller.Presenter.ClearLevelUpHighlight();
        controller.Presenter.OnVictoryContinueClicked();

        // Job level-ups are all handled before plain level-ups.
        if (controller.JobLeveledMembers.Count > 0)
        {
            OpenMenu();
            ShowJobLevelUp(controller.TakeNextJobLevelUp());
            return;
        }

        if (controller.LeveledMembers.Count > 0)
        {
            OpenMenu();
            ShowLevelUp(controller.TakeNextLevelUp());
            return;
        }

        At = Step.Done;
        Member = null;
        GameFlowController.Instance.EndBattle();
    }

    /// <summary>
    /// The first time a level-up menu opens, every party member's stats are initialized.
    /// </summary>
    void OpenMenu()
    {
        if (menuOpen)
            return;

        menuOpen = true;
        foreach (var member in ExpeditionState.Instance.party.PartyMembers)
            member?.InitializeStats();
    }

    /// <summary>
    /// <see cref="Step.SigilPick"/> when the member's job still holds a sigil to offer,
    /// otherwise straight on.
    /// </summary>
    void ShowJobLevelUp(PartyMember member)
    {
        if (member == null)
        {
            // A missing member or empty sigil offer skips straight to the next level-up or to the
            // battle's end.
            Continue();
            return;
        }

        controller.Presenter.HighlightMemberForLevelUp(member);
        member.InitializeStats();
        member.RecalculateDerivedStats();

        var ids = member.currentJob?.GetHeader()?.GetRandomSigils(member) ?? new List<string>();
        if (ids.Count == 0)
        {
            Continue();
            return;
        }

        Member = member;
        At = Step.SigilPick;
        ShowOffer(ids);
    }

    void ShowOffer(List<string> ids)
    {
        Sigils = BattleController.BuildSigilsFromIds(ids);
        RerollShown = ExpeditionState.Instance.GetCounter("sigil_reroll_charges") > 0;

        // Previews the first passive on a copy of the member.
        var first = Sigils.FirstOrDefault();
        if (first != null && first.Type == Sigil.SigilType.Passive)
        {
            var copy = new PartyMember();
            Member.CopyTo(copy);
            copy.LearnPassive(first.SigilId);
            copy.RecalculateDerivedStats();
        }
    }

    public bool Learn(Sigil sigil)
    {
        // Only sigils from the current offer are accepted.
        if (At != Step.SigilPick || sigil == null || !Sigils.Contains(sigil))
            return false;

        ++Picks;
        if (sigil.Type == Sigil.SigilType.Passive)
            Member.LearnPassive(sigil.SigilId);
        else
            Member.LearnActive(sigil.SigilId);
        Member.RecalculateDerivedStats();

        Continue();
        return true;
    }

    public bool Reroll()
    {
        if (At != Step.SigilPick || !RerollShown)
            return false;

        ++Picks;
        // A failed charge still counts as a pick and answers true, but keeps the same offer.
        if (!ExpeditionState.Instance.TryConsumeCounter("sigil_reroll_charges"))
            return true;

        var ids = Member.currentJob?.GetHeader()?.GetRandomSigils(Member) ?? new List<string>();
        // An empty reroll leaves the old offer in place.
        if (ids.Count > 0)
            ShowOffer(ids);

        return true;
    }

    void ShowLevelUp(PartyMember member)
    {
        if (member == null)
        {
            Continue();
            return;
        }

        controller.Presenter.HighlightMemberForLevelUp(member);
        member.InitializeStats();
        member.RecalculateDerivedStats();

        Member = member;
        At = Step.StatPoints;

        // With no points to spend the member waits only for Continue.
        if (member.UnspentStatPoints <= 0)
            AwaitingContinue = true;
    }

    /// <summary>
    /// Spends one stat point through <see cref="PartyRules.SpendStatPoint"/>; answers true
    /// exactly when a point actually left the pile.
    /// </summary>
    public bool Spend(string statKey)
    {
        if (At != Step.StatPoints || Member == null || AwaitingContinue)
            return false;

        var before = Member.UnspentStatPoints;
        PartyRules.SpendStatPoint(Member, statKey);
        ++Picks;

        // Stats are rebuilt whether or not the point was spent.
        Member.InitializeStats();
        Member.RecalculateDerivedStats();

        var spent = Member.UnspentStatPoints < before;

        if (Member.UnspentStatPoints <= 0)
            AwaitingContinue = true;

        return spent;
    }

    public void KeepPoints()
    {
        // Ignored outside the stat-point step.
        if (At == Step.StatPoints)
            Continue();
    }
}
