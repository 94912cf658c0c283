using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.UI;

// <summary>
// Lua's window into the game. Read-only and one level deep: state in, choices
// out. A screen reads the game through `Game` — the party, marks, one
// adventurer's level and stats — and changes it only through the Controller
// path its `choose` lands on (`Scene.Choose`).
//
// So a new UI needs a way to *read* something, not a new API: it asks the game.
// What it may do goes through Scene. What it may look at goes through here.
// </summary>
public static partial class UiGame
{
    private static LevelUpSession levelUps;

    private static SigilPickSession sigilPick;

    private static Sprite pauseSnapshot;

    // <summary>Display color per log-entry source.</summary>
    private const string LogPartyColor = "#8FB8FF"; // soft blue
    private const string LogEnemyColor = "#FF8F8F"; // soft red
    private const string LogActionColor = "#FFD86B";
    private const string LogStatusColor = "#D9A6FF";
    private const string LogPassiveColor = "#8FE3C8";

    /// <summary>Speaker id to display name.</summary>
    private static Dictionary<string, string> logNames;

    /// <summary>The held run-end summary. Static so it survives the screen
    /// reloading itself between these calls.</summary>
    private static RunEndSession runEnd;

    private const float RunSummaryWake = 0.35f;

    /// <summary>
    /// Sorting order for an overlay Canvas that is to draw over the field pages.
    /// </summary>
    public const int PageSortingOrder = 995;

    /// <summary>
    /// The page the player is on — a screen the Ui draws over the scene. Null
    /// when nothing of the Ui's owns the field.
    /// </summary>
    private static UiScreen page;

    /// <summary>
    /// What was asked for when the player opened that page.
    /// </summary>
    private static string pageId;

    private static PartyMember pageMember;

    private static string lessonItem;

    private static PartyMember lessonLead;

    private static bool usingItem;

    private static PagesRunner runner;

    /// <summary>The Lua window open over the field — an item's detail popup —
    /// or null.</summary>
    private static InspectSession inspect;

    public const int InspectSortingOrder = 480;
    private const int InspectExtraIndex = 450;

    private static CollectionCensus census;

    private static bool resetDone;

    /// <summary>
    /// What the last run paid out. Null until a run ends.
    /// </summary>
    public static Spoils LastSpoils;

    // ---- registration: what a screen's Lua can see ----

    /// <summary>Fixes the pages of the Lua UI pack, rebuilt with each Lua
    /// engine. These queries read the expedition state at call time, so they
    /// stay current for however long the engine lives.</summary>
    public static void Register(UiHost host)
    {
        Script s = host.Lua;
        Table g = new Table(s);
        s.Globals["Game"] = g;

        // ---- run ----

        // Whether a party is running yet; the title screen asks this to show
        // Continue or not.
        g["InRun"] = new Func<bool>(() =>
            ExpeditionState.Instance != null && ExpeditionState.Instance.party?.PartyMembers?.Count > 0);

        g["Gold"] = new Func<int>(() => ExpeditionState.Instance?.Gold ?? 0);

        // Run time is read off the expedition state at every call, so a screen
        // may poll this every frame.
        g["Time"] = new Func<float>(() => ExpeditionState.Instance?.RunTimeSeconds ?? 0f);
        g["TimeText"] = new Func<string>(() => TimeText(ExpeditionState.Instance?.RunTimeSeconds ?? 0f));
        g["Floor"] = new Func<int>(() => ExpeditionState.Instance?.currentFloorNumber ?? 0);
        // Act falls back to 1 rather than 0, unlike Floor, so a screen read before a run starts
        // shows the first act.
        g["Act"] = new Func<int>(() => ExpeditionState.Instance?.CurrentAct ?? 1);
        g["Ascension"] = new Func<int>(() => ExpeditionState.Instance?.AscensionLevel ?? 0);

        // How many of the party the next fight fields — read live.
        g["FieldedSize"] = new Func<int>(() => ExpeditionState.Instance?.FieldedPartySize ?? 4);

        // ---- party ---- each adventurer a member-shaped table the widgets read.

        g["Party"] = new Func<Table>(() => PartyTable(s));

        // One member's table by its cursor index.
        g["Member"] = new Func<int, DynValue>((i) =>
        {
            PartyMember m = Member(i);
            return m == null ? DynValue.Nil : DynValue.NewTable(MemberTable(s, m, i));
        });

        // ---- bag ---- stacked entries, each one an item-shaped table.

        g["Bag"] = new Func<Table>(() => BagTable(s));

        // The key items owned — the page's list.
        g["KeyItems"] = new Func<Table>(() => KeyItemsTable(s));

        // ---- detail ---- the anchored detail popup: a fact from the game.

        g["Describe"] = new Func<string, DynValue, DynValue>((spec, who) =>
        {
            // `who` is used only when Lua passes a number, treated as a cursor index. Any other
            // type means the description is for no particular member.
            Info info = Describe(spec, who != null && who.Type == DataType.Number
                ? Member((int)who.Number) : null);
            return info == null ? DynValue.Nil : DynValue.NewTable(info.ToTable(s));
        });

        // ---- keyword glossary ---- keyword spans in a text, highlighted.

        g["Highlight"] = new Func<string, string>((t) => string.IsNullOrEmpty(t) ? "" : KeywordGlossary.Highlight(t));

        // ---- control bindings ---- the name of whatever key is bound to a
        // named action now, for a screen's instructions.

        g["KeyName"] = (Func<string, string>)KeyName;

        // A screen's own line in the dev log, tagged with its pack.
        g["Log"] = new Action<string>((m) => Debug.Log("[Ui " + host.PackId + "] " + m));

        // Extensions run before the page registration, so a page registered later can overwrite a
        // key an extension set on the same `Game` table.
        foreach (Action<UiHost, Table> extension in Extensions) extension(host, g);
        RegisterScreens(host, g);
    }

    /// <summary>Each page's endpoints, from the other parts of this class.</summary>
    static void RegisterScreensImpl(UiHost host, Table g)
    {
        Script s = host.Lua;
        g["Title"] = TitleApi(host, s);
        g["Options"] = OptionsApi(host, s);
        g["Shop"] = ShopApi(s);
        g["Event"] = EventApi(s);
        g["Recruit"] = RecruitApi(s);
        g["Rewards"] = RewardsApi(s);
        g["Field"] = FieldApi(host, s);

        g["OpenOptions"] = new Action(() => OpenOptions(null));
        RegisterFieldPages(host, g);
        RegisterBattleScreens(host, g);
        RegisterMetaScreens(host, g);
    }

    /// <summary>The seams into every page (<see cref="RegisterScreensImpl"/>).</summary>
    private static void RegisterScreens(UiHost host, Table g)
    {
        RegisterScreensImpl(host, g);
    }

    // ---- reading the game, the same facts the Inspect surfaces show ----

    /// <summary>A run's clock as text: mm:ss under an hour, h:mm:ss from
    /// there on.</summary>
    public static string TimeText(float seconds)
    {
        int secs = Mathf.FloorToInt(seconds);
        // Example: 59:59 shows as "59:59", while 3725 seconds shows as "1:02:05". Only minutes and
        // seconds are zero-padded, and the hour is not.
        return secs < 3600
            ? $"{secs / 60:00}:{secs % 60:00}"
            : $"{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}";
    }

    /// <summary>The name the player sees on the key their action is bound to
    /// now — read at the call, so a remap shows in the next build.</summary>
    public static string KeyName(string action)
    {
        // The action name is parsed case-insensitively. An unknown name, or no binding manager
        // yet, echoes the name back, so the instruction text still reads sensibly.
        if (!Enum.TryParse(action, true, out KeyBindingManager.GameAction a)) return action;
        if (KeyBindingManager.Instance == null) return action;
        return ControlsPage.KeyName(KeyBindingManager.Instance.GetKey(a, KeyBindingManager.KeySlot));
    }

    /// <summary>The party members, in cursor order.</summary>
    public static List<PartyMember> Members =>
        ExpeditionState.Instance?.party?.PartyMembers ?? new List<PartyMember>();

    public static PartyMember Member(int index)
    {
        List<PartyMember> all = Members;
        // Cursor indices are 1-based to match Lua tables: index 1 is the first member, and 0,
        // negatives or anything past the party size give null rather than throwing.
        return index < 1 || index > all.Count ? null : all[index - 1];
    }

    public static PartyMember Member(string spec)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        // The "member:" prefix is stripped case-insensitively, so a spec copied from a tooltip id
        // resolves the same as a bare index or name.
        if (spec.StartsWith("member:", StringComparison.OrdinalIgnoreCase)) spec = spec.Substring(7);
        // A numeric spec is tried as a party slot first, then as a private Extra number, so
        // "member:2" and "2" both reach the second member. A name match is case-insensitive and
        // takes the first member with that name.
        if (int.TryParse(spec, out int i)) return Member(i) ?? ExtraMember(i);
        return Members.FirstOrDefault(m => string.Equals(m.Name, spec, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The adventurer registered under one of <see cref="Extra"/>'s private
    /// cursor numbers, or null for any other index.
    /// </summary>
    private static PartyMember ExtraMember(int i) =>
        Extra.TryGetValue(i, out PartyMember m) ? m : null;

    /// <summary>
    /// The cursor index the screens were told this member by — its place in the
    /// party — or, off the field, the private number it was registered under
    /// (<see cref="Extra"/>), or 0 when it isn't in the party at all.
    /// </summary>
    public static int IndexOf(PartyMember m)
    {
        int i = Members.IndexOf(m);
        if (i >= 0) return i + 1;
        foreach (KeyValuePair<int, PartyMember> entry in Extra)
            if (entry.Value == m) return entry.Key;
        return 0;
    }

    public static Table PartyTable(Script s)
    {
        Table o = new Table(s);
        List<PartyMember> all = Members;
        for (int i = 0; i < all.Count; i++) o[i + 1] = MemberTable(s, all[i], i + 1);
        return o;
    }

    /// <summary>
    /// An adventurer as a member-shaped table: everything the member frame and
    /// the detail page read. <c>index</c> is the cursor's number for them.
    /// </summary>
    public static Table MemberTable(Script s, PartyMember m, int index)
    {
        Table t = new Table(s);
        GameDatabase db = GameDatabase.Instance;
        int fielded = ExpeditionState.Instance?.FieldedPartySize ?? 4;
        t["index"] = index;
        t["name"] = m.Name ?? "";
        Epithets.Def ep = Epithets.Shown(m, false);
        t["epithet"] = ep != null ? ep.text : "";
        t["title"] = ep != null ? m.Name + ep.Suffix : (m.Name ?? "");
        t["job"] = m.currentJob?.GetDisplayName() ?? "";
        t["jobId"] = m.currentJob?.jobId ?? "";
        t["jobLevel"] = m.currentJob?.jobLevel ?? 0;
        t["level"] = m.Level;
        // HP rounds up and MP rounds down, so a member on 0.4 HP still shows 1 and never looks
        // dead while alive, and MP never shows more than can be spent. The same rounding is used
        // in DescribeMember, so the frame and the popup agree.
        t["hp"] = (int)Mathf.Ceil(m.CurrHP);
        t["maxHp"] = Mathf.RoundToInt(m.GetFinalStat("maxhp"));
        t["mp"] = (int)Mathf.Floor(m.CurrMP);
        t["maxMp"] = Mathf.RoundToInt(m.GetFinalStat("maxmp"));
        t["ko"] = !m.isAlive;
        // A member counts as fielded only when its cursor index is within the fielded size and the
        // party list still holds this same member at that slot. An Extra member registered under a
        // private number therefore never reads as fielded, even when its number is small.
        t["fielded"] = index >= 1 && index <= fielded && index <= Members.Count && Members[index - 1] == m;
        t["personality"] = m.Personality?.GetHeader()?.Json?.displayName ?? "";
        t["personalityId"] = m.Personality?.passiveId ?? "";
        t["backstory"] = m.Backstory ?? "";
        t["unspent"] = m.UnspentStatPoints;
        // The body id, "" for a wearer without one.
        t["body"] = PartyArt.BodyId(m) ?? "";
        // Art handles carry the cursor index, not an id, so they stay valid only while the member
        // keeps that index. A table built before the party reorders can point at another member's
        // art.
        t["portrait"] = "portrait:" + index;
        t["bust"] = "bust:" + index;
        t["idle"] = "idle:" + index;
        t["exp"] = Progress(s, ProgressMath.GetCharacterLevelProgress(m));
        t["jp"] = m.currentJob != null
            ? Progress(s, ProgressMath.GetJobLevelProgress(m, m.currentJob))
            : Progress(s, default(ProgressMath.LevelProgress));

        Table statuses = new Table(s);
        int si = 1;
        // Statuses are sorted rule first, then buff, then everything else. OrderBy is stable, so
        // the order within each group stays as the member returns it.
        foreach (StatusInstance st in m.GetAllActiveStatuses()
                     .OrderBy(x => HudStatusRow.KindOf(x) == "rule" ? 0 : HudStatusRow.KindOf(x) == "buff" ? 1 : 2))
        {
            Table row = new Table(s);
            row["id"] = st.Header.Id;
            row["name"] = st.Header.Json.displayName ?? st.Header.Id;
            row["kind"] = HudStatusRow.KindOf(st);
            // -1 stands for a status with no turn count, so a screen can tell an untimed status
            // from one with zero turns left.
            row["turns"] = st.RemainingTurns ?? -1;
            row["icon"] = "status:" + st.Header.Id;
            // The same tooltip identity the detail page's status rows register,
            // so a screen wrapping a row gets the game's status popup.
            row["tooltip"] = "status:" + st.Header.Id;
            statuses[si++] = row;
        }
        t["statuses"] = statuses;

        Table core = new Table(s);
        int ci = 1;
        foreach (CoreStatJson c in db.CoreStatDb.All)
        {
            string key = c.id.ToLowerInvariant();
            core[ci++] = StatTable(s, key, c.shortName ?? c.displayName, c.longName ?? c.displayName,
                m.GetBaseStat(key), m.GetFinalStat(key));
        }
        t["core"] = core;

        Table derived = new Table(s);
        int di = 1;
        foreach (DerivedStatJson d in db.DerivedStatDb.All
                     .Where(x => x.showOnStatusScreen)
                     .OrderBy(x => x.longName ?? x.displayName))
        {
            string key = d.id.ToLowerInvariant();
            float v = m.GetFinalStat(key);
            // A derived stat is left out when it sits at its hide value or at zero. A screen
            // therefore gets a short list of only the stats that matter, and the indices in
            // `derived` say nothing about which stat is which.
            if (Mathf.Approximately(v, d.hideValue) || Mathf.Approximately(v, 0f)) continue;
            derived[di++] = StatTable(s, key, d.shortName ?? d.displayName, d.longName ?? d.displayName, v, v);
        }
        t["derived"] = derived;

        Table gear = new Table(s);
        int gi = 1;
        foreach ((string slot, string label, string itemId) in GearSlots(m))
        {
            Table row = new Table(s);
            row["slot"] = slot;
            row["label"] = label;
            row["id"] = itemId ?? "";
            ItemJson item = string.IsNullOrEmpty(itemId) ? null : db.Get<ItemJson>(itemId);
            row["name"] = item?.displayName ?? "";
            row["icon"] = item != null ? "item:" + (item.iconId ?? itemId) : "";
            row["tooltip"] = item != null ? "item:" + itemId : "";
            gear[gi++] = row;
        }
        t["gear"] = gear;

        Table passives = new Table(s);
        int pi = 1;
        // Only learned passives are listed. A passive that is learned but switched off still
        // appears, with `active` false.
        foreach (PassiveInstance p in m.AllKnownPassives.Values.Where(p => p.learned))
        {
            Table row = SigilTable(s, p.passiveId);
            // SigilTable returns null for an id no database knows, so a stale save drops that row
            // instead of breaking the whole member table.
            if (row == null) continue;
            row["active"] = p.isActive;
            passives[pi++] = row;
        }
        t["passives"] = passives;

        Table actions = new Table(s);
        int ai = 1;
        foreach (ActionMember a in m.GetAllLearnedActions())
        {
            Table row = SigilTable(s, a.actionId);
            if (row != null) actions[ai++] = row;
        }
        t["actions"] = actions;
        return t;
    }

    /// <summary>The equipped slots in the order the paper doll draws them, each
    /// with its label.</summary>
    public static IEnumerable<(string slot, string label, string itemId)> GearSlots(PartyMember m)
    {
        yield return ("mainhand", "Weapon", m.Mainhand);
        yield return ("offhand", "Offhand", m.Offhand);
        yield return ("chest", "Armor", m.Chest);
        yield return ("relicA", "Relic", m.RelicA);
        yield return ("relicB", "Relic", m.RelicB);
    }

    private static Table StatTable(Script s, string id, string shortName, string name, float baseValue, float value)
    {
        return new Table(s)
        {
            ["id"] = id,
            ["short"] = shortName ?? id.ToUpperInvariant(),
            ["name"] = name ?? id,
            ["base"] = baseValue,
            ["value"] = value,
            ["text"] = FormatNumber(value),
            ["tooltip"] = "stat:" + id
        };
    }

    public static string FormatNumber(float v) =>
        Mathf.Approximately(v % 1f, 0f) ? ((int)v).ToString() : v.ToString("0.##");

    private static Table Progress(Script s, ProgressMath.LevelProgress p)
    {
        return new Table(s)
        {
            ["current"] = p.current,
            ["needed"] = p.needed,
            ["fraction"] = p.needed > 0 ? Mathf.Clamp01(p.fraction) : 0f
        };
    }

    /// <summary>A skill, spell or passive as the shared-frame shape; null for
    /// an id no database knows (a stale save).</summary>
    public static Table SigilTable(Script s, string id)
    {
        GameDatabase db = GameDatabase.Instance;
        ActionHeader action = db.GetAction(id);
        // An id is looked up as an action first and as a passive only when no action matches. If
        // an action and a passive share an id, the action wins, and DescribeSigil uses the same
        // rule.
        PassiveHeader passive = action == null ? db.GetPassive(id) : null;
        if (action == null && passive == null) return null;
        return new Table(s)
        {
            ["id"] = id,
            ["name"] = action != null ? action.Json.displayName : passive.Json.displayName,
            ["kind"] = action == null ? "Passive" : (action.Type == ActionType.Skill ? "Skill" : "Spell"),
            ["icon"] = "sigil:" + id,
            ["tooltip"] = "sigil:" + id
        };
    }

    /// <summary>The sigil's active frame for a screen that draws it itself;
    /// null for a passive or an unknown id, which have no active one.</summary>
    public static Sprite ActiveSigilIcon(string id)
    {
        ActionHeader a = GameDatabase.Instance?.GetAction(id);
        return a == null ? null : SigilIconLibrary.GetActiveIcon(id, a.Type);
    }

    private static Table BagTable(Script s)
    {
        Table o = new Table(s);
        Inventory bag = ExpeditionState.Instance?.Inventory;
        if (bag == null) return o;
        int i = 1;
        foreach (InventorySlot slot in bag.GetAll().Where(x => x.count > 0))
        {
            ItemJson item = GameDatabase.Instance.Get<ItemJson>(slot.itemId);
            if (item == null) continue;
            Table t = ItemTable(s, item);
            t["count"] = slot.count;
            o[i++] = t;
        }
        return o;
    }

    /// <summary>The key items owned — the key-items page's list, each one
    /// item-shaped for the same card the rest use.</summary>
    private static Table KeyItemsTable(Script s)
    {
        Table o = new Table(s);
        ExpeditionState es = ExpeditionState.Instance;
        if (es == null) return o;
        int i = 1;
        foreach (KeyItemJson item in es.GetOwnedKeyItems())
            o[i++] = ItemTable(s, item);
        return o;
    }

    public static Table ItemTable(Script s, ItemJson item)
    {
        return new Table(s)
        {
            ["id"] = item.id,
            ["name"] = item.displayName ?? item.id,
            ["kind"] = ItemKind(item) ?? "",
            // The field menu's own categories — see <see cref="ItemCategory"/>.
            ["category"] = ItemCategory(item),
            ["icon"] = "item:" + (item.iconId ?? item.id),
            ["tooltip"] = "item:" + item.id,
            ["buy"] = item.buyPrice,
            ["sell"] = item.sellPrice
        };
    }

    /// <summary>The field menu's own item category: a weapon or a key item
    /// because of what it is, equipment as a relic by its <c>relic</c> tag and
    /// as armor otherwise.</summary>
    public static string ItemCategory(ItemJson item)
    {
        switch (item)
        {
            case WeaponJson _: return "weapon";
            case KeyItemJson _: return "key";
            // The relic tag is checked before the plain equipment case, because a relic is also
            // EquipmentJson and would otherwise fall through as armor. Weapon and key item come
            // first for the same reason.
            case EquipmentJson e when e.tags != null && e.tags.Contains("relic"): return "relic";
            case EquipmentJson _: return "armor";
            default: return "item";
        }
    }

    public static string ItemKind(ItemJson item)
    {
        switch (item)
        {
            case WeaponJson w: return string.IsNullOrEmpty(w.subType) ? "Weapon" : "Weapon · " + Capital(w.subType);
            case KeyItemJson _: return "Key Item";
            case EquipmentJson e:
                // ItemKind's display label is finer than ItemCategory: equipment without a relic
                // or armor tag reads "Equipment" here, but counts as "armor" in the category.
                return e.tags != null && e.tags.Contains("relic") ? "Relic"
                    : e.tags != null && e.tags.Contains("armor") ? "Armor" : "Equipment";
            default: return "Item";
        }
    }

    private static string Capital(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    // ---- the anchored detail popup: the shared describe table ----

    /// <summary>What a `Describe("kind:id")` spec names, read off the game;
    /// null for an unknown kind or id.</summary>
    public static Info Describe(string spec, PartyMember who = null)
    {
        if (string.IsNullOrEmpty(spec) || GameDatabase.Instance == null) return null;
        // The spec splits at the first colon only, so the id may itself contain colons. This is
        // how "text:" can carry any string through unchanged.
        int colon = spec.IndexOf(':');
        if (colon < 0) return null;
        string kind = spec.Substring(0, colon).ToLowerInvariant();
        string id = spec.Substring(colon + 1);
        try
        {
            switch (kind)
            {
                case "sigil": return DescribeSigil(id, who);
                case "item": return DescribeItem(id, who);
                case "status": return DescribeStatus(id);
                case "stat": return DescribeStat(id);
                case "member": return DescribeMember(Member(id));
                case "job": return DescribeJob(id);
                case "keyword": return DescribeKeyword(id);
                case "text": return new Info { Text = id };
                default: return null;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[UiGame] describe " + spec + ": " + e.Message);
            return null;
        }
    }

    static Info DescribeSigil(string id, PartyMember learner)
    {
        GameDatabase db = GameDatabase.Instance;
        ActionHeader action = db.GetAction(id);
        PassiveHeader passive = action == null ? db.GetPassive(id) : null;
        if (action == null && passive == null) return null;
        Info info = new Info
        {
            Title = action != null ? action.Json.displayName : passive.Json.displayName,
            Icon = "sigil:" + id,
            TitleColor = action != null ? EventDetailCard.SigilNameColor(action) : EventDetailCard.PassiveTextColor()
        };
        string kind = action == null ? "Passive" : (action.Type == ActionType.Skill ? "Skill" : "Spell");
        string job = JobOf(id);
        info.Subtitle = job != null ? kind + " · " + job + " sigil" : kind;
        if (action != null)
        {
            // The text as the learner would use it, when they're here.
            ActionInstance inst = learner != null
                ? ActionInstance.FromAbility(action, learner)
                : ActionInstance.FromAbilityForDescription(action, null);
            info.Text = inst != null
                ? LuaJsonOverrides.GetDescription(action, new ActionLua(inst))
                : action.Json.description;
            if (inst != null)
            {
                float cost = inst.GetCost();
                // An HP cost prints its exact value, while an MP cost is floored. The cost line is
                // omitted when the cost is zero.
                if (cost > 0f) info.Lines.Add("Cost " +
                    (inst.CostType() == ResourceType.HP ? cost.ToString() : Mathf.FloorToInt(cost).ToString()) +
                    " " + (inst.CostType() == ResourceType.HP ? "HP" : "MP"));
                if (learner != null)
                {
                    int show = LuaCombatRules.GetChargeDisplay(learner, inst);
                    // Example: 1 gives "Charge 1 second" and 3 gives "Charge 3 seconds". Zero or
                    // less reads as "Charge Instant".
                    info.Lines.Add(show > 0 ? $"Charge {show} second{(show == 1 ? "" : "s")}" : "Charge Instant");
                }
            }
        }
        else
        {
            info.Text = LuaJsonOverrides.GetDescription(passive, new PassiveLua(new PassiveInstance { passiveId = id }));
        }
        info.Text = KeywordGlossary.Highlight(info.Text ?? "");
        return info;
    }

    /// <summary>Which job a sigil belongs to (null for none): the first job
    /// that lists it among its actives or passives.</summary>
    static string JobOf(string sigilId)
    {
        // The first job in database order that lists the sigil wins, matched case-insensitively. A
        // sigil shared by several jobs names only that first one.
        foreach (JobJson j in GameDatabase.Instance.JobDb.All)
            if ((j.actives != null && j.actives.Any(x => string.Equals(x, sigilId, StringComparison.OrdinalIgnoreCase)))
                || (j.passives != null && j.passives.Any(x => string.Equals(x, sigilId, StringComparison.OrdinalIgnoreCase))))
                return j.displayName;
        return null;
    }

    static Info DescribeItem(string id, PartyMember who)
    {
        ItemJson item = GameDatabase.Instance.Get<ItemJson>(id);
        if (item == null) return null;
        Info info = new Info { Title = item.displayName ?? id, Subtitle = ItemKind(item), Icon = "item:" + (item.iconId ?? id) };
        // The line a card opens with, unless it only repeats what the item grants.
        if (!string.IsNullOrWhiteSpace(item.description) && !ShopItemTooltipHelper.DescriptionRepeatsGrant(item))
            info.Text = KeywordGlossary.Highlight(item.description.Trim());
        // Without an explicit member, stat comparisons fall back to whoever the field menu has
        // selected. The result can therefore differ between calls with the same spec.
        string block = ShopItemTooltipHelper.BuildStatText(item, who ?? FieldMenu.Instance?.GetSelectedEntry()?.partyMember);
        if (!string.IsNullOrWhiteSpace(block))
            foreach (string l in block.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                info.Lines.Add(KeywordGlossary.Highlight(l));
        // Key items never show a sell line, even when they have a price.
        if (item.sellPrice > 0 && !(item is KeyItemJson))
            info.Note = string.Format("Sells for {0} G", item.sellPrice);
        return info;
    }

    static Info DescribeStatus(string id)
    {
        StatusHeader h = GameDatabase.Instance.GetStatus(id);
        if (h?.Json == null) return null;
        // The live instance reads a timed status's real span into its text.
        StatusInstance live = null;
        // The first party member holding the status supplies the live instance, so its remaining
        // span shows in the text. With no holder, or an empty live description, the static
        // description is used.
        foreach (PartyMember m in Members) if (m.AllStatuses.TryGetValue(id, out live)) break;
        string desc = live != null
            ? LuaJsonOverrides.GetDescription(h, new StatusLua(live))
            : null;
        if (string.IsNullOrEmpty(desc)) desc = h.Json.description;
        string cat = h.Json.category;
        return new Info
        {
            Title = h.Json.displayName ?? id,
            Subtitle = cat == "buff" ? "Buff" : cat == "debuff" ? "Debuff" : "",
            Icon = "status:" + id,
            Text = KeywordGlossary.Highlight(desc ?? "")
        };
    }

    static Info DescribeStat(string id)
    {
        GameDatabase db = GameDatabase.Instance;
        // The id is tried as a core stat id, then as a derived stat id. Only after both fail does
        // it match short, long or display names case-insensitively, so both "STR"-style labels and
        // ids resolve.
        StatJson stat = db.GetCoreStat(id) ?? (StatJson)db.GetDerivedStat(id);
        if (stat == null)
            stat = db.CoreStatDb.All.Cast<StatJson>().Concat(db.DerivedStatDb.All)
                .FirstOrDefault(x => string.Equals(x.shortName, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.longName, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.displayName, id, StringComparison.OrdinalIgnoreCase));
        if (stat == null) return null;
        return new Info
        {
            Title = stat.longName ?? stat.displayName ?? id,
            Subtitle = stat is CoreStatJson ? "Core stat" : "",
            Text = KeywordGlossary.Highlight(stat.description ?? "")
        };
    }

    static Info DescribeMember(PartyMember m)
    {
        if (m == null) return null;
        Info info = new Info
        {
            Title = m.Name,
            Subtitle = $"Lv {m.Level}  {m.currentJob?.GetDisplayName()} Lv {m.currentJob?.jobLevel}",
            Icon = "portrait:" + IndexOf(m)
        };
        info.Lines.Add($"HP {Mathf.CeilToInt(m.CurrHP)}/{Mathf.RoundToInt(m.GetFinalStat("maxhp"))}   MP {Mathf.FloorToInt(m.CurrMP)}/{Mathf.RoundToInt(m.GetFinalStat("maxmp"))}");
        PassiveJson personality = m.Personality?.GetHeader()?.Json;
        if (personality != null)
            info.Lines.Add(personality.displayName + ": " + KeywordGlossary.Highlight(personality.description ?? ""));
        info.Text = m.Backstory ?? "";
        return info;
    }

    static Info DescribeJob(string id)
    {
        JobJson j = GameDatabase.Instance.GetJob(id);
        if (j == null) return null;
        return new Info { Title = j.displayName ?? id, Subtitle = "Job", Text = KeywordGlossary.Highlight(j.description ?? "") };
    }

    static Info DescribeKeyword(string id)
    {
        KeywordGlossary.Keyword k = KeywordGlossary.Get(id);
        return k == null ? null : new Info { Title = k.name, Text = KeywordGlossary.Highlight(k.text ?? "") };
    }
}
