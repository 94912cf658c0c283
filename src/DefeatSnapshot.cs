/*
 * Records a summary of a lost battle into the static Latest when Capture is called: the formation
 * faced, per-enemy and per-party HP, the turn count and how close the enemies were to falling.
 * Each Capture builds a new snapshot and replaces Latest; Clear drops it. Party members who
 * weren't in the battle are added from the expedition party with their stored HP.
 */
using System.Collections.Generic;
using UnityEngine;

public class DefeatSnapshot
{
    /// <summary>
    /// An enemy HP fraction at or below this marks a near miss; e.g. enemies at 30 of 200 total HP
    /// give 0.15, a near miss.
    /// </summary>
    public const float NearMissThreshold = 0.25f;

    public class EnemyState
    {
        public string name;
        public float currHp;
        public float maxHp;
        public bool alive;

        /// <summary>
        /// 0 when max HP is 0 or less; otherwise clamped to the 0 to 1 range.
        /// </summary>
        public float Fraction => maxHp > 0 ? Mathf.Clamp01(currHp / maxHp) : 0f;
    }

    public class MemberState
    {
        public PartyMember member;
        public string name;
        public float currHp;
        public float maxHp;
        public bool aliveAtWipe;
        /// <summary>
        /// False for members added from the expedition party who weren't among the battle's
        /// players.
        /// </summary>
        public bool wasInBattle;
    }

    public string formationId;
    public string formationDisplayName;
    public int battleTurns;
    public float enemyHpRemainingFraction;
    public bool wasNearMiss;
    public readonly List<EnemyState> enemies = new List<EnemyState>();
    public readonly List<MemberState> party = new List<MemberState>();

    public static DefeatSnapshot Latest { get; private set; }

    public static void Clear() => Latest = null;

    public static void Capture(IReadOnlyList<BattlePlayer> players, IReadOnlyList<BattleEnemy> enemies)
    {
        var snap = new DefeatSnapshot();

        snap.formationId = ExpeditionState.Instance?.currentFormation;
        var formationHeader = string.IsNullOrEmpty(snap.formationId)
            ? null
            : GameDatabase.Instance?.GetFormation(snap.formationId);
        // Without a current formation or a database entry, the name falls back to a fixed phrase.
        snap.formationDisplayName = formationHeader?.Json?.displayName ?? "an unknown foe";

        float enemyCurrentTotal = 0f, enemyMaxTotal = 0f;
        if (enemies != null)
        {
            foreach (var e in enemies)
            {
                // Removed enemies are left out of both the list and the HP totals.
                if (e == null || e.IsRemovedFromBattle) continue;
                // Max is at least 1 and current is kept between 0 and max, so the totals' fraction
                // stays within 0 to 1.
                float max = Mathf.Max(1f, e.MaxHP);
                float curr = Mathf.Clamp(e.CurrHP, 0f, max);
                enemyCurrentTotal += curr;
                enemyMaxTotal += max;

                snap.enemies.Add(new EnemyState
                {
                    name = e.member?.Name ?? e.UnitName,
                    currHp = curr,
                    maxHp = max,
                    alive = e.IsAlive()
                });

                // The turn count is the highest TurnNumber of any listed unit, enemy or player.
                snap.battleTurns = Mathf.Max(snap.battleTurns, e.TurnNumber);
            }
        }
        snap.enemyHpRemainingFraction = enemyMaxTotal > 0 ? Mathf.Clamp01(enemyCurrentTotal / enemyMaxTotal) : 0f;
        // With no counted enemies the fraction is 0 and no near miss is recorded.
        snap.wasNearMiss = enemyMaxTotal > 0 && snap.enemyHpRemainingFraction <= NearMissThreshold;

        // Players captured from the battle are remembered so the expedition pass below doesn't add
        // them twice.
        var capturedInBattle = new HashSet<PartyMember>();
        if (players != null)
        {
            foreach (var p in players)
            {
                if (p?.partyMember == null) continue;
                capturedInBattle.Add(p.partyMember);
                // aliveAtWipe needs both at least 1 HP and not being removed from battle.
                snap.party.Add(new MemberState
                {
                    member = p.partyMember,
                    name = p.partyMember.Name,
                    currHp = Mathf.Max(0f, p.CurrHP),
                    maxHp = Mathf.Max(1f, p.MaxHP),
                    aliveAtWipe = p.IsAlive() && !p.IsRemovedFromBattle,
                    wasInBattle = true
                });
                snap.battleTurns = Mathf.Max(snap.battleTurns, p.TurnNumber);
            }
        }

        // Members outside the battle use their own stored HP and max HP stat.
        var partyMembers = ExpeditionState.Instance?.party?.PartyMembers;
        if (partyMembers != null)
        {
            foreach (var m in partyMembers)
            {
                if (m == null || capturedInBattle.Contains(m)) continue;
                snap.party.Add(new MemberState
                {
                    member = m,
                    name = m.Name,
                    currHp = Mathf.Max(0f, m.CurrHP),
                    maxHp = Mathf.Max(1f, m.GetFinalStat("maxhp")),
                    aliveAtWipe = m.isAlive,
                    wasInBattle = false
                });
            }
        }

        Latest = snap;
    }
}
