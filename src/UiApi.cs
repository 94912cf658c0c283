using System;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The Lua-facing surface: the FrameXML-shaped calls addon frames get, and the
/// Lua-side __index layer that routes colon methods to the handle's methods.
public static class UiApi
{
    static bool registered;

    // The Lua side of the handle: ui:Text(...) lands on the method table, which
    // forwards to the hidden __ud. Names come from UiFrameApi itself, so a new
    // method needs no list edit here.
    const string PreludeHead =
        "\n__FrameMethods = {}\n" +
        "__FrameMeta = { __index = function(t, k) return __FrameMethods[k] end }\n";

    /// Registers the handle types once per process, then installs the prelude and
    /// the globals on the host's script.
    public static void Register(UiHost host)
    {
        // MoonSharp type registration is process-wide, so it runs only once even when several
        // hosts register.
        if (!registered)
        {
            UserData.RegisterType<UiFrameApi>(InteropAccessMode.Default);
            UserData.RegisterType<UiTooltipApi>(InteropAccessMode.Default);
            UserData.RegisterType<UiThemeApi>(InteropAccessMode.Default);
            registered = true;
        }
        var lua = host.Lua;

        // Methods arriving as plain Lua tables forward to the handle underneath,
        // the metatable way real WoW FrameXML frames work.
        var methodNames = typeof(UiFrameApi).GetMethods(System.Reflection.BindingFlags.Public
                                                        | System.Reflection.BindingFlags.Instance
                                                        | System.Reflection.BindingFlags.DeclaredOnly)
            .Where(m => !m.IsSpecialName).Select(m => m.Name).Distinct();
        var prelude = new System.Text.StringBuilder(PreludeHead);
        foreach (var name in methodNames)
            prelude.Append("__FrameMethods." + name +
                           " = function(self, ...) local ud = rawget(self, '__ud')" +
                           "; if ud == nil then error('" + name + ": not a frame', 2) end" +
                           "; return ud:" + name + "(...) end").Append('\n');
        lua.DoString(prelude.ToString(), null, "ui_prelude");

        // Globals
        lua.Globals["CreateFrame"] = (Func<string, DynValue, DynValue, DynValue, DynValue>)((kind, name, parent, templates) =>
        {
            var pf = FrameOf(parent);
            // A nil or empty kind builds a plain "Frame".
            var def = new UiDef { Kind = string.IsNullOrEmpty(kind) ? "Frame" : kind };
            if (name.Type == DataType.String) def.Attrs["name"] = name.String;
            if (templates.Type == DataType.String) def.Attrs["inherits"] = templates.String;
            def = def.Merged(host.Template, null);
            var f = host.Build(def, pf != null ? pf.Content : null, pf, true);
            return DynValue.NewTable(f.Lua);
        });
        lua.Globals["ReleaseChildren"] = (Action<DynValue>)(h =>
        {
            var f = FrameOf(h);
            if (f == null) return;
            // Only runtime-created direct children of this frame are removed. Children from markup
            // and deeper descendants are left in place.
            foreach (var child in f.Content.GetComponentsInChildren<UiFrame>(true)
                .Where(c => c.Runtime && c.ParentFrame == f).ToList())
            {
                // Deactivating first hides the child at once, because Destroy only takes effect at
                // the end of the frame.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            host.MarkDirty();
        });
        lua.Globals["PlaySound"] = (Action<string>)(id =>
        {
            switch (id)
            {
                case "cursor": UiSounds.Cursor(); break;
                case "confirm": UiSounds.Confirm(); break;
                case "cancel": UiSounds.Cancel(); break;
                case "open": UiSounds.Open(); break;
                case "close": UiSounds.Close(); break;
                case "error": UiSounds.Error(); break;
                // Any id that isn't a named UI sound is passed straight to the menu sound player.
                default: SoundPlayer.PlayMenu(id, 1f); break;
            }
        });
        lua.Globals["GameTooltip"] = new UiTooltipApi(host);
        lua.Globals["Theme"] = new UiThemeApi(host);
        UiGame.Register(host);
    }

    public static UiFrame FrameOf(DynValue v)
    {
        if (v == null) return null;
        if (v.Type == DataType.Table)
        {
            var ud = v.Table.RawGet("__ud");
            // Script frames are tables holding the handle in __ud. A bare handle is also accepted
            // below.
            if (ud != null && ud.Type == DataType.UserData && ud.UserData.Object is UiFrameApi api)
                return api.Frame;
        }
        if (v.Type == DataType.UserData && v.UserData.Object is UiFrameApi a) return a.Frame;
        return null;
    }

    public static string Expand(string s) => s ?? "";

    /// Recolours the keyword tag with the loaded pack's "keyword" colour when the
    /// pack defines one; otherwise the text is returned unchanged.
    public static string Expand(string s, UiHost host)
    {
        s = s ?? "";
        var pack = host != null ? host.Pack : null;
        if (pack != null && s.Contains(KeywordGlossary.ColorTag) && pack.HasColor("keyword"))
            s = s.Replace(KeywordGlossary.ColorTag, "<color=#" +
                ColorUtility.ToHtmlStringRGB(pack.Color("keyword", Color.white)) + ">");
        return s;
    }

    /// Apply a texture spec to a frame's Image, resolved through UiTextures. A spec
    /// that resolves to nothing leaves the image hidden rather than drawing a wrong
    /// sprite.
    public static void SetTexture(UiFrame f, string spec)
    {
        if (f.Image == null) return;
        var sprite = UiTextures.Resolve(spec, f.Host);
        f.Image.sprite = sprite;
        f.Image.type = Image.Type.Simple;
        f.Image.enabled = sprite != null;
    }

    /// Resolve a colour argument: a hex string while no pack is loaded, a palette
    /// name from the loaded pack otherwise, or the given fallback.
    public static Color ColourOf(UiHost host, DynValue v, Color fallback)
    {
        if (v == null || v.IsNil()) return fallback;
        if (v.Type == DataType.String)
        {
            // Hex strings are parsed only while no pack is loaded. Once a pack is loaded, every
            // string is looked up as a palette name.
            if (host.Pack == null)
                return ColorUtility.TryParseHtmlString(v.String, out var c) ? c : fallback;
            return host.Pack.Color(v.String, fallback);
        }
        return fallback;
    }
}
