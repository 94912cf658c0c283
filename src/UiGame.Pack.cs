using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using UnityEngine;

// The pages a pack's screens drive the game through: the shop, an event, the recruit camp, the
// spoils, the options and the field menu, and the registers of the Unlocks screen. Each is a table
// under `Game`, reading the game's state at call time and acting only through the game's own paths.
public static partial class UiGame
{
    /// <summary>
    /// Adventurers the screens refer to by a private cursor number rather than by their place in
    /// the party (a run summary's fallen, an inspected foe's member, a recruit on offer).
    /// </summary>
    internal static readonly Dictionary<int, PartyMember> Extra = new Dictionary<int, PartyMember>();

    /// <summary>Further tables for the `Game` global: each is called with the host and the table
    /// as the host registers its Lua, before the pages are registered.</summary>
    public static readonly List<Action<UiHost, Table>> Extensions = new List<Action<UiHost, Table>>();

    /// <summary>The session the open page was asked for in ("" for none).</summary>
    private static string pageSession = "";

    /// <summary>HUD canvases a page hid, to show again when it closes.</summary>
    private static readonly List<Canvas> hiddenHud = new List<Canvas>();

    /// <summary>Job hats by job id; a missing hat is kept as null.</summary>
    private static readonly Dictionary<string, Sprite> hats = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

    /// <summary>A log line's coloured name: the colour (with its #) and the name.</summary>
    private static readonly Regex ColoredName = new Regex(@"<color=(#[0-9A-Fa-f]{6})>(.*?)</color>", RegexOptions.Compiled);

    /// <summary>Rich-text tags, stripped for plain reading.</summary>
    private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

    /// <summary>Items' stat text by scoped id, an empty text kept for one that failed.</summary>
    private static readonly Dictionary<string, string> StatTextCache = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The rows of the name entry grid.</summary>
    private static string[] LetterRows => NameEntryWindow.Rows;

    /// <summary>The pause menu's actions, in the order the card lists them.</summary>
    private static readonly string[] PauseCommands = { "resume", "party", "map", "log", "retry", "mainmenu", "quit" };

    /// <summary>The gear slots in card order, with how each is read off a member.</summary>
    private static readonly (string slot, Func<PartyMember, string> get)[] SlotOrder =
    {
        ("mainhand", m => m.Mainhand),
        ("offhand", m => m.Offhand),
        ("chest", m => m.Chest),
        ("relica", m => m.RelicA),
        ("relicb", m => m.RelicB),
    };

    public sealed partial class Info
    {
        /// <summary>The title's own colour, when the card has one.</summary>
        public Color? TitleColor;
    }

    /// <summary>
    /// Puts a function on a row that Lua may call either as row.Name() or as row:Name(); the row
    /// passed by the colon form is ignored.
    /// </summary>
    private static void RegisterMethod(Table row, string name, Func<bool> method)
    {
        row[name] = DynValue.NewCallback((context, args) => DynValue.NewBoolean(method()));
    }

    /// <summary>Whether the member has learned the sigil, as a passive or as an ability.</summary>
    private static bool IsLearned(PartyMember m, string sigilId)
    {
        if (m == null || string.IsNullOrEmpty(sigilId)) return false;
        return m.GetAllLearnedPassives().Any(p => p.learned && p.passiveId == sigilId)
            || m.GetAllLearnedActions().Any(a => a.learned && a.actionId == sigilId);
    }

    // ---- the shop ----------------------------------------------------------------------

    /// <summary>The open shop (see <see cref="ShopMenu"/>): its stock, the bag at sell prices,
    /// buying, selling, the tab, the shopkeeper's line, and leaving.</summary>
    static Table ShopApi(Script s) => new Table(s)
    {
        ["Open"] = (Func<bool>)(() => ShopMenu.Instance != null && ShopMenu.Instance.IsShowing),
        ["Stock"] = (Func<Table>)(() =>
        {
            int gold = ExpeditionState.Instance?.Gold ?? 0;
            List<ShopRowData> rows = ShopMenu.Instance?.Stock?.BuyRows() ?? new List<ShopRowData>();
            return Rows(s, rows.Select((row, i) => (row, i)), p =>
            {
                Table t = ItemTable(s, p.row.Item);
                t["index"] = p.i + 1;
                t["price"] = p.row.Price;
                t["owned"] = ShopStock.AlreadyOwned(p.row.Item);
                t["afford"] = p.row.Price <= gold;
                t["tooltip"] = "item:" + p.row.ItemId;
                return t;
            });
        }),
        ["Bag"] = (Func<Table>)(() => Rows(s, ShopStock.Sellable(), slot =>
        {
            ItemJson item = GameDatabase.Instance.Get<ItemJson>(slot.itemId);
            if (item == null) return null;
            Table t = ItemTable(s, item);
            t["id"] = slot.itemId;
            t["count"] = slot.count;
            t["price"] = item.sellPrice;
            t["tooltip"] = "item:" + slot.itemId;
            return t;
        })),
        ["Buy"] = (Func<int, bool>)(i =>
        {
            ShopMenu shop = ShopMenu.Instance;
            List<ShopRowData> rows = shop?.Stock?.BuyRows();
            if (rows == null || i < 1 || i > rows.Count) return false;
            int gold = ExpeditionState.Instance.Gold;
            ShopRowData row = rows[i - 1];
            shop.TryBuyItem(row.ItemId, row.Price, row.StockIndex);
            return ExpeditionState.Instance.Gold != gold || row.Price == 0;
        }),
        ["Sell"] = (Func<string, bool>)(id =>
        {
            ShopMenu shop = ShopMenu.Instance;
            if (shop == null || !shop.IsShowing) return false;
            int gold = ExpeditionState.Instance.Gold;
            shop.TrySellItem(id);
            return ExpeditionState.Instance.Gold != gold;
        }),
        ["Tab"] = (Action<string>)(tab =>
        {
            if (string.Equals(tab, "sell", StringComparison.OrdinalIgnoreCase)) ShopMenu.Instance?.ShowSellTab();
            else ShopMenu.Instance?.ShowBuyTab();
        }),
        ["Selling"] = (Func<bool>)(() => ShopMenu.Instance != null && ShopMenu.Instance.PackSellTab),
        ["Line"] = (Func<string>)(() => ShopMenu.Instance?.PackLine ?? ""),
        ["Leave"] = (Action)(() => ShopMenu.Instance?.Hide()),
    };

    // ---- an event ----------------------------------------------------------------------

    /// <summary>The event on screen (see <see cref="EventScreenController"/>): its title, words,
    /// art and choices, choosing one, and the map peek.</summary>
    static Table EventApi(Script s) => new Table(s)
    {
        ["Open"] = (Func<bool>)(() => EventScreenController.Instance != null && EventScreenController.Instance.IsShowing),
        ["Title"] = (Func<string>)(() => EventScreenController.Instance?.PackTitle ?? ""),
        ["Text"] = (Func<string>)(() => EventScreenController.Instance?.PackText ?? ""),
        ["Art"] = (Func<string>)(() => EventScreenController.Instance?.PackArt ?? ""),
        ["Choices"] = (Func<Table>)(() =>
        {
            var entries = EventScreenController.Instance?.PackEntries ?? new List<EventScreenController.ChoiceEntryData>();
            return Rows(s, entries.Select((e, i) => (e, i)), p => new Table(s)
            {
                ["index"] = p.i + 1,
                ["label"] = p.e.Label ?? "",
                ["text"] = p.e.Description ?? "",
                ["icon"] = !string.IsNullOrEmpty(p.e.IconId) ? "item:" + p.e.IconId : "",
                ["sigil"] = p.e.SigilId ?? "",
                ["job"] = p.e.JobId ?? "",
                ["member"] = p.e.Unit != null ? IndexOf(p.e.Unit) : 0,
                ["highlight"] = p.e.Highlight,
                ["selected"] = p.e.Selected,
            });
        }),
        ["Waiting"] = (Func<bool>)(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput),
        ["Selected"] = (Func<int>)(() => (EventScreenController.Instance?.SelectedIndex ?? -1) + 1),
        ["Choose"] = (Action<int>)(i => EventScreenController.Instance?.PackChoose(i - 1)),
        ["Map"] = (Func<bool>)(() => EventScreenController.Instance != null && EventScreenController.Instance.OpenMap()),
    };

    // ---- the recruit camp ----------------------------------------------------------------

    /// <summary>The first cursor number for recruits on offer.</summary>
    private const int RecruitExtraIndex = 200;

    /// <summary>The recruits on offer at a camp whose screen a pack draws, and taking one.</summary>
    static Table RecruitApi(Script s) => new Table(s)
    {
        ["Offers"] = (Func<Table>)(() =>
        {
            foreach (int key in Extra.Keys.Where(k => k >= RecruitExtraIndex && k < RecruitExtraIndex + 100).ToList())
                Extra.Remove(key);
            List<PartyMember> offers = SlayRecruitSceneController.PackOffers ?? new List<PartyMember>();
            return Rows(s, offers.Select((m, i) => (m, i)), p =>
            {
                int index = RecruitExtraIndex + 1 + p.i;
                Extra[index] = p.m;
                return MemberTable(s, p.m, index);
            });
        }),
        ["Pick"] = (Action<int>)(i => SlayRecruitSceneController.PackPick(i - 1)),
    };

    // ---- the spoils ----------------------------------------------------------------------

    /// <summary>What the last battle paid (see <see cref="LastSpoils"/>): totals, each member's
    /// gains and progress, the loot rows, taking them, and going on.</summary>
    static Table RewardsApi(Script s) => new Table(s)
    {
        ["Gold"] = (Func<int>)(() => LastSpoils?.Gold ?? 0),
        ["Exp"] = (Func<int>)(() => LastSpoils?.Exp ?? 0),
        ["Jp"] = (Func<int>)(() => LastSpoils?.Jp ?? 0),
        ["Members"] = (Func<Table>)(() => Rows(s, LastSpoils?.Members ?? new List<(PartyMember, int, int, int, ProgressMath.LevelProgress, int, ProgressMath.LevelProgress, string)>(), r =>
        {
            PartyMember m = r.Item1;
            Table t = MemberTable(s, m, IndexOf(m));
            t["expGain"] = r.Item2;
            t["jpGain"] = r.Item3;
            t["fromLevel"] = r.Item4;
            t["levelProgress"] = Progress(s, r.Item5);
            t["fromJobLevel"] = r.Item6;
            t["jobProgress"] = Progress(s, r.Item7);
            t["epithetText"] = r.Item8 ?? "";
            return t;
        })),
        ["Loot"] = (Func<Table>)(() =>
        {
            Spoils spoils = LastSpoils;
            if (spoils == null) return new Table(s);
            return Rows(s, spoils.Loot.Select((l, i) => (l, i)), p =>
            {
                ItemJson item = string.IsNullOrEmpty(p.l.Item1) ? null : GameDatabase.Instance.Get<ItemJson>(p.l.Item1);
                Table t = item != null ? ItemTable(s, item) : new Table(s);
                t["index"] = p.i + 1;
                t["id"] = p.l.Item1 ?? "";
                t["line"] = p.l.Item2 ?? "";
                t["rare"] = p.l.Item3;
                t["new"] = p.l.Item4;
                t["taken"] = spoils.Taken.Contains(p.i + 1);
                t["tooltip"] = item != null ? "item:" + p.l.Item1 : "";
                return t;
            });
        }),
        ["Take"] = (Func<int, bool>)(i =>
        {
            Spoils spoils = LastSpoils;
            if (spoils == null || i < 1 || i > spoils.Loot.Count || spoils.Taken.Contains(i)) return false;
            spoils.Taken.Add(i);
            UiSounds.Confirm();
            UiHost.FireAll("REWARDS_CHANGED");
            return true;
        }),
        ["TakeAll"] = (Action)(() =>
        {
            Spoils spoils = LastSpoils;
            if (spoils == null) return;
            for (int i = 1; i <= spoils.Loot.Count; i++) spoils.Taken.Add(i);
            UiHost.FireAll("REWARDS_CHANGED");
        }),
        ["Continue"] = (Func<bool>)BattleView.PackContinue,
    };

    // ---- the options -----------------------------------------------------------------------

    /// <summary>The settings pages' rows (audio, gameplay, graphics), stepping them, and where
    /// the next open was asked to start.</summary>
    static Table OptionsApi(UiHost host, Script s) => new Table(s)
    {
        ["Pages"] = (Func<Table>)(() => Rows(s, new[] { "audio", "gameplay", "graphics" }, id => new Table(s)
        {
            ["id"] = id,
            ["title"] = id.ToUpperInvariant(),
        })),
        ["Rows"] = (Func<string, Table>)(page => Rows(s, SettingsPage.RowsOf(page) ?? new List<SettingRow>(), r => SettingTable(s, r))),
        ["Step"] = (Func<string, string, int, DynValue>)((page, id, direction) =>
        {
            SettingRow row = SettingsPage.RowsOf(page)?.FirstOrDefault(r => r.Id == id);
            if (row == null) return DynValue.Nil;
            if (row.IsVolume)
            {
                float before = row.GetVolume();
                float after = Mathf.Clamp01(Mathf.Round((before + Mathf.Sign(direction == 0 ? 1 : direction) * 0.1f) * 10f) / 10f);
                if (!Mathf.Approximately(before, after))
                {
                    row.SetVolume(after);
                    row.Preview?.Invoke();
                }
            }
            else
            {
                row.Step(direction == 0 ? 1 : direction);
            }
            UiHost.FireAll("OPTIONS_CHANGED");
            return DynValue.NewTable(SettingTable(s, row));
        }),
        ["Start"] = (Func<DynValue>)(() =>
        {
            (string page, string row)? start = HudSwitch.TakeStart();
            return start == null ? DynValue.Nil : DynValue.NewTable(new Table(s)
            {
                ["page"] = start.Value.page,
                ["row"] = start.Value.row,
            });
        }),
        ["Close"] = (Action)(() => UiScreen.Opened("options")?.Close()),
    };

    static Table SettingTable(Script s, SettingRow row) => new Table(s)
    {
        ["id"] = row.Id,
        ["label"] = row.Label,
        ["value"] = row.Text,
        ["volume"] = row.IsVolume,
        ["level"] = row.IsVolume ? row.GetVolume() : 0f,
    };

    // ---- the field menu ----------------------------------------------------------------------

    /// <summary>The pack's field menu: its pages, the game's own pages it hands over to, the
    /// options, and leaving it.</summary>
    static Table FieldApi(UiHost host, Script s) => new Table(s)
    {
        ["Page"] = (Func<string, int, bool>)((id, i) => OpenPage(id, Member(i))),
        ["Classic"] = (Action<string, int>)((page, i) => FieldInputHandler.OpenClassicPage(page, Member(i))),
        ["Options"] = (Func<bool>)(() => OpenOptions(null)),
        ["Close"] = (Action)(() =>
        {
            UiSounds.Close();
            FieldInputHandler.ClosePackMenu();
        }),
        ["SaveAndQuit"] = (Action)FieldMenu.SaveAndQuitToTitle,
    };

    // ---- the Unlocks registers ------------------------------------------------------------------

    /// <summary>Every job in tree order, as the Unlocks grid's rows.</summary>
    static Table JobGrid(Script s) =>
        Rows(s, MetaProgression.JobsInTreeOrder(), job => JobRow(s, job.id));

    /// <summary>The acts and the feature milestones, each with whether it is earned and what earns it.</summary>
    static Table ProgressTable(Script s, List<(MetaProgression.Milestone milestone, bool earned)> progress)
    {
        int acts = MetaProgression.ActsUnlocked;
        return new Table(s)
        {
            ["acts"] = acts == int.MaxValue ? 0 : acts,
            ["allActs"] = acts == int.MaxValue,
            ["rows"] = Rows(s, progress, p => new Table(s)
            {
                ["id"] = p.milestone.id ?? "",
                ["name"] = MetaProgression.MilestoneName(p.milestone) ?? "",
                ["text"] = MetaProgression.MilestoneDescription(p.milestone) ?? "",
                ["earned"] = p.earned,
                ["requires"] = p.earned ? "" : MetaProgression.Describe(p.milestone.requires, withProgress: true),
                ["isNew"] = ProfileService.IsUnlockUnseen(p.milestone.id),
            }),
        };
    }

    /// <summary>A grid of label and value cells (the records, the deeds).</summary>
    static Table CameoGrid(Script s, List<(string label, string value)> cells) =>
        Rows(s, cells, c => new Table(s)
        {
            ["label"] = c.label,
            ["value"] = c.value,
        });
}
