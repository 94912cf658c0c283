using System;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The face a pack's Lua sees: find elements, move them, write to them, change
/// them.
///
/// What Lua does NOT do, on purpose, is decide *when a battle starts*. Entries
/// are built by the game; Lua moves them, restyles them and redecorates the
/// frame. Population is never the pack's business.
[MoonSharpUserData]
public sealed class HudLuaApi
{
    private readonly HudPack pack;
    private readonly Transform root;

    [MoonSharpHidden]
    public HudLuaApi(HudPack p, Transform r) { pack = p; root = r; }

    /// A child by path (`JoyLeft/head`) or, failing that, by name.
    public HudElementLua find(string path)
    {
        // A path through Find is tried first; only if that misses is every descendant, inactive
        // ones included, searched by name, and the first match in hierarchy order wins.
        var t = root.Find(path)
                ?? System.Linq.Enumerable.FirstOrDefault(root.GetComponentsInChildren<Transform>(true),
                    c => c.name == path);
        return t != null ? new HudElementLua(t, pack) : null;
    }

    /// Add a text element. `style` names one of the pack's text styles.
    public HudElementLua text(DynValue parent, string name, DynValue style)
    {
        var p = Parent(parent); if (p == null) return null;
        // Only a string style is passed through as a named style reference; any other Lua value
        // becomes null.
        JToken s = style.Type == DataType.String ? (JToken)style.String : null;
        var txt = PackBattleHud.AddText(p, name, s);
        return new HudElementLua(txt.transform, pack);
    }

    /// Add an image element from the pack.
    public HudElementLua image(DynValue parent, string name, string file)
    {
        var p = Parent(parent); if (p == null) return null;
        var img = PackBattleHud.AddImage(p, name);
        img.sprite = pack.LoadSprite(file);
        img.preserveAspect = true;
        // The element is kept out of any layout group on the parent, so it stays where the script
        // places it.
        img.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        return new HudElementLua(img.transform, pack);
    }

    /// Add a frame-styled panel.
    public HudElementLua frame(DynValue parent, string name, string frameName)
    {
        var p = Parent(parent); if (p == null) return null;
        var img = PackBattleHud.AddImage(p, name);
        img.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        pack.Frame(frameName)?.Apply(img);
        return new HudElementLua(img.transform, pack);
    }

    /// The entry the acting unit uses, for Lua that wants to read live battle
    /// state. Null outside a turn.
    public HudElementLua actingEntry()
    {
        var bc = BattleController.Instance;
        // Outside a turn, or with no controller, there is no acting unit and the lookup stops
        // here.
        var unit = bc != null && bc.isTakingTurn ? bc.currentUnit : null;
        // Enemy units never get an entry back.
        if (unit == null || unit.IsEnemy) return null;
        var entry = System.Linq.Enumerable.FirstOrDefault(root.GetComponentsInChildren<LowerEntryUI>(true),
            e => e.LinkedUnit == unit);
        return entry != null ? new HudElementLua(entry.transform, pack) : null;
    }

    public void log(string message) => Debug.Log($"[HudLua {pack.Id}] {message}");

    private RectTransform Parent(DynValue v)
    {
        // A parent may be an element handle, a path string or anything else; anything else means
        // the root.
        if (v.Type == DataType.UserData && v.UserData.Object is HudElementLua e) return e.Rect;
        // A string path that finds nothing yields null, and the callers then create nothing.
        if (v.Type == DataType.String) return find(v.String)?.Rect;
        return root as RectTransform;
    }
}

[MoonSharpUserData]
public sealed class HudElementLua
{
    private readonly Transform t;
    private readonly HudPack pack;

    [MoonSharpHidden]
    public HudElementLua(Transform transform, HudPack p) { t = transform; pack = p; }

    [MoonSharpHidden] public RectTransform Rect => t as RectTransform;

    public string name => t != null ? t.name : null;

    public HudElementLua child(string path)
    {
        var c = t != null ? t.Find(path) : null;
        return c != null ? new HudElementLua(c, pack) : null;
    }

    public void setText(string value)
    {
        // A null value clears the text rather than leaving the old one.
        if (t != null && t.TryGetComponent<TMP_Text>(out var txt)) txt.text = value ?? "";
    }

    public string getText() => t != null && t.TryGetComponent<TMP_Text>(out var txt) ? txt.text : null;

    public void setColor(string colour)
    {
        // The current colour is the fallback, so an unreadable colour leaves the graphic
        // unchanged.
        if (t != null && t.TryGetComponent<Graphic>(out var g)) g.color = pack.Color(colour, g.color);
    }

    /// <summary>
    /// SetActive is only called when the state actually changes.
    /// </summary>
    public void setVisible(bool on) { if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on); }

    public void setRect(float x, float y, float w, float h) =>
        PackBattleHud.PlacePart(Rect, new JArray { x, y, w, h });

    /// <summary>
    /// Lua's y grows downward, so it is negated for Unity's upward anchored position; setPos(10,
    /// 20) gives (10, -20).
    /// </summary>
    public void setPos(float x, float y) { if (Rect != null) Rect.anchoredPosition = new Vector2(x, -y); }
    public void setSize(float w, float h) { if (Rect != null) Rect.sizeDelta = new Vector2(w, h); }
    public void setRotation(float degrees) { if (t != null) t.localRotation = Quaternion.Euler(0, 0, degrees); }

    public void setFrame(string frameName)
    {
        if (t != null && t.TryGetComponent<Image>(out var img)) pack.Frame(frameName)?.Apply(img);
    }

    public void setStyle(string style)
    {
        // The string is passed on as a JSON string token, so it names one of the pack's text
        // styles.
        if (t != null && t.TryGetComponent<TMP_Text>(out var txt))
            HudText.Apply(txt, (JToken)style, pack);
    }
}
