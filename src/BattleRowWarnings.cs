/*
 * Works out which rows the enemies' pending charges will strike and pushes them to the current
 * stage. Each LateUpdate, ReadRows rebuilds the sorted list of distinct rows from the roster. That
 * list is sent only when the stage or the list differs from what was last sent. Strike rows are
 * cached per action and dropped once that action is no longer anyone's pending charge.
 */
using System.Collections.Generic;

/// <summary>
/// Which rows the enemies' pending charges will strike, pushed to the stage each frame
/// the set changes. Each action's row is looked up once and forgotten once the action
/// is gone.
/// </summary>
public class BattleRowWarnings : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// A null row is cached too, so GetStrikesRow runs once per action even when the action strikes
    /// no row.
    /// </summary>
    private readonly Dictionary<ActionInstance, int?> rowOf = new Dictionary<ActionInstance, int?>();
    private readonly List<ActionInstance> stale = new List<ActionInstance>();
    private readonly List<int> rows = new List<int>();
    private readonly List<int> sent = new List<int>();
    /// <summary>
    /// A change of BattleStage.Current forces a resend, even when the rows are equal.
    /// </summary>
    private IBattleStage sentTo;

    private void LateUpdate()
    {
        ReadRows();
        var stage = BattleStage.Current;
        if (stage == sentTo && SameAsSent())
            return;
        sentTo = stage;
        sent.Clear();
        sent.AddRange(rows);
        stage?.ShowRowWarnings(sent);
    }

    private void OnDisable()
    {
        rowOf.Clear();
        rows.Clear();
        sent.Clear();
        // Pushing the emptied list clears the warnings on the last stage that got them.
        sentTo?.ShowRowWarnings(sent);
        sentTo = null;
    }

    private void ReadRows()
    {
        rows.Clear();
        var battle = BattleController.Instance;
        if (battle == null || !battle.battleInProgress
            || (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing))
        {
            rowOf.Clear();
            return;
        }

        // Every cached action starts out stale and is struck off if it is still some caster's
        // pending charge.
        stale.Clear();
        stale.AddRange(rowOf.Keys);
        foreach (var caster in battle.Roster)
        {
            var action = caster != null ? caster.PendingCharge : null;
            if (action == null)
                continue;
            // Removed before the enemy and visibility checks, so a hidden or ally charge keeps its
            // cached row.
            stale.Remove(action);
            if (!caster.IsEnemy || !caster.IsAlive() || caster.IsRemovedFromBattle
                || Sunglasses.HidesIntentOf(caster))
                continue;

            if (!rowOf.TryGetValue(action, out var row))
                rowOf[action] = row = LuaCombatRules.GetStrikesRow(action);
            if (row.HasValue && !rows.Contains(row.Value))
                rows.Add(row.Value);
        }
        foreach (var action in stale)
            rowOf.Remove(action);
        // Sorting makes SameAsSent's element-by-element comparison independent of roster order.
        rows.Sort();
    }

    private bool SameAsSent()
    {
        if (rows.Count != sent.Count)
            return false;
        for (int i = 0; i < rows.Count; i++)
            if (rows[i] != sent[i])
                return false;
        return true;
    }
}
