using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The active pack's battle-HUD layout: _hud/battle.json decorating the live HUD —
/// texts, plates, command menu, and the lower party/foe panels. Styling only:
/// the sprites that aren't frames (portrait art, menu arrows) stay stock.</summary>
public static class PackBattleHud
{
    public static HudPack Pack { get => HudPacks.Current; }
    /// <summary>A pack is active and brings a battle layout.</summary>
    public static bool On { get => Pack != null; }

    private static JObject B => Pack?.Battle;
    private static JObject Region(string name) => B?[name] as JObject;

    /// <summary>The pack shows foes as over-head tags instead of the lower foe panel.</summary>
    public static bool FoeTags { get => On && (string)Region("foes")?["mode"] == "tags"; }

    /// <summary>Styling the live HUD with a pack: one call after BuildScreen, one after the panels
    /// are built. Both piles of references may be null (title scene) — that part is skipped.</summary>
    public static void Apply(Transform screenUI, Transform lowerEnemy, Transform lowerParty,
        Transform commandMenu, Transform commandList,
        System.Collections.Generic.IEnumerable<GameObject> turnEntries)
    {
        var pack = Pack;
        if (pack == null) return;

        // Runs even when both piles of references are null, so status layouts still follow the
        // current pack.
        ApplyStatusLayout();

        if (screenUI != null)
        {
            var font = pack.Font("default");
            if (font != null)
                foreach (var text in screenUI.GetComponentsInChildren<TMP_Text>(true))
                { text.font = font; text.fontSharedMaterial = font.material; }
        }

        if (screenUI != null)
        {
            StyleTurns(screenUI.Find("Left UI") as RectTransform, turnEntries);
            StyleInfo(screenUI.Find("Upper UI/InfoBox") as RectTransform);
            // both list spellings: the stock command menu's ability column, or the papery menu's own abilities list
            if (screenUI.Find("Upper UI/Command List Menu") is RectTransform stockAbilities) StyleAbilities(stockAbilities);
            else if (commandList is RectTransform list) StyleAbilities(list);
            // The relic bar is looked up beside the screen UI, not under it. keepSize keeps its
            // own size and only moves it.
            if (B?["relics"] is JObject spec && screenUI.parent != null
                && screenUI.parent.Find("KeyItemBar") is RectTransform relics) Place(relics, spec, true);
        }
        StyleParty(lowerParty as RectTransform);
        StyleFoePanel(lowerEnemy as RectTransform);
        if (commandMenu is RectTransform commands) StyleCommands(commands);
        if (screenUI != null && screenUI.parent != null)
            foreach (var ff in screenUI.parent.GetComponentsInChildren<FastForwardButton>(true))
                StyleCorner(ff.GetComponent<Image>());
        // Runs last, after every region has been restyled, and also runs with a null screen.
        HudLua.Build(pack, screenUI);
    }

    /// <summary>One status layout from a battle.json status entry; fallbackPlace when the entry
    /// names no place.</summary>
    private static BattleActor.FieldStatusLayout Layout(JObject field, string fallbackPlace)
    {
        var place = (string)field["place"] ?? fallbackPlace;
        return new BattleActor.FieldStatusLayout
        {
            Place = place == "over" ? BattleActor.FieldStatusPlace.OverName
                  : place == "none" ? BattleActor.FieldStatusPlace.None
                  : BattleActor.FieldStatusPlace.Under,
            Scale = field["scale"] != null ? (float)field["scale"] : 1f,
            PerRow = field["perRow"] != null ? (int)field["perRow"] : 4,
            Rest = field["rest"] != null ? (float)field["rest"] : 0.35f,
        };
    }

    private static void ApplyStatusLayout()
    {
        // player statuses, their own layout
        JObject party = Region("status")?["fieldParty"] as JObject;
        // With no fieldParty entry the party layout is cleared to null rather than left from an
        // earlier pack.
        BattleActor.FieldStatusParty = party == null ? (BattleActor.FieldStatusLayout?)null : Layout(party, "under");
        // the shared field layout; tag-mode foes default to over the name
        var field = Region("status")?["field"] as JObject;
        // Without a field entry and outside tag mode, the shared layout is cleared and nothing
        // else is set.
        if (field == null && !FoeTags)
        {
            BattleActor.FieldStatus = null;
            return;
        }
        // Only reached in tag mode with no field entry. An empty object gives the default layout
        // placed over the name.
        field ??= new JObject();
        BattleActor.FieldStatus = Layout(field, FoeTags ? "over" : "under");
    }

    public static void Clear()
    {
        BattleActor.FieldStatus = null;
        BattleActor.FieldStatusParty = null;
    }

    // ---- plumbing ---------------------------------------------------------------------

    /// <summary>A battle.json section pins a whole rect: anchor picks which screen corner the unity
    /// rect is a fraction of (center = screen middle), pos is the distance in from that corner.
    /// Resize-proof — the anchors keep the region glued wherever the screen goes.</summary>
    private static void Place(RectTransform rt, JObject spec, bool keepSize = false)
    {
        // A section may nest its rect under "region" or carry anchor, pos and size at its top
        // level. Without an anchor, nothing is placed.
        var r = spec?["region"] as JObject ?? spec;
        if (rt == null || r == null || r["anchor"] == null) return;
        var hud = rt.GetComponent<HudPlace>();
        if (hud == null) hud = rt.gameObject.AddComponent<HudPlace>();
        hud.Set((string)r["anchor"], Vec(r["pos"]), keepSize ? (Vector2?)null : Vec(r["size"]),
            r["scale"] != null ? (float)r["scale"] : 1f);
        if (r["rotate"] != null) rt.localRotation = Quaternion.Euler(0, 0, (float)r["rotate"]);
        // Only an explicit false hides the region. A missing "visible" leaves it shown.
        if (r["visible"] != null && !(bool)r["visible"]) Hide(rt); // still running, just not displayed
    }

    /// <summary>Hides WITHOUT deactivating: the game toggles these regions' own components and text
    /// off the object being active, so SetActive(false) would leave them running under the pack.</summary>
    private static void Hide(RectTransform rt)
    {
        // An existing CanvasGroup is taken first so a second call reuses the same CanvasGroup.
        if (!rt.TryGetComponent(out CanvasGroup cg)) cg = rt.gameObject.AddComponent<CanvasGroup>();
        cg.alpha = 0f; cg.interactable = false; cg.blocksRaycasts = false;
    }

    /// <summary>A frame behind a region: decorative part sprites first (cap, pointer notch), then
    /// the frame spec ({"frame":"name"} reused, or an inline 9-slice {sprite, slice}). The
    /// region's own background image is disabled to not compete. Null = frame left to the game.</summary>
    private static Image RegionFrame(RectTransform rt, JObject spec, string name = "HudFrame")
    {
        if (rt != null) AddDecor(rt, spec?["decor"] as JArray);
        // Decor is added even when the section has no frame, so a frameless region can still carry
        // decor.
        if (rt == null || spec?["frame"] == null) return null;
        // the region's own background and the stock window art off the root and its descendants
        // (fitted tag windows nest their art a level down)
        if (rt.TryGetComponent<Image>(out var ownBg)) ownBg.enabled = false;
        foreach (var img in rt.GetComponentsInChildren<Image>(true)
                     .Where(i => i.name.Contains("NesWindow") || i.name == "NesFrame")) img.enabled = false;
        var frame = Pack.Frame(spec["frame"]);
        var bg = AddImage(rt, name);
        bg.transform.SetAsFirstSibling();
        bg.raycastTarget = false;
        // ignoreLayout keeps the frame out of the region's layout group, so it doesn't take a slot
        // among the real children.
        bg.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // "reach": the seam of a stock element sits inside its root rect; growing the frame by
        // this much each way puts the seam flush with the rect while layouts size from the root
        var reach = Vec(spec["reach"]);
        // A negative inset grows the frame outward: reach [3,2] widens it by 3 on the left and
        // right and by 2 on the top and bottom.
        Stretch(bg.rectTransform, -reach.x, -reach.y, -reach.x, -reach.y);
        frame?.Apply(bg);
        // An unknown frame name still returns the image, but disabled, so callers such as the
        // turns fit frame get an object to bind to.
        if (frame == null) bg.enabled = false;
        return bg;
    }

    // ---- regions ----------------------------------------------------------------------

    private static void StyleTurns(RectTransform leftUI, IEnumerable<GameObject> turnEntries)
    {
        var spec = Region("turns");
        if (leftUI == null || spec == null) return;
        var rt = leftUI.Find("TurnsList") as RectTransform;
        var container = rt != null ? rt.Find("TurnEntryContainer") as RectTransform : null;
        if (rt == null || container == null) return;
        // The whole Left UI is moved, and TurnsList then fills it.
        Place(leftUI, spec); // anchored to the corner, turns stack down from it
        Stretch(rt, 0, 0, 0, 0);
        // The stock layout and fitter are destroyed immediately so they can't resize the list over
        // the pack's stretch.
        if (rt.TryGetComponent<LayoutGroup>(out var okLayout)) Object.DestroyImmediate(okLayout);
        if (rt.TryGetComponent<UnityEngine.UI.ContentSizeFitter>(out var fitter)) Object.DestroyImmediate(fitter);
        if (rt.TryGetComponent<Image>(out var ownBg)) ownBg.enabled = false; // the stock window
        var frameBg = RegionFrame(rt, spec);
        var header = rt.Find("Turns Header") as RectTransform;
        if (header != null && spec["header"] is JObject headerSpec)
        {
            PlacePart(header, headerSpec["rect"]);
            var ht = header.GetComponent<TMP_Text>();
            if (ht != null)
            {
                ht.text = (string)headerSpec["value"] ?? ht.text; // "TURN N"
                HudText.Apply(ht, headerSpec["text"], Pack);
            }
        }
        else if (header != null) header.gameObject.SetActive(false);

        var pad = Pad(spec["padding"]);
        // Pad is stored as (left, top, right, bottom), but Stretch takes (left, bottom, right,
        // top). That is why w and y are swapped here.
        Stretch(container, pad.x, pad.w, pad.z, pad.y);
        // The old group must go before a new HorizontalLayoutGroup or VerticalLayoutGroup is
        // added. Unity allows only one LayoutGroup per object.
        if (container.TryGetComponent<LayoutGroup>(out var oldLayout)) Object.DestroyImmediate(oldLayout);
        var layout = (string)spec["layout"] ?? "vertical";
        var spacing = spec["spacing"] != null ? (float)spec["spacing"] : 4f;
        var entrySpec = spec["entry"] as JObject ?? new JObject();
        var entrySize = Vec(entrySpec["size"], new Vector2(150, 70));
        if (layout == "rail")
            container.gameObject.AddComponent<HudRail>().Bind(spec["rail"] as JObject ?? new JObject(), entrySize, Pack);
        else
        {
            HorizontalOrVerticalLayoutGroup group = layout == "horizontal"
                ? (HorizontalOrVerticalLayoutGroup)container.gameObject.AddComponent<HorizontalLayoutGroup>()
                : container.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = layout == "horizontal" ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
        }
        // "fit": vanilla-style posts — the frame hugs the entries instead of the parent anchor
        if (spec["fit"] != null && (bool)spec["fit"] && frameBg != null)
            frameBg.gameObject.AddComponent<HudFitFrame>()
                .Bind(container, layout == "horizontal", Pad(spec["fitPadding"]));
        // Null entries are skipped, as is anything without a TurnEntry.
        if (turnEntries != null) foreach (var turn in turnEntries)
            if (turn != null && turn.GetComponent<TurnEntry>() is TurnEntry entry)
                StyleTurnEntry(entry, entrySpec, entrySize);
    }

    private static void StyleTurnEntry(TurnEntry entry, JObject spec, Vector2 size)
    {
        if (!entry.TryGetComponent(out LayoutElement layout)) layout = entry.gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = layout.minWidth = size.x;
        layout.preferredHeight = layout.minHeight = size.y;
        // Min and preferred are both set to the spec size, and flexible is set to 0, so the group
        // neither squeezes nor grows an entry.
        layout.flexibleWidth = layout.flexibleHeight = 0; // %turn-entry: inline-block, not stretched
        ((RectTransform)entry.transform).sizeDelta = size;
        entry.gameObject.AddComponent<HudTurnEntry>().Bind(entry, spec, Pack);
    }

    private static void StyleInfo(RectTransform info)
    {
        var spec = Region("info");
        if (info == null || spec == null) return;
        Place(info, spec); // positions the window (anchor holds it as the parent resizes)
        RegionFrame(info, spec); // the frame behind the whole window
        // When there is no Text child, the padding and body style are skipped, and so are the
        // damage line and the status rundown below.
        var hud = info.Find("Text")?.GetComponent<TMP_Text>(); // the stock body text keeps
        var pad = Pad(spec["padding"]);                        // writing into its own rect
        // the stock window's padding grows with the title strip (#info-window-2-pad-top/-side-mod)
        var titleSpec = spec["title"] as JObject;
        var strip = titleSpec != null && titleSpec["height"] != null ? (float)titleSpec["height"] : 0f;
        if (hud != null)
        {
            // Same reordering as the container above. The top inset also grows by the title strip
            // height, so the body starts below the title.
            Stretch(hud.rectTransform, pad.x, pad.w, pad.z, pad.y + strip);
            HudText.Apply(hud, spec["body"], Pack); // the pack's own body style
        }

        if (spec["title"] is JObject titleTopSpec)
        {
            // #info-title: sliver strip with its own frame, title pinned to its top third
            // (actors' title text uses that frame's top band)
            if (titleTopSpec["frame"] != null)
            {
                var strip2 = AddImage(info, "HudTitleStrip");
                strip2.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                var inset = titleTopSpec["inset"] != null ? (float)titleTopSpec["inset"] : 0f;
                var sr = strip2.rectTransform;
                sr.anchorMin = new Vector2(0, 1); sr.anchorMax = new Vector2(1, 1); sr.pivot = new Vector2(0.5f, 1);
                // The strip's lower edge sits inset + strip + half the top pad below the top. With
                // inset 4, strip 20 and pad.y 10, that is 29 units down.
                sr.offsetMin = new Vector2(inset, -inset - strip - pad.y * 0.5f);
                sr.offsetMax = new Vector2(-inset, -inset);
                Pack.Frame(titleTopSpec["frame"])?.Apply(strip2);
            }
            var title = AddText(info, "HudTitle", titleTopSpec["text"]);
            var tr = title.rectTransform;
            tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(0.5f, 1);
            // The title fills the top band from pad.y down to pad.y + strip, between the left and
            // right padding.
            tr.offsetMin = new Vector2(pad.x, -pad.y - strip); tr.offsetMax = new Vector2(-pad.z, -pad.y);
            // abilities and items show their target kind up here, aligned under the title
            var infoTitle = info.gameObject.AddComponent<HudInfoTitle>();
            infoTitle.Bind(title, hud);
            // actors: the exact damage/heal ledger, top right where the target kind sits (idle: hidden)
            if (titleTopSpec["damage"] is JObject d && hud != null)
            {
                var dmg = AddText(info, "HudDamage", d["text"]);
                var dr2 = dmg.rectTransform;
                dr2.anchorMin = new Vector2(1, 1); dr2.anchorMax = new Vector2(1, 1); dr2.pivot = new Vector2(1, 1);
                dr2.sizeDelta = new Vector2(d["width"] != null ? (float)d["width"] : 200f, strip);
                dr2.anchoredPosition = new Vector2(-pad.z, -pad.y);
                dmg.alignment = TextAlignmentOptions.Right;
                // and the actors' status rundown, one indented line per status, starting under the title
                var actors = AddText(info, "HudBody", spec["body"]);
                var ar = actors.rectTransform;
                // These copies are taken after Stretch above, so they carry the padded rect.
                ar.anchorMin = hud.rectTransform.anchorMin; ar.anchorMax = hud.rectTransform.anchorMax;
                ar.pivot = hud.rectTransform.pivot;
                ar.offsetMin = hud.rectTransform.offsetMin; ar.offsetMax = hud.rectTransform.offsetMax;
                actors.textWrappingMode = TextWrappingModes.Normal;
                actors.alignment = hud.alignment;
                actors.richText = true;
                infoTitle.BindDamage(dmg, actors,
                    (string)d["format"] ?? "{0} DMG", (string)d["healFormat"] ?? "+{0} HP",
                    Pack.Color(d["healColor"], new Color32(0x78, 0xdc, 0x78, 0xff)));
            }
        }

        // wrapping sides, from the pack
        if (spec["sideFrame"] != null && Pack.Frame(spec["sideFrame"]) is HudFrame sideFrame)
        {
            var side = AddImage(info, "HudSideFrame");
            side.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            sideFrame.Apply(side);
            // HudSidePad reads this padding when it shows the side frame.
            side.enabled = false; // shown at draw time with the actual text width — hugs short text

            side.gameObject.AddComponent<HudSidePad>().Pad = spec["sidePad"] != null ? (float)spec["sidePad"] : 8f;
        }

        // the pointer nub for anchored windows
        if (spec["tail"] is JObject tailSpec)
            info.gameObject.AddComponent<HudTail>().Bind(info, tailSpec, Pack);
    }

    private static void StyleAbilities(RectTransform list)
    {
        var spec = Region("abilities");
        if (list == null || spec == null) return;
        Place(list, spec);
        // decor around the column, floating beside the stock art
        AddDecor(list, spec["decor"] as JArray);
        // A pack frame replaces the stock panel art. With no frame the panel goes fully
        // transparent but stays active.
        var panel = list.Find("Background")?.GetComponent<Image>();
        if (panel != null)
        {
            // HudKeepColor holds white so the frame sprite isn't tinted by any color the game sets
            // later.
            if (Pack.Frame(spec["frame"]) is HudFrame frame) // the window frame — sized with the column
            { frame.Apply(panel); panel.gameObject.AddComponent<HudKeepColor>().Bind(panel, Color.white); } // stock art keeps its own colors
            else panel.color = Color.clear;
        }
        if (list.TryGetComponent<Image>(out var ownBg)) ownBg.enabled = false;
        var header = list.Find("Header/Image")?.GetComponent<Image>();
        if (header != null)
        {
            if (Pack.Frame(spec["headerFrame"]) is HudFrame hf) hf.Apply(header);
            else header.color = Color.clear; // the command-menu tab strip, hidden outside battle
        }
        list.gameObject.AddComponent<HudListColumns>().Bind(list, spec, Pack);
        list.gameObject.AddComponent<HudAbilityRows>().Bind(spec["row"] as JObject ?? new JObject(), Pack);
    }

    private static void StyleParty(RectTransform panel)
    {
        var spec = Region("party");
        if (panel == null || spec == null) return;
        // the stock panel background off first
        ClearPanel(panel);
        Place(panel, spec);
        RegionFrame(panel, spec); // the frame behind every party entry, with decor
        StackEntries(panel, spec);
        AddStaticTexts(panel, spec["labels"] as JArray); // column captions, full color above the ticks
    }

    /// <summary>Rows or cards: spacing, padding and alignment within the column.</summary>
    private static void StackEntries(RectTransform panel, JObject spec)
    {
        // Every existing group goes first, since a new one can't be added next to an old one.
        foreach (var old in panel.GetComponents<LayoutGroup>()) Object.DestroyImmediate(old);
        var layout = (string)spec["layout"] ?? "rows";
        var pad = Pad(spec["padding"]);
        var spacing = spec["spacing"] != null ? (float)spec["spacing"] : 4f;
        HorizontalOrVerticalLayoutGroup group = layout == "cards"
            ? (HorizontalOrVerticalLayoutGroup)panel.gameObject.AddComponent<HorizontalLayoutGroup>()
            : panel.gameObject.AddComponent<VerticalLayoutGroup>();
        // RectOffset takes (left, right, top, bottom), while Pad gives (left, top, right, bottom),
        // hence the x, z, y, w order. The casts truncate fractional padding.
        group.padding = new RectOffset((int)pad.x, (int)pad.z, (int)pad.y, (int)pad.w);
        group.spacing = spacing;
        group.childAlignment = layout == "cards" ? AlignOf((string)spec["align"], TextAnchor.LowerRight)
                                                 : AlignOf((string)spec["align"], TextAnchor.UpperLeft);
        // the game (re)builds the entries at runtime; the group sizes them from their layout elements
        group.childControlWidth = group.childControlHeight = true;
        // The groups control child sizes but don't force expansion, so each entry's LayoutElement
        // size decides its cell.
        group.childForceExpandWidth = group.childForceExpandHeight = false;
    }

    /// <summary>After an entry's Set(): frame, engine rotation, bar and portrait restyling.</summary>
    public static void StylePartyEntry(GameObject entry, BattleUnit unit, int index)
    {
        // With no entry spec, the stock entry is left as it is.
        if (!(Region("party")?["entry"] is JObject es)) return;
        StyleUnitEntry(entry, unit, index, es, "party");
    }

    private static void StyleFoePanel(RectTransform panel)
    {
        var spec = Region("foes");
        if (panel == null || spec == null) return;
        ClearPanel(panel);
        // In tag mode the lower panel is hidden without being deactivated, and no placement, frame
        // or grid is applied.
        if (FoeTags) { Hide(panel); return; }
        Place(panel, spec);
        RegionFrame(panel, spec);
        var entrySpec = spec["entry"] as JObject;
        var size = Vec(entrySpec?["size"], new Vector2(300, 34));
        if (panel.TryGetComponent<GridLayoutGroup>(out var grid))
        {
            grid.cellSize = size;
            // One spacing value is used for both the horizontal and vertical gap. Without it the
            // gap is 4.
            grid.spacing = new Vector2(spec["spacing"] != null ? (float)spec["spacing"] : 4,
                spec["spacing"] != null ? (float)spec["spacing"] : 4);
            var pad = Pad(spec["padding"]);
            // Same reordering as the party group: RectOffset wants left, right, top, bottom.
            grid.padding = new RectOffset((int)pad.x, (int)pad.z, (int)pad.y, (int)pad.w);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // The default is one column, so foes stack one per row.
            grid.constraintCount = spec["columns"] != null ? (int)spec["columns"] : 1;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            panel.gameObject.AddComponent<HudHideBlankCells>(); // odd counts: no empty boxes
        }
        AddStaticTexts(panel, spec["labels"] as JArray);
    }

    public static void StyleEnemyEntry(GameObject entry, BattleUnit unit)
    {
        // Tag mode styles foes through BuildFoeTag, not through lower-panel entries.
        if (FoeTags) return;
        if (!(Region("foes")?["entry"] is JObject es)) return;
        StyleUnitEntry(entry, unit, 0, es, "foe");
    }

    /// <summary>An over-head tag for one foe, placed under its sprite (map camera projection).
    /// Null when the pack's foes region has no tag spec or the unit has no on-screen view.</summary>
    public static HudFoeTag BuildFoeTag(BattleUnit unit)
    {
        var rowspec = Region("foes");
        var spec = rowspec?["tag"] as JObject;
        var actor = BattleStage.ViewFor(unit) as BattleActor;
        // Returns null when any of the spec, the on-stage actor or its under-name anchor is
        // missing.
        if (spec == null || actor == null || actor.underAnchor == null) return null;
        return HudFoeTag.Build(actor, unit, spec, Pack);
    }

    /// <summary>Shared entry decoration: fixed size, the stock background off and a frame behind,
    /// the stat rows stretched over the entry, texts and bars restyled.
    /// Used for both sides — the party and foe panels carry the same entry spec.</summary>
    internal static void StyleUnitEntry(GameObject entry, BattleUnit unit, int index, JObject spec, string side)
    {
        var root = (RectTransform)entry.transform;
        var size = Vec(spec["size"], new Vector2(300, 60));
        // If the entry is rebuilt, it reuses an existing LayoutElement instead of adding a second one.
        if (!entry.TryGetComponent(out LayoutElement layout)) layout = entry.AddComponent<LayoutElement>();
        layout.preferredWidth = layout.minWidth = size.x;
        layout.preferredHeight = layout.minHeight = size.y;
        layout.flexibleWidth = layout.flexibleHeight = 0;
        if (entry.TryGetComponent<Image>(out var img)) img.enabled = false; // frame lives on a child

        // engine layout off: the pack defines the children by rect
        foreach (var name in new[] { "HP", "MP", "RP", "MainBar" })
            if (root.Find(name) is RectTransform child)
            {
                foreach (var l in child.GetComponents<LayoutGroup>()) Object.DestroyImmediate(l);
                Stretch(child, 0, 0, 0, 0);
            }

        // Added first and moved to index 0 so it draws behind every child. It stays raycastable so
        // clicks on empty entry space still hit the entry.
        var frame = AddImage(root, "HudFrame"); // frame: behind every child, raycastable
        frame.transform.SetAsFirstSibling();
        frame.raycastTarget = true;
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        Stretch(frame.rectTransform, 0, 0, 0, 0);

        var parts = spec["parts"] as JObject ?? new JObject();
        Image portrait = null;
        if (parts["portrait"] is JObject pp) portrait = PortraitPart(root, pp);
        TextPart(root.Find("Name"), parts["name"]);
        // party rows: vital-sign sticks; foe rows: one main bar
        string hpRow = side == "foe" ? null : "HP", readyRow = side == "foe" ? "MainBar" : "RP";
        if (hpRow != null)
        {
            TextPart(root.Find(hpRow + "/Value"), parts["hp"]);
            BarPart(root.Find(hpRow), parts["hpBar"], "hp");
            TextPart(root.Find("MP/Value"), parts["mp"]);
            BarPart(root.Find("MP"), parts["mpBar"], "mp");
        }
        TextPart(root.Find(readyRow + "/Value"), parts["ready"]);
        TextPart(root.Find(readyRow + "/Text"), parts["charge"]);
        BarPart(root.Find(readyRow), parts["readyBar"], "ready");
        TMP_Text currentText = null;
        if (parts["hpMax"] is JObject maxSpec)
        {
            // rect that track the real max at runtime — rigid sprites carry theirs in their own authoring
            var max = AddText(root, "HudHpMax", maxSpec["text"]);
            if (root.Find("HP/Value")?.GetComponent<TMP_Text>() is TMP_Text hpOnly)
            {
                // the value's own text carries only the current points; min/max per the spec
                BattleUnitBars.MaxShownElsewhere.Add(hpOnly);
                hpOnly.gameObject.AddComponent<HudForget>().Text = hpOnly;
            }
            PlacePart(max.rectTransform, maxSpec["rect"]);
            currentText = max;
        }
        if (parts["status"] is JObject statusSpec) HudStatusRow.Add(root, statusSpec, unit, Pack);
        AddStaticTexts(root, parts["labels"] as JArray); // literal captions from the layout

        var rotates = spec["rotate"] as JArray;
        // Angles cycle by entry index: with rotate [3,-3] and four entries, the angles are 3, -3,
        // 3, -3. A missing or empty array means no rotation.
        var angle = rotates != null && rotates.Count > 0 ? (float)rotates[index % rotates.Count] : 0f;
        var hudEntry = entry.AddComponent<HudUnitEntry>();
        hudEntry.Index = index;
        hudEntry.Bind(unit, entry.GetComponent<LowerEntryUI>(), frame, portrait, currentText, spec,
            Pack, angle, parts["portrait"] as JObject);
    }

    /// <summary>An invisible portrait socket placed by rect, with the circle opening, zoom,
    /// offset and loaded art; the ring is a frame over it. Regular sprites are never styled —
    /// the portrait is mask + scale only (the papery HUD ships rigid sprites for these).
    /// Returns the picture image.</summary>
    internal static Image PortraitPart(RectTransform root, JObject p)
    {
        var go = new GameObject("HudPortrait", typeof(RectTransform));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(root, false);
        go.AddComponent<LayoutElement>().ignoreLayout = true;
        PlacePart(rt, p["rect"]);
        if ((string)p["shape"] == "circle")
        {
            var backing = go.AddComponent<Image>();
            backing.sprite = HudFrames.Circle();
            backing.color = Pack.Color(p["back"], new Color(0, 0, 0, 0.25f));
            // The circle backing is both the mask and the visible backdrop, so the picture is
            // clipped to the circle.
            go.AddComponent<Mask>().showMaskGraphic = true;
        }
        else if (p["back"] != null) go.AddComponent<Image>().color = Pack.Color(p["back"], Color.clear);
        var pic = AddImage(rt, "Picture");
        pic.preserveAspect = true;
        pic.raycastTarget = false;
        var zoom = p["zoom"] != null ? (float)p["zoom"] : 1f;
        var offset = Vec(p["offset"]);

        var picRt = pic.rectTransform;
        // anchored at the portrait's own bottom when aligned so, mirroring the authored buddy (its
        // Picture's top-anchored (0,48) offset) so foot-visible heads land in the same place as
        // rigid sprites
        picRt.anchorMax = picRt.anchorMin = new Vector2(0.5f, (string)p["align"] == "bottom" ? 0f : 0.5f);
        picRt.pivot = new Vector2(0.5f, (string)p["align"] == "bottom" ? 0f : 0.5f);
        // The picture's base size comes from the rect's width and height (elements 2 and 3), or
        // 64x64 if they are missing. Zoom then scales it: zoom 1.5 on [0,0,48,48] gives 72x72.
        var size = Vec(p["rect"], 2, new Vector2(64, 64));
        picRt.sizeDelta = size * zoom;
        picRt.anchoredPosition = offset;

        if (p["ring"] != null)
        {
            var ring = AddImage(rt, "Ring");
            // The ring reaches 2 units past the socket on every side, so it covers the mask's
            // edge.
            Stretch(ring.rectTransform, -2, -2, -2, -2);
            Pack.Frame(p["ring"])?.Apply(ring);
            ring.raycastTarget = false;
        }
        return pic;
    }

    /// <summary>A stock text restyled in place: rect, margins, plate, style and fit from the spec.
    /// Stock field styling (anchor, alignment, font size) carries over.</summary>
    internal static void TextPart(Transform t, JToken spec)
    {
        if (t == null || !t.TryGetComponent<TMP_Text>(out var text) || spec is not JObject s) return;
        // An explicit false only disables the text component. Its rect and style are left as they
        // were.
        if (s["visible"] != null && !(bool)s["visible"]) { text.enabled = false; return; } // no literal chrome
        PlacePart((RectTransform)t, s["rect"]);
        // Margins are reset first so stock padding doesn't stack with the pack's pad.
        text.margin = Vector4.zero;
        if (s["pad"] != null) { var pd = Pad(s["pad"]); text.margin = new Vector4(pd.x, pd.y, pd.z, pd.w); }
        TextBack(t, s);
        HudText.Apply(text, s["text"], Pack);
        Fit(text, s["text"]);
        // HudKeepColor is added only once per text, so later calls with a tint don't stack copies.
        if (Pack.TextStyle(s["text"])?["color"] is JToken tint && text.GetComponent<HudKeepColor>() == null)
            text.gameObject.AddComponent<HudKeepColor>().Bind(text, Pack.Color(tint, text.color));
    }

    /// <summary>Keeps a text inside its rect: no wrapping unless the style asks for it, and
    /// auto-sizing down to half the font size unless the style sets its own fit.</summary>
    internal static void Fit(TMP_Text text, JToken styleToken)
    {
        var style = Pack.TextStyle(styleToken);
        if (style?["wrap"] == null) text.textWrappingMode = TextWrappingModes.NoWrap;
        // An existing auto-size setting is left alone. Otherwise the text shrinks to no less than
        // half: size 24 can go down to 12.
        if (style?["fit"] == null && !text.enableAutoSizing)
        {
            text.enableAutoSizing = true;
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = text.fontSize * 0.5f;
        }
        text.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>A plate behind a text element: the stock text stays the dynamic writer (tag
    /// readout, stock shifting text alike), the plate rides on top of the same rect. Rotation
    /// carries onto the text too — the nameRot/ReadyRot shifts rotate the whole group, and a
    /// readout meant to spin stock-style has to spin with it.</summary>
    internal static void TextBack(Transform t, JObject s)
    {
        if (s["frame"] == null || !(t.parent is RectTransform parent)) return;
        var bg = AddImage(parent, "HudBack_" + t.name);
        // Taking the text's index pushes the text one slot later, so the plate draws just behind
        // it.
        bg.transform.SetSiblingIndex(t.GetSiblingIndex()); // just behind the text
        bg.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        PlacePart(bg.rectTransform, s["rect"]);
        Pack.Frame(s["frame"])?.Apply(bg);
        if (s["rotate"] != null)
        {
            bg.rectTransform.localRotation = Quaternion.Euler(0, 0, (float)s["rotate"]);
            t.localRotation = bg.rectTransform.localRotation;
        }
    }

    /// <summary>Pre-framed page elements behind the panel (the book's candle flames).</summary>
    internal static void AddDecor(RectTransform root, JArray decor)
    {
        if (root == null || decor == null) return;
        var n = 0;
        foreach (var d in decor.OfType<JObject>())
        {
            // The counter gives each decor its own name within the root, in array order.
            var img = AddImage(root, "HudDecor" + n++);
            img.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            img.sprite = Pack.LoadSprite((string)d["sprite"]);
            img.preserveAspect = true;
            PlacePart(img.rectTransform, d["rect"]);
            if (d["rotate"] != null) img.rectTransform.localRotation = Quaternion.Euler(0, 0, (float)d["rotate"]);
            // Without "behind", decor draws over the region's children in the order listed.
            if (d["behind"] != null && (bool)d["behind"]) img.transform.SetAsFirstSibling(); // pane-hugging
        }
    }

    /// <summary>Bar track + fill + charge-flash restyled, in the bar's current direction.</summary>
    internal static void BarPart(Transform group, JToken spec, string kind)
    {
        if (group == null) return;
        // A missing or hidden bar disables the track, fill and charge-flash images but keeps the
        // objects.
        if (spec is not JObject b || (b["visible"] != null && !(bool)b["visible"]))
        {
            foreach (var name in new[] { "Container", "Fill", "CpFill" })
                if (group.Find(name) is Transform t && t.TryGetComponent<Image>(out var img)) img.enabled = false;
            return;
        }
        var inset = b["inset"] != null ? (float)b["inset"] : 0f; // window parts: inward of the pane
        var container = group.Find("Container") as RectTransform;
        if (container != null)
        {
            PlacePart(container, b["rect"]);
            if (b["frame"] != null && container.TryGetComponent<Image>(out var box)) Pack.Frame(b["frame"])?.Apply(box);
        }
        foreach (var fill in new[] { "Fill", "CpFill" })
            if (group.Find(fill) is RectTransform f)
            {
                // Both fills share the track's rect, shrunk by the inset, so they sit inside the
                // frame.
                PlacePart(f, b["rect"], inset);
                if (f.TryGetComponent<Image>(out var img))
                {
                    if (fill == "Fill" && b["fill"] is JToken tint) // pack hue wins over the engine's recolor
                        img.gameObject.AddComponent<HudKeepColor>().Bind(img, Pack.Color(tint, img.color));
                    if (b["fillFrame"] != null) Pack.Frame(b["fillFrame"])?.Apply(img);
                }
            }
    }

    // ---- static texts from layout labels ----------------------------------------------

    /// <summary>Static captions inside a region ("PHYSICAL" over the physical row, …) from the
    /// pack's battle.json labels array ({text, rect, style} each).</summary>
    internal static void AddStaticTexts(RectTransform root, JArray labels)
    {
        if (labels == null) return;
        var n = 0;
        foreach (var l in labels.OfType<JObject>())
        {
            var text = AddText(root, "HudLabel" + n++, l["text"]);
            // With no value the label is an empty caption, not a null text.
            text.text = (string)l["value"] ?? "";
            PlacePart(text.rectTransform, l["rect"]);
            text.raycastTarget = false;
        }
    }

    // ---- the command window: pixel buttons, per-button frames, cursor, walk ------------

    /// <summary>Clears the panel's own background color.</summary>
    private static void ClearPanel(Transform panel)
    {
        if (panel != null && panel.TryGetComponent<Image>(out var img)) img.color = Color.clear;
    }

    /// <summary>The menu window, the buttons, and which shape button walks.</summary>
    private static void StyleCommands(RectTransform menu)
    {
        var spec = Region("commands");
        if (spec == null) return;
        ClearPanel(menu);
        // Any image whose name contains "Nes" is switched off, not just the root frame.
        foreach (var img in menu.GetComponentsInChildren<Image>(true)
                     .Where(i => i.name.Contains("Nes")))
            img.enabled = false; // the stock window frame and nine-slice source
        foreach (var b in menu.GetComponentsInChildren<CommandButton>(true))
            HudCommand.Dress(b, spec["button"] as JObject ?? new JObject(), Pack);
        menu.gameObject.AddComponent<HudCommandLayout>().Bind(menu, spec, Pack);
    }

    public static void StyleCorner(Image background)
    {
        var spec = Region("corner");
        if (background == null || spec?["frame"] == null) return;
        Pack.Frame(spec["frame"])?.Apply(background);
    }

    // ---- shared helpers ---------------------------------------------------------------

    internal static Vector2 Vec(JToken t, Vector2 fallback = default)
    {
        // A missing token or an array shorter than two numbers gives the fallback, which is (0,0)
        // by default.
        if (!(t is JArray a) || a.Count < 2) return fallback;
        return new Vector2((float)a[0], (float)a[1]);
    }
    internal static Vector2 Vec(JToken t, int start, Vector2 fallback)
    {
        // Reads the pair starting at index start. With start 2 on a rect [x,y,w,h] this returns
        // the size (w,h). It needs start+2 entries, otherwise it falls back.
        if (!(t is JArray a) || a.Count < start + 2) return fallback;
        return new Vector2((float)a[start], (float)a[start + 1]);
    }
    internal static Vector4 Pad(JToken t)
    {
        // Four or more numbers are taken as left, top, right, bottom. Anything past the fourth is
        // ignored.
        if (t is JArray a && a.Count >= 4) return new Vector4((float)a[0], (float)a[1], (float)a[2], (float)a[3]);
        // A two-number pad reads as [horizontal, vertical]: [6,3] becomes (6,3,6,3), that is left
        // 6, top 3, right 6, bottom 3.
        if (t is JArray b && b.Count == 2) return new Vector4((float)b[0], (float)b[1], (float)b[0], (float)b[1]);
        // a single number: uniform inset on all four sides (the turn rail's padding)
        if (t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)) { var v = (float)t; return Vector4.one * v; }
        // Null, a one-number array, a three-number array or a non-numeric token all give zero
        // padding.
        return Vector4.zero;
    }

    /// <summary>Stretch a RectTransform over its parent inset by the given margins.</summary>
    internal static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(left, bottom); rt.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>A rect in the frame's own coordinate space — x/y from its top-left, sizes from its
    /// top-left, native pixels = unity units — placed inside its (stretched) parent. The rotation
    /// is reset to identity: most regions are their transform's own, but the party's stick bars
    /// live inside entries the game has already mirror-rotated twice, and a pack rect means a
    /// screen direction, not a rotated parent's.</summary>
    internal static void PlacePart(RectTransform rt, JToken rect, float inset = 0f)
    {
        // Fewer than four numbers, or something other than an array, leaves the transform exactly
        // as it was.
        if (rt == null || !(rect is JArray a) || a.Count < 4) return;
        // The inset moves the rect in by that much on every side: [10,20,100,30] with inset 2
        // becomes x 12, y 22, w 96, h 26.
        float x = (float)a[0] + inset, y = (float)a[1] + inset, w = (float)a[2] - 2 * inset, h = (float)a[3] - 2 * inset;
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        // The pack's y grows downward from the parent's top-left corner, so it is negated here. y
        // = 20 lands 20 units below the top.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        rt.localRotation = Quaternion.identity;
        // the game mirrors entries and bar groups by negative scale; undo on the mirrored axes
        // only — forcing (1,1) would also erase a pack's own rotated:{flip:"y"} mirroring
        rt.localScale = new Vector3(rt.localScale.x, 1, 1);
        if (rt.TryGetComponent<LayoutElement>(out var le)) le.ignoreLayout = true;
    }

    /// <summary>A bare image child (raycast off by default — the party backing takes the clicks).</summary>
    internal static Image AddImage(RectTransform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
        { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        var img = go.GetComponent<Image>();
        img.raycastTarget = false;
        return img;
    }

    /// <summary>A text child styled like the game's own HUD texts.</summary>
    internal static TMP_Text AddText(RectTransform parent, string name, JToken style)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
        { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<LayoutElement>().ignoreLayout = true;
        var t = go.GetComponent<TextMeshProUGUI>();
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.alignment = TextAlignmentOptions.Left;
        // Falls back to a built-in font when the pack has none. The style applied after this can
        // still override the font, size and color set here.
        t.font = Pack.Font("default") ?? HudFonts.Builtin("pixel");
        t.fontSize = 24;
        t.color = Color.white;
        HudText.Apply(t, style, Pack);
        return t;
    }

    private static TextAnchor AlignOf(string s, TextAnchor fallback) => s switch
    {
        "top-left" => TextAnchor.UpperLeft, "top" => TextAnchor.UpperCenter, "top-right" => TextAnchor.UpperRight,
        "left" => TextAnchor.MiddleLeft, "center" => TextAnchor.MiddleCenter, "right" => TextAnchor.MiddleRight,
        "bottom-left" => TextAnchor.LowerLeft, "bottom" => TextAnchor.LowerCenter, "bottom-right" => TextAnchor.LowerRight,
        _ => fallback,
    };
}
