/*
 * Wraps a battle player for MoonSharp Lua scripts, exposing whether it is defending and how many
 * of its passives are switched off.
 */
using System.Linq;
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class BattlePlayerLua : BattleUnitLua
{
	private BattlePlayer player;

	public override bool isDefending()
	{
		return player.IsDefending;
	}

	public BattlePlayerLua(BattlePlayer _player)
		: base(_player)
	{
		player = _player;
	}

	public int getSwitchedOffPassiveCount()
	{
		if (player?.partyMember != null)
		{
			// Skips passives that are active, have no PassiveJson header, or are marked hidden.
			return player.partyMember.GetAllLearnedPassives().Count((PassiveInstance p) => !p.isActive && p.GetHeader()?.Json is PassiveJson json && !json.hidden);
		}
		return 0;
	}
}
