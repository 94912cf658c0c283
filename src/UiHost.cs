using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The UI side of a HUD pack. A pack's <c>hud.json</c> (or <c>hud.xml</c>) names its
/// screens under <c>screens</c>, each an addon-style XML file (<see cref="UiXml"/>):
/// <c>"screens": { "title": "ui/title.xml", "options": "ui/options.xml" }</c>. A file
/// holds the <c>&lt;Screen&gt;</c> for its id (named after the key unless it names
/// itself), any number of templates, <c>&lt;Include file&gt;</c>s and
/// <c>&lt;Script file&gt;</c>s.
///
/// One host per pack: it owns the pack's single Lua engine (with the FrameXML
/// globals from <see cref="UiApi"/> and the <c>Game</c> table from <see cref="UiGame"/>),
/// builds frames from their definitions, runs their handlers and passes game events to
/// the frames that registered for them. A screen the chosen pack defines takes the
/// place of the game's own: callers ask <see cref="Replaces"/> and then
/// <c>UiHost.Current.OpenScreen(id)</c>.
///
/// Load and Lua errors never reach the game: they are logged and gathered in
/// <see cref="Warnings"/>, and a frame whose handler fails just does nothing.
/// </summary>
public sealed class UiHost
{
    // ---- the hosts ----------------------------------------------------------------------

    /// <summary>Hosts by pack id, built on first ask; null is cached for an id with no UI.</summary>
    private static readonly Dictionary<string, UiHost> Hosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The host of the chosen HUD, or null when that HUD draws no screens of its own.</summary>
    public static UiHost Current => For(HudPacks.Chosen);

    /// <summary>
    /// The host of one pack, read from its folder the first time it is asked for. The two
    /// built-in HUD ids never appear among <see cref="HudPacks.Packs"/>, but a folder under
    /// their name may still carry screens, so the folder is read directly for them.
    /// </summary>
    public static UiHost For(string packId)
    {
        if (string.IsNullOrEmpty(packId)) return null;
        if (Hosts.TryGetValue(packId, out UiHost known)) return known;

        HudPack pack = HudPacks.Find(packId);
        if (pack == null)
        {
            string folder = Path.Combine(HudPacks.Root, packId);
            if (Directory.Exists(folder)) pack = HudPack.Load(folder);
        }

        UiHost host = pack != null && pack.Screens != null && pack.Screens.Count > 0 ? new UiHost(pack) : null;
        Hosts[packId] = host;
        return host;
    }

    /// <summary>
    /// Forgets every host, so the next ask reads the packs' XML and Lua again. Screens already
    /// open keep the host they were built by until they close.
    /// </summary>
    public static void ReloadAll()
    {
        Hosts.Clear();
    }

    /// <summary>Whether the chosen HUD draws the screen <paramref name="screenId"/> itself.</summary>
    public static bool Replaces(string screenId)
    {
        UiHost host = Current;
        return host != null && host.HasScreen(screenId);
    }

    /// <summary>Raises a game event in every loaded pack (WoW's event dispatch, with no payload).</summary>
    public static void FireAll(string eventName)
    {
        foreach (UiHost host in Hosts.Values.Where(h => h != null).ToList())
            host.Fire(eventName, DynValue.Nil);
    }

    /// <summary>
    /// A text alignment from WoW's justifyH (LEFT, CENTER, RIGHT) and justifyV (TOP, MIDDLE,
    /// BOTTOM). A missing or unknown side keeps that side of <paramref name="fallback"/>.
    /// </summary>
    public static TextAlignmentOptions Alignment(string justifyH, string justifyV, TextAlignmentOptions fallback)
    {
        // Columns 0..2 are left, centre, right; rows 0..2 are top, middle, bottom.
        int column, row;
        switch (fallback)
        {
            case TextAlignmentOptions.TopLeft: column = 0; row = 0; break;
            case TextAlignmentOptions.Top: column = 1; row = 0; break;
            case TextAlignmentOptions.TopRight: column = 2; row = 0; break;
            case TextAlignmentOptions.Left: column = 0; row = 1; break;
            case TextAlignmentOptions.Right: column = 2; row = 1; break;
            case TextAlignmentOptions.BottomLeft: column = 0; row = 2; break;
            case TextAlignmentOptions.Bottom: column = 1; row = 2; break;
            case TextAlignmentOptions.BottomRight: column = 2; row = 2; break;
            default: column = 1; row = 1; break;
        }

        switch ((justifyH ?? "").ToUpperInvariant())
        {
            case "LEFT": column = 0; break;
            case "CENTER": column = 1; break;
            case "RIGHT": column = 2; break;
        }
        switch ((justifyV ?? "").ToUpperInvariant())
        {
            case "TOP": row = 0; break;
            case "MIDDLE": row = 1; break;
            case "BOTTOM": row = 2; break;
        }

        TextAlignmentOptions[] grid =
        {
            TextAlignmentOptions.TopLeft, TextAlignmentOptions.Top, TextAlignmentOptions.TopRight,
            TextAlignmentOptions.Left, TextAlignmentOptions.Center, TextAlignmentOptions.Right,
            TextAlignmentOptions.BottomLeft, TextAlignmentOptions.Bottom, TextAlignmentOptions.BottomRight,
        };
        return grid[row * 3 + column];
    }

    /// <summary>
    /// A cell of the equip page's preview grid, in reference-canvas units: narrow is the field
    /// menu's 450-unit grid cell alone, wide is that cell with its 50-unit gap.
    /// </summary>
    public const float EquipPreviewNarrow = 450f, EquipPreviewWide = 500f;

    /// <summary>
    /// How many cells <paramref name="cellWidth"/> wide fit across <paramref name="span"/> of
    /// the reference canvas's width (1 is all of it); never fewer than one.
    /// </summary>
    public static int GridColumns(float span, float cellWidth) =>
        Mathf.Max(1, Mathf.FloorToInt(span * CodeUIBuilder.ReferenceResolution.x / cellWidth));

    // ---- one host -----------------------------------------------------------------------

    public HudPack Pack { get; }
    public string PackId => Pack?.Id;

    /// <summary>The pack's Lua engine: every XML script and handler of the pack runs here.</summary>
    public Script Lua { get; }

    /// <summary>Everything that went wrong loading or running the pack's XML and Lua.</summary>
    public readonly List<string> Warnings = new();

    private UiTooltip tooltip;

    /// <summary>The one tooltip the pack's frames share.</summary>
    public UiTooltip Tooltip => tooltip ??= new UiTooltip(this);

    /// <summary>
    /// Whether hovered frames get the game's pointing finger; a pack turns it off with
    /// <c>"finger": false</c> in its hud.json.
    /// </summary>
    public bool ShowsFinger => Pack?.Json?["finger"] == null || (bool)Pack.Json["finger"];

    private readonly Dictionary<string, UiDef> templates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UiDef> screens = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> loadedFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UiFrame> named = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<UiFrame>> events = new(StringComparer.Ordinal);
    private bool dirty;
    private int unnamed;
    private bool loading = true;

    /// <summary>Frames built during one top-level <see cref="Build"/>, anchored once all exist.</summary>
    private List<UiFrame> building;

    private UiHost(HudPack pack)
    {
        Pack = pack;
        Lua = new Script(CoreModules.Preset_SoftSandbox);
        Lua.Options.DebugPrint = s => Debug.Log("[Ui " + pack.Id + "] " + s);

        try
        {
            UiApi.Register(this);
        }
        catch (Exception ex)
        {
            Warn("registering the UI API: " + Message(ex));
        }

        foreach (JProperty screen in pack.Screens.Properties())
        {
            if (screen.Value.Type == JTokenType.String)
                LoadFile(pack.FilePath((string)screen.Value), screen.Name);
            else if (screen.Value is JArray files)
                foreach (JToken file in files)
                    LoadFile(pack.FilePath((string)file), screen.Name);
        }

        foreach (string w in Warnings) Debug.LogWarning("[UiHost " + pack.Id + "] " + w);
        loading = false;
    }

    /// <summary>Reads one XML file: its includes, then its scripts, then its frames.</summary>
    private void LoadFile(string path, string screenId)
    {
        if (string.IsNullOrEmpty(path) || !loadedFiles.Add(Path.GetFullPath(path))) return;
        if (!File.Exists(path))
        {
            Warn("missing file '" + Path.GetFileName(path) + "'");
            return;
        }

        UiXml.Document doc;
        try
        {
            doc = UiXml.Parse(path);
        }
        catch (Exception ex)
        {
            Warn(Path.GetFileName(path) + ": " + ex.Message);
            return;
        }

        string folder = Path.GetDirectoryName(path) ?? "";
        foreach (string include in doc.Includes)
            LoadFile(Path.Combine(folder, include.Replace('/', Path.DirectorySeparatorChar)), null);

        foreach (string file in doc.ScriptFiles)
        {
            string script = Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(script))
            {
                Warn(Path.GetFileName(path) + ": missing script '" + file + "'");
                continue;
            }
            try
            {
                Lua.DoString(File.ReadAllText(script), null, file);
            }
            catch (Exception ex)
            {
                Warn(file + ": " + Message(ex));
            }
        }

        foreach (UiDef def in doc.Defs)
        {
            if (string.Equals(def.Kind, "Screen", StringComparison.OrdinalIgnoreCase) && !def.Virtual)
            {
                string id = def.Name ?? screenId;
                if (string.IsNullOrEmpty(id))
                {
                    Warn(def.SourceFile + ": a Screen with no name");
                    continue;
                }
                screens[id] = def;
            }
            else if (!string.IsNullOrEmpty(def.Name))
            {
                templates[def.Name] = def;
            }
        }
    }

    /// <summary>The template of that name, for <c>inherits</c>; null when there is none.</summary>
    public UiDef Template(string name)
    {
        return !string.IsNullOrEmpty(name) && templates.TryGetValue(name, out UiDef def) ? def : null;
    }

    public bool HasScreen(string id)
    {
        return !string.IsNullOrEmpty(id) && screens.ContainsKey(id);
    }

    /// <summary>
    /// Builds the screen <paramref name="id"/> on a canvas of its own above the game at
    /// <paramref name="sortingOrder"/> and hands it the cursor. With an
    /// <paramref name="owner"/>, the screen goes when the owner goes. Null when the pack has
    /// no such screen or it could not be built.
    /// </summary>
    public UiScreen OpenScreen(string id, Transform owner = null, int sortingOrder = 0)
    {
        if (!screens.TryGetValue(id ?? "", out UiDef def)) return null;

        Canvas canvas = CodeUIBuilder.CreateCanvas(null, "UiScreen " + id, sortingOrder);
        UiScreen screen = canvas.gameObject.AddComponent<UiScreen>();
        UiFrame root;
        try
        {
            root = Build(def.Merged(Template), canvas.transform, null, false);
        }
        catch (Exception ex)
        {
            Warn("screen '" + id + "': " + Message(ex));
            UnityEngine.Object.Destroy(canvas.gameObject);
            return null;
        }

        // A screen without anchors covers the whole canvas.
        if (root.Anchors.Count == 0)
        {
            root.Anchors.Add(new UiAnchorDef { Point = "TOPLEFT" });
            root.Anchors.Add(new UiAnchorDef { Point = "BOTTOMRIGHT" });
            root.ApplyAnchors();
        }

        // A screen that pops in grows from nothing; UiScreen waits for the grow to land.
        if (def.Flag("pop")) root.gameObject.AddComponent<SmoothScaler>();

        if (owner != null)
        {
            if (!owner.TryGetComponent(out UiOwnerLink link)) link = owner.gameObject.AddComponent<UiOwnerLink>();
            link.Screens.Add(canvas.gameObject);
        }

        screen.Bind(this, id, root);
        return screen;
    }

    // ---- building frames ------------------------------------------------------------------

    /// <summary>
    /// Builds one frame and everything declared under it: its regions, child frames, layout
    /// and handlers; OnLoad runs once its children exist. <paramref name="runtime"/> marks a
    /// frame made by <c>CreateFrame</c>, which <c>ReleaseChildren</c> may take away again.
    /// </summary>
    public UiFrame Build(UiDef def, Transform parent, UiFrame parentFrame, bool runtime)
    {
        def = def.Merged(Template);
        bool top = building == null;
        if (top) building = new List<UiFrame>();
        try
        {
            UiFrame frame = BuildOne(def, parent, parentFrame, runtime);
            if (top)
            {
                // Anchors are applied once the whole tree exists, so a frame may anchor to a
                // sibling declared after it.
                foreach (UiFrame f in building)
                    if (f != null) f.ApplyAnchors();
            }
            return frame;
        }
        finally
        {
            if (top) building = null;
        }
    }

    private UiFrame BuildOne(UiDef def, Transform parent, UiFrame parentFrame, bool runtime)
    {
        string kind = string.IsNullOrEmpty(def.Kind) ? "Frame" : def.Kind;
        string name = def.Name;
        if (name != null && name.StartsWith("$parent", StringComparison.Ordinal))
            name = (parentFrame?.FrameName ?? "") + name.Substring("$parent".Length);

        var go = new GameObject(name ?? def.Attr("parentKey") ?? kind, typeof(RectTransform));
        go.layer = 5;
        go.transform.SetParent(parent, false);

        bool adjustable = def.Scripts.ContainsKey("OnLeftRight");
        UiFrame frame = adjustable ? go.AddComponent<UiAdjustableFrame>() : go.AddComponent<UiFrame>();
        frame.Kind = kind;
        frame.FrameName = name;
        frame.ParentFrame = parentFrame;
        frame.Runtime = runtime;
        frame.Content = frame.Rect;
        frame.Lua = NewFrameTable(frame);

        if (!string.IsNullOrEmpty(name))
        {
            named[name] = frame;
            Lua.Globals[name] = frame.Lua;
        }
        string parentKey = def.Attr("parentKey");
        if (!string.IsNullOrEmpty(parentKey) && parentFrame != null) parentFrame.Lua[parentKey] = frame.Lua;

        if (def.Size != null)
        {
            frame.Width = def.Size.Value.x;
            frame.Height = def.Size.Value.y;
        }
        foreach (UiAnchorDef a in def.Anchors)
        {
            string relative = a.RelativeTo;
            if (relative != null && relative.StartsWith("$parent", StringComparison.Ordinal) && relative != "$parent")
                relative = (parentFrame?.FrameName ?? "") + relative.Substring("$parent".Length);
            frame.Anchors.Add(new UiAnchorDef
            {
                Point = a.Point, RelativeTo = relative, RelativePoint = a.RelativePoint, X = a.X, Y = a.Y,
            });
        }

        frame.FrameNormal = def.Attr("frame");
        frame.FrameLit = def.Attr("frameLit");
        frame.FrameOff = def.Attr("frameOff");
        frame.StyleNormal = def.Attr("style");
        frame.StyleLit = def.Attr("styleLit");
        frame.StyleOff = def.Attr("styleOff");
        frame.Tooltip = def.Attr("tooltip");
        frame.Finger = def.Attr("finger");
        frame.FitText = def.Flag("fit");
        frame.PassKeys = def.Flag("passKeys");

        // The host is set last among the fields: the frame's enable and disable hooks only
        // report to a host once it has one.
        frame.Host = this;
        building?.Add(frame);

        switch (kind)
        {
            case "Texture": BuildTexture(frame, def); break;
            case "FontString": BuildFontString(frame, def); break;
            case "Button": BuildButton(frame, def); break;
            case "StatusBar": BuildStatusBar(frame, def); break;
            case "ScrollFrame": BuildScrollFrame(frame, def); break;
            default:
                if (!string.IsNullOrEmpty(frame.FrameNormal)) frame.SetBackdrop(frame.FrameNormal);
                break;
        }

        if (def.Attr("alpha") is { } alpha && float.TryParse(alpha, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float a1))
            (go.TryGetComponent(out CanvasGroup group) ? group : go.AddComponent<CanvasGroup>()).alpha = a1;
        if (def.Attr("scale") is { } scale && float.TryParse(scale, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float s1))
            go.transform.localScale = new Vector3(s1, s1, 1f);

        if (def.Layout != null) ApplyLayout(frame, def.Layout);

        // Regions draw in layer order (BACKGROUND first); they sit on the frame itself, while
        // child frames go into its content (the scroll content for a ScrollFrame).
        foreach (var (_, region) in def.Regions.Select((r, i) => (r, i)).OrderBy(p => p.r.Layer).ThenBy(p => p.i)
                     .Select(p => p.r))
            BuildOne(region.Merged(Template), frame.Rect, frame, runtime);
        foreach (UiDef child in def.Frames)
            BuildOne(child.Merged(Template), frame.Content, frame, runtime);

        foreach (KeyValuePair<string, UiScriptDef> script in def.Scripts)
        {
            DynValue fn = Compile(script.Key, script.Value);
            if (fn != null) frame.Scripts[script.Key] = fn;
        }

        if (frame.IsButton) frame.RefreshButtonVisual(true);

        Call(frame, "OnLoad");
        if (def.Flag("hidden")) go.SetActive(false);
        return frame;
    }

    private Table NewFrameTable(UiFrame frame)
    {
        var table = new Table(Lua);
        table.Set("__ud", UserData.Create(new UiFrameApi(frame)));
        DynValue meta = Lua.Globals.Get("__FrameMeta");
        if (meta.Type == DataType.Table) table.MetaTable = meta.Table;
        return table;
    }

    private void BuildTexture(UiFrame frame, UiDef def)
    {
        frame.gameObject.AddComponent<CanvasRenderer>();
        frame.Image = frame.gameObject.AddComponent<Image>();
        frame.Image.raycastTarget = false;
        if (def.Attr("color") is { } color) frame.Image.color = UiApi.ColourOf(this, DynValue.NewString(color), Color.white);
        if (!string.IsNullOrEmpty(frame.FrameNormal)) frame.SetBackdrop(frame.FrameNormal);
        string file = def.Attr("file") ?? def.Attr("texture");
        if (!string.IsNullOrEmpty(file)) UiApi.SetTexture(frame, file);
    }

    private void BuildFontString(UiFrame frame, UiDef def)
    {
        frame.gameObject.AddComponent<CanvasRenderer>();
        frame.Text = frame.gameObject.AddComponent<TextMeshProUGUI>();
        SetupText(frame.Text, def);
        frame.ApplyStyle(frame.StyleNormal);
        frame.Text.text = UiApi.Expand(def.Attr("text"), this);
    }

    private void BuildButton(UiFrame frame, UiDef def)
    {
        // The backdrop takes the pointer even without art, so hover and clicks work.
        frame.EnsureBackdrop();

        RectTransform label = CodeUIBuilder.CreateRect(frame.Rect, "Text");
        CodeUIBuilder.Stretch(label);
        label.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        label.gameObject.AddComponent<CanvasRenderer>();
        frame.Text = label.gameObject.AddComponent<TextMeshProUGUI>();
        SetupText(frame.Text, def);
        frame.Text.text = UiApi.Expand(def.Attr("text"), this);

        // The selectable is added after the frame so it finds the frame as its hover target.
        var button = frame.gameObject.AddComponent<HoverButton>();
        button.transition = Selectable.Transition.None;
        button.targetGraphic = frame.Image;
        button.onClick.AddListener(() => Click(frame, "LeftButton"));
        frame.ButtonEnabled = !def.Flag("disabled");
    }

    private void BuildStatusBar(UiFrame frame, UiDef def)
    {
        if (!string.IsNullOrEmpty(frame.FrameNormal)) frame.SetBackdrop(frame.FrameNormal);

        Image fill = CodeUIBuilder.CreatePanel(frame.Rect, "Fill", Color.white, true, false);
        fill.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        HudFrame art = Pack?.Frame(def.Attr("fillFrame"));
        if (art != null) art.Apply(fill);
        if (def.Attr("fillColor") is { } color)
            fill.color = HudFrames.AsWrittenAny(UiApi.ColourOf(this, DynValue.NewString(color), fill.color));
        frame.Fill = fill;

        frame.Min = Number(def.Attr("minValue"), 0f);
        frame.Max = Number(def.Attr("maxValue"), 1f);
        frame.Value = Number(def.Attr("value"), 0f);
        frame.RefreshBar();
    }

    private void BuildScrollFrame(UiFrame frame, UiDef def)
    {
        if (!string.IsNullOrEmpty(frame.FrameNormal)) frame.SetBackdrop(frame.FrameNormal);

        RectTransform viewport = CodeUIBuilder.CreateRect(frame.Rect, "Viewport");
        CodeUIBuilder.Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        RectTransform content = CodeUIBuilder.CreateRect(viewport, "Content");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = content.offsetMax = Vector2.zero;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = frame.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;

        frame.Scroll = scroll;
        frame.Content = content;
        frame.gameObject.AddComponent<UiScrollKeeper>().Scroll = scroll;
    }

    private static void ApplyLayout(UiFrame frame, UiLayoutDef layout)
    {
        GameObject go = frame.Content.gameObject;
        var padding = new RectOffset(Mathf.RoundToInt(layout.Padding.x), Mathf.RoundToInt(layout.Padding.z),
            Mathf.RoundToInt(layout.Padding.y), Mathf.RoundToInt(layout.Padding.w));
        TextAnchor align = Anchor(layout.Align);

        if (layout.Type == "grid")
        {
            var grid = go.AddComponent<GridLayoutGroup>();
            grid.padding = padding;
            grid.childAlignment = align;
            grid.spacing = new Vector2(layout.Spacing, layout.SpacingY < 0 ? layout.Spacing : layout.SpacingY);
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = Mathf.Max(1, layout.Columns);
            // A cell of 0 follows the size of the first child.
            if (layout.Cell.x > 0 && layout.Cell.y > 0) grid.cellSize = layout.Cell;
            else go.AddComponent<UiGridFit>();
            return;
        }

        HorizontalOrVerticalLayoutGroup group = layout.Type == "horizontal"
            ? go.AddComponent<HorizontalLayoutGroup>()
            : go.AddComponent<VerticalLayoutGroup>();
        group.padding = padding;
        group.childAlignment = align;
        group.spacing = layout.Spacing;
        // Children keep their own sizes unless the layout fills across.
        group.childControlWidth = layout.Type != "horizontal" && layout.Fill;
        group.childControlHeight = layout.Type == "horizontal" && layout.Fill;
        group.childForceExpandWidth = layout.Type != "horizontal" && layout.Fill;
        group.childForceExpandHeight = layout.Type == "horizontal" && layout.Fill;
    }

    private static TextAnchor Anchor(string point) => point switch
    {
        "TOP" => TextAnchor.UpperCenter,
        "TOPRIGHT" => TextAnchor.UpperRight,
        "LEFT" => TextAnchor.MiddleLeft,
        "CENTER" => TextAnchor.MiddleCenter,
        "RIGHT" => TextAnchor.MiddleRight,
        "BOTTOMLEFT" => TextAnchor.LowerLeft,
        "BOTTOM" => TextAnchor.LowerCenter,
        "BOTTOMRIGHT" => TextAnchor.LowerRight,
        _ => TextAnchor.UpperLeft,
    };

    private static float Number(string s, float fallback) =>
        s != null && float.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : fallback;

    /// <summary>
    /// Sets a text up from a FontString-shaped definition: the game's font, <c>size</c>,
    /// <c>color</c>, <c>justifyH</c>/<c>justifyV</c> and <c>wrap</c>. Texts never take the
    /// pointer.
    /// </summary>
    public void SetupText(TMP_Text text, UiDef def)
    {
        if (text == null) return;
        if (CodeUIBuilder.DefaultFont != null) text.font = CodeUIBuilder.DefaultFont;
        text.raycastTarget = false;
        text.richText = true;
        text.fontSize = Number(def?.Attr("size"), 24f);
        text.color = UiApi.ColourOf(this, def?.Attr("color") is { } c ? DynValue.NewString(c) : null, Color.white);
        text.alignment = Alignment(def?.Attr("justifyH"), def?.Attr("justifyV"),
            def != null && def.Kind == "Button" ? TextAlignmentOptions.Center : TextAlignmentOptions.Left);
        text.textWrappingMode = def != null && def.Flag("wrap") ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
    }

    // ---- handlers and events ------------------------------------------------------------

    /// <summary>
    /// An XML handler as a Lua function. Inline code becomes the body of a function of
    /// <c>self</c> and the handler's arguments; <c>function="Name"</c> names a global that is
    /// looked up when the handler runs.
    /// </summary>
    private DynValue Compile(string handler, UiScriptDef script)
    {
        if (!string.IsNullOrEmpty(script.Function)) return DynValue.NewString(script.Function);
        if (string.IsNullOrWhiteSpace(script.Code)) return null;
        try
        {
            return Lua.DoString("return function(" + Parameters(handler) + ")\n" + script.Code + "\nend", null,
                script.Where);
        }
        catch (Exception ex)
        {
            Warn(script.Where + ": " + Message(ex));
            return null;
        }
    }

    /// <summary>The argument names an inline handler body sees, after WoW's.</summary>
    private static string Parameters(string handler) => handler switch
    {
        "OnEvent" => "self, event, ...",
        "OnClick" => "self, button",
        "OnUpdate" => "self, elapsed",
        "OnLeftRight" => "self, direction",
        "OnAction" => "self, action",
        "OnNavigate" => "self, from, direction",
        _ => "self, ...",
    };

    /// <summary>
    /// Runs a frame's handler with the frame as <c>self</c>; nil when the frame has none or
    /// the handler fails (the failure goes to <see cref="Warnings"/>).
    /// </summary>
    public DynValue Call(UiFrame frame, string handler, params DynValue[] args)
    {
        if (frame == null || !frame.Scripts.TryGetValue(handler, out DynValue fn)) return DynValue.Nil;
        if (fn.Type == DataType.String)
        {
            string global = fn.String;
            fn = Lua.Globals.Get(global);
            if (fn.Type != DataType.Function && fn.Type != DataType.ClrFunction)
            {
                Warn((frame.FrameName ?? frame.Kind) + "." + handler + ": no function '" + global + "'");
                frame.Scripts.Remove(handler);
                return DynValue.Nil;
            }
        }

        var all = new DynValue[(args?.Length ?? 0) + 1];
        all[0] = DynValue.NewTable(frame.Lua);
        if (args != null) Array.Copy(args, 0, all, 1, args.Length);
        try
        {
            return Lua.Call(fn, all);
        }
        catch (Exception ex)
        {
            Warn((frame.FrameName ?? frame.Kind) + "." + handler + ": " + Message(ex));
            return DynValue.Nil;
        }
    }

    /// <summary>A click on a button frame; a disabled button takes none.</summary>
    public void Click(UiFrame frame, string button)
    {
        if (frame == null || !frame.ButtonEnabled) return;
        Call(frame, "OnClick", DynValue.NewString(button));
    }

    public void Register(UiFrame frame, string eventName)
    {
        if (frame == null || string.IsNullOrEmpty(eventName)) return;
        frame.Events.Add(eventName);
        if (!events.TryGetValue(eventName, out List<UiFrame> list)) events[eventName] = list = new List<UiFrame>();
        if (!list.Contains(frame)) list.Add(frame);
    }

    public void Unregister(UiFrame frame, string eventName)
    {
        if (frame == null || string.IsNullOrEmpty(eventName)) return;
        frame.Events.Remove(eventName);
        if (events.TryGetValue(eventName, out List<UiFrame> list)) list.Remove(frame);
    }

    /// <summary>Runs OnEvent(self, event, arg) on every live frame registered for the event.</summary>
    public void Fire(string eventName, DynValue arg)
    {
        if (string.IsNullOrEmpty(eventName) || !events.TryGetValue(eventName, out List<UiFrame> list)) return;
        foreach (UiFrame frame in list.ToList())
        {
            if (frame == null) continue;
            Call(frame, "OnEvent", DynValue.NewString(eventName), arg ?? DynValue.Nil);
        }
    }

    // ---- names, anchors, bookkeeping --------------------------------------------------------

    /// <summary>
    /// The frame an anchor names: <c>$parent</c> (or a <c>$parent</c>-prefixed name) relative to
    /// <paramref name="from"/>, else any frame of that name.
    /// </summary>
    public UiFrame Resolve(string name, UiFrame from)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (name == "$parent") return from?.ParentFrame;
        if (name.StartsWith("$parent", StringComparison.Ordinal))
            name = (from?.ParentFrame?.FrameName ?? "") + name.Substring("$parent".Length);
        return named.TryGetValue(name, out UiFrame frame) && frame != null ? frame : null;
    }

    /// <summary>The frame's name, giving an unnamed frame one so anchors can refer to it.</summary>
    public string NameOf(UiFrame frame)
    {
        if (frame == null) return null;
        if (string.IsNullOrEmpty(frame.FrameName))
        {
            frame.FrameName = "__frame" + (++unnamed);
            named[frame.FrameName] = frame;
        }
        return frame.FrameName;
    }

    /// <summary>Drops a destroyed frame from the names, the events and the tooltip.</summary>
    public void Forget(UiFrame frame)
    {
        if (!string.IsNullOrEmpty(frame.FrameName) && named.TryGetValue(frame.FrameName, out UiFrame held)
            && ReferenceEquals(held, frame))
        {
            named.Remove(frame.FrameName);
            DynValue global = Lua.Globals.Get(frame.FrameName);
            if (global.Type == DataType.Table && global.Table == frame.Lua) Lua.Globals[frame.FrameName] = DynValue.Nil;
        }
        foreach (string eventName in frame.Events)
            if (events.TryGetValue(eventName, out List<UiFrame> list)) list.Remove(frame);
        if (tooltip != null && ReferenceEquals(tooltip.Owner, frame)) tooltip.Hide();
    }

    /// <summary>Something shown, hidden, made or released: the screens refresh their cursor targets.</summary>
    public void MarkDirty()
    {
        dirty = true;
    }

    /// <summary>Whether anything changed since the last ask; asking clears it.</summary>
    public bool TakeDirty()
    {
        bool was = dirty;
        dirty = false;
        return was;
    }

    private void Warn(string message)
    {
        Warnings.Add(message);
        // Warnings found while loading are logged together once the pack is read.
        if (!loading) Debug.LogWarning("[UiHost " + PackId + "] " + message);
    }

    private static string Message(Exception ex) =>
        ex is InterpreterException ie ? ie.DecoratedMessage ?? ie.Message : ex.Message;
}
