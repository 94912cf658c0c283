/*
 * Builds one battle's units from the expedition state. It creates a BattlePlayer for each fielded
 * member, with its known and equipment actions, and a BattleEnemy for each slot of the current
 * formation, placed on the enemy grid. A pre-battle damage value is read, cleared and taken off
 * each enemy's HP. The background id falls back from the formation to the room, then to the
 * formation pool. Build fills every list and value before it returns.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Populates one battle from expedition-side data: fielded party, formation, room background
/// and pre-battle damage.
/// </summary>
public sealed class BattleSetup
{
    public List<BattlePlayer> Players { get; } = new List<BattlePlayer>();
    public List<BattleEnemy> Enemies { get; } = new List<BattleEnemy>();
    public float FieldDamage { get; private set; }
    public string BackgroundId { get; private set; }

    public static BattleSetup Build()
    {
        var setup = new BattleSetup();
        var state = ExpeditionState.Instance;

        foreach (var member in state.FieldedMembers())
        {
            var player = new BattlePlayer(member);
            setup.Players.Add(player);
            // Equipment actions are copied after known actions, so one with the same id replaces
            // the known entry. An action instance is created for each id.
            foreach (var action in member.AllKnownActions.Values)
            {
                player.AllKnownActions[action.actionId] = action;
                player.GetOrCreateActionInstance(action.actionId);
            }
            foreach (var action in member.GetEquipmentActionMembers())
            {
                player.AllKnownActions[action.actionId] = action;
                player.GetOrCreateActionInstance(action.actionId);
            }
        }

        var formationHeader = GameDatabase.Instance.GetFormation(state.currentFormation);
        var fjson = formationHeader?.Json;

        // The value is read and then cleared, so it applies to this battle only. A value that is
        // not a number counts as 0.
        var fieldDamageVar = state.GetExpeditionVars("prebattle_formation_damage");
        setup.FieldDamage = fieldDamageVar.Type == MoonSharp.Interpreter.DataType.Number
            ? (float)fieldDamageVar.Number
            : 0f;
        state.ClearExpeditionVar("prebattle_formation_damage");

        // Size the enemy grid before placing enemies on it.
        BattleLayout.UseEnemyGrid(fjson != null ? fjson.enemyColumns : 0, fjson != null ? fjson.enemyRows : 0);

        // A missing formation leaves the grid sized 0 by 0 and no enemies, but the players and the
        // background are still filled.
        if (fjson == null)
        {
            Debug.LogError("Formation '" + state.currentFormation + "' not found in database.");
        }
        else
        {
            foreach (var slot in fjson.enemySlots)
            {
                EnemyHeader eHeader = GameDatabase.Instance.GetEnemy(slot.enemyId);
                // Unknown enemy ids are logged and skipped, and the rest of the formation is still
                // placed.
                if (eHeader == null)
                {
                    Debug.LogError("Enemy ID '" + slot.enemyId + "' not found.");
                    continue;
                }

                EnemyMember member = new EnemyMember();
                member.InitializeFromHeader(eHeader);
                BattleEnemy enemy = new BattleEnemy(member);

                if (setup.FieldDamage > 0f)
                {
                    // Pre-battle damage never kills: 30 HP less 50 damage leaves 1.
                    enemy.CurrHP = Mathf.Max(1f, enemy.CurrHP - setup.FieldDamage);
                }

                enemy.SetPosition(Side.Enemy, slot.row, slot.column, slot.customX, slot.customY);
                setup.Enemies.Add(enemy);
            }
        }

        // Formation battleBackground wins, then the room's, then the formation pool's.
        string roomId = state.currentRoom;
        // The room is looked up only when an id is set.
        RoomHeader roomHeader = string.IsNullOrEmpty(roomId) ? null : GameDatabase.Instance.GetRoom(roomId);
        string backgroundId = fjson?.battleBackground;
        if (string.IsNullOrEmpty(backgroundId))
            backgroundId = roomHeader?.Json.battleBackground;
        if (string.IsNullOrEmpty(backgroundId))
            backgroundId = FormationPools.GetBackgroundForFormation(state.currentFormation);
        setup.BackgroundId = backgroundId;

        return setup;
    }
}
