/*
 * Each getter looks up a named function on the header's Lua table and calls it through the
 * header's script. It returns the result only when that result is a string. Otherwise, or when the
 * call throws any exception, it falls back to the JSON field, or to null for the tooltip.
 */
using MoonSharp.Interpreter;

/// <summary>
/// Shared implementations of the Lua-overridable getters that all BaseHeader
/// subclasses expose (getDisplayName, getDescription, getTargetTooltip). Each
/// header class delegates and adds its own type-specific getters.
/// </summary>
public static class LuaJsonOverrides
{
    /// <summary>
    /// Unlike the other two getters, the Lua function here receives the header's Json wrapped as
    /// userdata rather than the lua argument.
    /// </summary>
    public static string GetDisplayName<TJson>(BaseHeader<TJson> header, ExpeditionLua lua)
        where TJson : BaseJson
    {
        DynValue result = header.Table.Get("getDisplayName");
        if (result.Type == DataType.Function)
        {
            try
            {
                DynValue value = header.Script.Call(result, UserData.Create(header.Json));
                if (value.Type == DataType.String)
                    return value.String;
            }
            catch (System.Exception)
            {
                return header.Json.displayName;
            }
        }
        return header.Json.displayName;
    }

    /// <summary>
    /// Declared as an extension method, so callers can write header.GetDescription(lua). The Lua
    /// function receives lua itself.
    /// </summary>
    public static string GetDescription<TJson>(this BaseHeader<TJson> header, ExpeditionLua lua)
        where TJson : BaseJson
    {
        DynValue result = header.Table.Get("getDescription");
        if (result.Type == DataType.Function)
        {
            try
            {
                DynValue value = header.Script.Call(result, lua);
                if (value.Type == DataType.String)
                    return value.String;
            }
            catch (System.Exception)
            {
                return header.Json.description;
            }
        }
        return header.Json.description;
    }

    /// <summary>
    /// The tooltip has no JSON fallback, so a missing function, a non-string result and a thrown
    /// error all yield null.
    /// </summary>
    public static string GetTargetTooltip<TJson>(BaseHeader<TJson> header, ExpeditionLua lua)
        where TJson : BaseJson
    {
        DynValue result = header.Table.Get("getTargetTooltip");
        if (result.Type == DataType.Function)
        {
            try
            {
                DynValue value = header.Script.Call(result, lua);
                if (value.Type == DataType.String)
                    return value.String;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
        return null;
    }
}
