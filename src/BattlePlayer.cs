/*
 * Wraps a party member as a battle unit, copying its side, row, column, name, HP and MP into
 * battle state on construction.
 */
using System;
using MoonSharp.Interpreter;
using Object = UnityEngine.Object;

[Serializable]
public class BattlePlayer : BattleUnit
{
    public PartyMember partyMember;

    public BattlePlayer(PartyMember data) : base(data)
    {
        partyMember = data;
        Position = new BattlePosition(
            data.Position.Side,
            data.Position.Row,
            data.Position.Column,
            float.MinValue,
            float.MinValue);
        UnitName = data.Name;
        // Current HP and MP carry over from the party member, whereas a BattleEnemy starts at its
        // final maxhp stat.
        CurrHP = data.CurrHP;
        CurrMP = data.CurrMP;
    }
}
