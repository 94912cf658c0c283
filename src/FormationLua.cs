using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using UnityEngine;
using UnityEngine.Assertions;
using static ExpeditionRNG;
using static LuaEnvironment;

/// <summary>
/// A stand-in for a FormationController instance.
/// </summary>
[MoonSharpUserData]
public class FormationLua : BattleLua {
}
