using UnityEngine;
using MoonSharp.Interpreter;

/// <summary>
/// A stand-in for a BattleEnemy instance. <c>getSelf</c> returns the unit object being asked about,
/// and not the EnemyBehaviorLua instance itself.
/// </summary>
[MoonSharpUserData]
public class EnemyBehaviorLua : BattleLua {
    private readonly BattleUnitLua self;

    public EnemyBehaviorLua(BattleUnit selfUnit) {
        self = BattleUnitLua.For(selfUnit);
    }
    
    public BattleUnitLua getSelf() { return self; }

    /// <summary>
    /// Only enemy units can register hooks. For any other unit source this call does nothing, so
    /// scripts get no error.
    /// </summary>
    public void registerHook(string hookName) {
        if (self.Source is BattleEnemy e) {
            e.enemyMember.RegisterLuaHook(hookName);
        }
    }
}
