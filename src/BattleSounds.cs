using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// The fight's sounds. An action names its own in its Lua <c>sounds</c> table (<c>cast</c>,
/// <c>heal</c>, <c>miss</c>, ...): a sound id plays that sound, <c>false</c> keeps the action
/// silent, and a missing entry falls back to the battle's default for that moment, read from the
/// core base's <c>sound_defaults.lua</c> (a table of moment → sound id).
/// </summary>
public static class BattleSounds
{
    private const string DefaultsModule = "sound_defaults";

    private static Table defaults;
    private static Script defaultsFor;

    /// <summary>The default sound for a moment of the fight ("death", "charge", "cast", ...).</summary>
    public static void PlayDefault(string moment)
    {
        PlayValue(Default(moment), 1f, 1f);
    }

    public static void PlayCast(ActionInstance action) => PlayFor(action, "cast");

    public static void PlayHeal(ActionInstance action) => PlayFor(action, "heal");

    public static void PlayMiss(ActionInstance action) => PlayFor(action, "miss");

    public static void PlayHit(ActionInstance action) => PlayFor(action, "hit");

    /// <summary>
    /// Plays a sound named by a Lua value: a string is a sound id. Anything else, or an id no
    /// sound has, plays nothing. True when a sound played.
    /// </summary>
    public static bool PlayValue(DynValue value, float volume, float pitch)
    {
        if (value == null || value.Type != DataType.String || string.IsNullOrEmpty(value.String)) return false;
        if (!SoundLibrary.Exists(value.String)) return false;
        SoundPlayer.Play(value.String, volume, pitch);
        return true;
    }

    private static void PlayFor(ActionInstance action, string moment)
    {
        DynValue own = Own(action, moment);
        // false silences the moment; nil leaves it to the default.
        if (own.Type == DataType.Boolean && !own.Boolean) return;
        PlayValue(own.IsNil() ? Default(moment) : own, 1f, 1f);
    }

    private static DynValue Own(ActionInstance action, string moment)
    {
        IActionSource source = action?.Source;
        DynValue sounds = source is ActionHeader ability ? ability.Sounds
            : source is ConsumableHeader item ? item.Sounds
            : null;
        if (sounds == null || sounds.Type != DataType.Table) return DynValue.Nil;
        return sounds.Table.Get(moment);
    }

    private static DynValue Default(string moment)
    {
        Table table = Defaults();
        return table != null && !string.IsNullOrEmpty(moment) ? table.Get(moment) : DynValue.Nil;
    }

    /// <summary>The defaults table, loaded once per core script (a reload brings a new one).</summary>
    private static Table Defaults()
    {
        Script core = LuaEnvironment.Instance?.CoreScript;
        if (core == null) return null;
        if (defaultsFor == core) return defaults;
        defaultsFor = core;
        defaults = null;
        try
        {
            DynValue require = core.Globals.Get("require");
            if (require.Type == DataType.Function || require.Type == DataType.ClrFunction)
            {
                DynValue result = core.Call(require, DynValue.NewString(DefaultsModule));
                if (result.Type == DataType.Table) defaults = result.Table;
            }
        }
        catch (InterpreterException e)
        {
            Debug.LogWarning("[BattleSounds] " + DefaultsModule + ".lua: " + e.DecoratedMessage);
        }
        return defaults;
    }
}
