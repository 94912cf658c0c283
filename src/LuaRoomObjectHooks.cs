/*
 * Calls named Lua hooks on the floor's room objects, one object at a time, by yielding one hook
 * enumerator per object. Each broadcast method loops over a ToList copy of the object list, so
 * hooks that add or remove objects don't break the loop. RunHookCoroutine looks up the object's
 * function by name and passes a Lua wrapper of the object plus any extra arguments to the shared
 * executor.
 */
using System.Collections.Generic;
using System.Linq;

public static class LuaRoomObjectHooks
{
    // Run a hook coroutine for an object, but only if the lua entity defines the hook
    public static System.Collections.IEnumerator RunHookCoroutine(RoomObjectInstance obj, string hookName, params object[] args)
    {
        var hookFunc = obj.GetHookFunction(hookName);
        // A value under the hook name that isn't a function is skipped as well, so it is never
        // called.
        if (hookFunc == null || hookFunc.Type != MoonSharp.Interpreter.DataType.Function)
        {
            yield break;
        }

        var script = obj.Header.Script;
        var objSelf = new RoomObjectLua(obj);

        // The wrapper always goes first, so onStep(5) calls the hook as hook(self, 5).
        var argList = new List<MoonSharp.Interpreter.DynValue> { MoonSharp.Interpreter.DynValue.FromObject(script, objSelf) };
        foreach (var arg in args)
            argList.Add(MoonSharp.Interpreter.DynValue.FromObject(script, arg));

        yield return LuaExecutor.Instance.RunLua(hookFunc, script, null, null, argList.ToArray());
    }

    public static System.Collections.IEnumerator onRoomStart()
    {
        foreach (var obj in FloorController.Instance.roomObjects.ToList())
            yield return RunHookCoroutine(obj, "onRoomStart");
    }

    public static System.Collections.IEnumerator onObjectLoad()
    {
        foreach (var obj in FloorController.Instance.roomObjects.ToList())
            yield return RunHookCoroutine(obj, "onObjectLoad");
    }

    public static System.Collections.IEnumerator onRoomLeave()
    {
        foreach (var obj in FloorController.Instance.roomObjects.ToList())
            yield return RunHookCoroutine(obj, "onRoomLeave");
    }

    public static System.Collections.IEnumerator onAllEnemiesDead()
    {
        foreach (var obj in FloorController.Instance.roomObjects.ToList())
            yield return RunHookCoroutine(obj, "onAllEnemiesDead");
    }

    public static System.Collections.IEnumerator onRoomCleared(int roomIndex)
    {
        foreach (var obj in FloorController.Instance.roomObjects.ToList())
            if (obj.roomIndex == roomIndex)
                yield return RunHookCoroutine(obj, "onRoomCleared", roomIndex);
    }

    public static System.Collections.IEnumerator onStep(int stepCount)
    {
        foreach (var obj in FloorController.Instance.roomObjects.ToList())
            yield return RunHookCoroutine(obj, "onStep", stepCount);
    }
}
