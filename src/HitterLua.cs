/*
 * Gives Lua scripts a hitter object that returns the caster wrapper it was built with.
 */
using MoonSharp.Interpreter;

[MoonSharpUserData]
public sealed class HitterLua : BattleLua
{
	private readonly BattleUnitLua caster;

	public HitterLua(BattleUnitLua caster)
	{
		this.caster = caster;
	}

	public BattleUnitLua getCaster()
	{
		return caster;
	}
}
