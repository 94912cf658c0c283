using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Watches battles and lets the story speak during them.
public static class StoryBattle
{
    // Odds that a party member barks at each moment of a fight.
    const float StartChance = 0.30f;
    const float BossStartChance = 0.70f;
    const float AllyDownChance = 0.50f;
    const float KillChance = 0.20f;
    const float CloseWinChance = 0.50f;

    static bool open;              // a real fight is being tracked
    static bool spoke;             // a story line already played this fight
    static bool boss;              // a boss formation is on the field
    static int barks;              // how many barks this fight has produced
    static int fightIndex;         // keeps stories deterministically different
    static string formation;
    readonly static List<RunHistory.Fall> falls = new List<RunHistory.Fall>();
    readonly static List<BattlePlayer> party = new List<BattlePlayer>();
    readonly static List<BattleEnemy> foes = new List<BattleEnemy>();
    readonly static Dictionary<BattlePlayer, float> hpAtStart = new Dictionary<BattlePlayer, float>();

    public static bool HarnessAlwaysChatter;

    /// The last fall of a party member that was recorded.
    public static RunHistory.Fall? LastFall { get; private set; }

    /// Barks spoken so far, counted for tests.
    public static int BarksSaid { get; private set; }

    /// What was last barked, by whom and where it sounded from - for tests.
    public static string LastBarkId  { get; private set; }
    public static BattleUnit LastBarkSpeaker { get; private set; }

    /// Lines the big fights have spoken - an intro counts as well as a fall.
    public static int BossLinesSaid { get; private set; }

    static bool Ignored
    {
        get { return BattleController.SimulationActive || BattleController.PresenterOverride != null; }
    }

    // Preview units are not part of the fight.
    static bool Counts(BattleUnit unit)
    {
        return unit != null && unit.UnpreviewedUnit == null;
    }

    static int BarkBudget
    {
        get { return boss ? 2 : 1; }
    }

    public static void Begin(IEnumerable<BattlePlayer> players, IEnumerable<BattleEnemy> enemies)
    {
        // Cleared before the ignore check, so a simulated or presenter-driven fight leaves no
        // earlier fight open for OnKilled or Finish to act on.
        open = false;
        if (Ignored) return;
        open = true;
        spoke = false;
        barks = 0;
        // Bumped once per real fight and mixed into every dice roll, so the same moment in two
        // fights of one run can roll differently while a replay of the run rolls the same.
        fightIndex++;
        falls.Clear();
        party.Clear();
        foes.Clear();
        hpAtStart.Clear();
        // Preview units are dropped here, so the party, foes and start HP hold only units really
        // in the fight.
        if (players != null) party.AddRange(players.Where(Counts));
        if (enemies != null) foes.AddRange(enemies.Where(Counts));
        foreach (var player in party)
            hpAtStart[player] = player.CurrHP;

        formation = ExpeditionState.Instance?.currentFormation;
        boss = FormationPools.IsBossFormation(formation);

        if (!Story.Enabled)
            return;

        // A boss gets its own scene, played when the boss arrives, so the
        // ordinary preamble stays out of its way.
        if (boss)
            return;

        // A particular enemy may be worth its own preamble; the first one
        // that has something to say takes the fight's opening.
        foreach (var id in foes.Select(EnemyId).Where(id => id != null).Distinct())
        {
            var enemyContext = FightContext().Facing(id);
            // Facing adds to the enemy set built by FightContext; clearing it leaves only this
            // enemy, so the enemy_first line is chosen for that one foe alone.
            enemyContext.Enemies.Clear();
            enemyContext.Enemies.Add(id);
            if (Narrator.Say("enemy_first", enemyContext, Narrator.Spot.Auto, 0.4f))
            {
                spoke = true;
                break;
            }
        }

        // The general opening plays only when no enemy preamble took the fight's one narrated
        // line.
        if (!spoke && Narrator.Say("fight_start", FightContext(), Narrator.Spot.Auto, 0.4f))
            spoke = true;

        // Chatter is rolled even when narration spoke; a bark draws on a budget separate from the
        // narrator's single line.
        Chatter("fight_start", Pick(Living(), "fight_start"), StartChance, 1.2f);
    }

    /// Whether the boss has a scene for this part to play.
    public static bool Speaks(string part, bool victory)
    {
        // A fall can still play after Finish has closed the fight, so only the other parts need
        // the fight to be open.
        return boss && victory && !Ignored && Story.Enabled
            && Story.PickSpeech(formation, part) != null
            && (part == "fall" || open);
    }

    public static IEnumerator BossIntro()
    {
        if (!open || !boss || !Story.Enabled) yield break;
        yield return Speak("intro");
        Chatter("boss_start", Pick(Living(), "boss_start"), BossStartChance, 0.3f);
    }

    public static IEnumerator BossFall(bool victory)
    {
        if (!victory || !boss || !Story.Enabled || Ignored) yield break;
        yield return Speak("fall");
    }

    public static void OnKilled(BattleUnit unit)
    {
        if (!open || Ignored || !Counts(unit)) return;
        var killer = KillerOf(unit);

        if (unit is BattlePlayer player && player.partyMember != null)
        {
            var fall = new RunHistory.Fall
            {
                member = player.partyMember,
                enemyId = killer.Item1,
                actionId = killer.Item2
            };
            falls.Add(fall);
            LastFall = fall;

            // The fall is always recorded, but a wiped party gets no narration or chatter.
            if (!Story.Enabled || party.All(p => p.HasDied || p.CurrHP < 1))
                return;
            if (!spoke)
            {
                var context = FightContext().About(player.partyMember).Facing(killer.Item1);
                if (Narrator.Say("member_fell", context, Narrator.Spot.Auto, 0f)) spoke = true;
            }
            // The fallen member is left out so they cannot bark about their own fall.
            var living = Living().Where(p => p != player).ToList();
            Chatter("ally_down", Pick(living, "ally_down"), AllyDownChance, 0.6f, player.partyMember);
        }
        else if (unit.IsEnemy && killer.Item3 is BattlePlayer striker && Story.Enabled)
        {
            // The kill chance is also passed as the bark delay, so a kill bark waits 0.2 seconds.
            Chatter("kill", striker, KillChance, KillChance, null, EnemyId(unit as BattleEnemy));
        }
    }

    public static void Finish(bool victory)
    {
        if (!open || Ignored) return;
        // Closed before the falls are written, so a second Finish call returns early and does not
        // record them twice.
        open = false;
        RunHistory.NoteFalls(falls);
        if (!victory || !Story.Enabled) return;

        var context = FightContext();
        // The living member with the lowest HP fraction; Max(1, MaxHP) keeps a zero MaxHP from
        // dividing by zero. 10/40 sorts before 30/60.
        var hurt = Living().OrderBy(p => p.CurrHP / Mathf.Max(1f, p.MaxHP)).FirstOrDefault();
        // A close call is any fall, or the most hurt survivor at or below a quarter of max HP: 10
        // of 40 counts, 11 of 40 does not.
        context.CloseCall = falls.Count > 0 || (hurt != null && hurt.CurrHP <= 0.25f * hurt.MaxHP);
        context.Flawless = falls.Count == 0 && party.All(p =>
            !hpAtStart.TryGetValue(p, out var start) || p.CurrHP >= start);
        // A close call is about the most hurt survivor, or else the last to fall; otherwise it is
        // about the first party member.
        context.About(context.CloseCall
            ? (hurt != null ? hurt.partyMember : null)
              ?? falls.LastOrDefault().member
            : party.FirstOrDefault()?.partyMember);
        if (context.Elite)
            context.Facing(foes.Select(EnemyId).FirstOrDefault(id => id != null));
        if (!spoke)
            Narrator.Say("victory", context, Narrator.Spot.Auto, 0.9f);
        if (context.CloseCall && hurt != null)
            Chatter("close_win", hurt, CloseWinChance, 0.4f);
    }

    static IEnumerator Speak(string part)
    {
        var speech = Story.PickSpeech(formation, part);
        if (speech == null) yield break;
        ProfileService.MarkStorySeen(speech.seenId);
        // Boss lines are filled with the first party member's values, whoever speaks them.
        var values = FightContext().About(party.FirstOrDefault()?.partyMember).Values;
        foreach (var (id, raw) in speech.lines)
        {
            string name;
            var unit = Speaker(id, out name);
            var text = StoryText.Fill(raw, values);
            // A line whose speaker is not on the field, or whose text does not fill, is skipped
            // and not counted.
            if (unit != null && text != null)
            {
                BossLinesSaid++;
                yield return BattleDialogue.Say(unit, name, text, 0f);
            }
        }
    }

    /// Resolves a speaker id. A creature speaks from its own square by its
    /// own name. `party:` ids speak for the member they refer to and carry
    /// that member's name.
    static BattleUnit Speaker(string id, out string name)
    {
        name = null;
        if (string.IsNullOrEmpty(id)) return null;
        if (id.StartsWith("party:"))
        {
            // Six is the length of "party:"; later, twelve is the length of "personality=".
            var which = id.Substring(6);
            BattlePlayer player;
            if (which == "leader")
                player = party.FirstOrDefault(
                    p => p.partyMember == ExpeditionState.Instance?.party?.PartyMembers?.FirstOrDefault())
                    ?? party.FirstOrDefault();
            else if (which.StartsWith("personality="))
                player = party.FirstOrDefault(
                    p => p.partyMember?.Personality?.passiveId == which.Substring(12));
            else
                player = Pick(party, "speaker");
            if (player == null || player.partyMember == null) return null;
            name = player.partyMember.Name;
            return player;
        }
        var enemy = foes.FirstOrDefault(e => EnemyId(e) == id);
        if (enemy == null) return null;
        var creature = Story.CreatureInfo(id);
        // The creature's story name is preferred; otherwise the unit's own name is used.
        name = creature != null && creature.name != null
            ? StoryText.Capitalise(creature.name)
            : enemy.UnitName;
        return enemy;
    }

    static void Chatter(string moment, BattlePlayer speaker, float chance, float delay,
                        PartyMember ally = null, string enemy = null)
    {
        // Normal fights allow one bark and boss fights two; past the budget, nothing is rolled.
        if (!Story.Enabled || speaker == null || speaker.partyMember == null || barks >= BarkBudget)
            return;
        if (!HarnessAlwaysChatter
            && StoryDice.Roll(Story.RunKey(), fightIndex.ToString(), moment, speaker.partyMember.Name) >= chance)
            return;
        var context = FightContext().About(speaker.partyMember);
        if (ally != null) context.Set("ally", ally.Name);
        if (enemy != null) context.Facing(enemy);
        var said = Story.PickChatter(moment, context);
        if (said == null) return;
        // Only charge the budget when the bark actually happened.
        if (BattleDialogue.Bark(speaker, speaker.partyMember.Name, said.text, 0f, delay) <= 0f)
            return;
        Story.MarkSaid(said);
        barks++;
        BarksSaid++;
        LastBarkId = said.seenId;
        LastBarkSpeaker = speaker;
    }

    static List<BattlePlayer> Living()
    {
        // A member below 1 HP counts as down even if not flagged as dead.
        return party.Where(p => p != null && !p.HasDied && p.CurrHP >= 1 && p.partyMember != null).ToList();
    }

    static BattlePlayer Pick(List<BattlePlayer> members, string salt)
    {
        if (members == null || members.Count == 0) return null;
        return members[StoryDice.Index(members.Count, Story.RunKey(), fightIndex.ToString(), salt)];
    }

    static StoryContext FightContext()
    {
        var context = StoryContext.ForRun();
        context.Key = "fight|" + formation;
        context.Formation = formation;
        // Boss and elite come from the formation alone, not from the fight's tracked state.
        context.Boss = FormationPools.IsBossFormation(formation);
        context.Elite = FormationPools.IsEliteFormation(formation);
        foreach (var id in foes.Select(EnemyId).Where(id => id != null))
            context.Enemies.Add(id);
        return context;
    }

    static string EnemyId(BattleEnemy enemy)
    {
        return enemy?.enemyMember?.enemyHeader?.Id;
    }

    /// The enemy, action and unit behind the blow that killed the unit.
    static (string, string, BattleUnit) KillerOf(BattleUnit unit)
    {
        var fatal = EpithetTracker.FatalBlow(unit);
        if (fatal == null) return (null, null, null);
        // Only an enemy as the fatal source gives an enemy id; the unit is still returned, so a
        // player killer can trigger kill chatter.
        string enemyId = (fatal.Value.Item1 as BattleEnemy) is var e && e != null ? EnemyId(e) : null;
        string actionId = (fatal.Value.Item3?.Source as ActionHeader)?.Id;
        return (enemyId, actionId, fatal.Value.Item1);
    }

}
