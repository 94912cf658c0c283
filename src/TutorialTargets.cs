/*
 * Keeps a static table that maps tutorial target ids to resolver callbacks, each of which appends
 * screen-space rectangles for matching live UI or scene objects to a list the caller supplies. The
 * static constructor fills the table once, in groups for the map, field menu, battle units, battle
 * HUD and event and shop screens. Callers can check an id with IsKnown, then call Resolve each
 * time they need fresh rects, since every resolver searches the scene at that moment. Resolvers
 * share the geometry helpers at the bottom: Add measures UI through its root canvas camera,
 * AddWorld projects scene objects through a given camera, AddUnion boxes several parts, and
 * AddWord measures one word of a text.
 */
using System;
using System.Collections.Generic;
using Map;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Screen rectangles per tutorial target id, found by scanning the live scene.</summary>
public static class TutorialTargets
{
    /// <summary>
    /// Keys are compared ordinally, so ids must match exactly, including case; "Enemies" is not
    /// "enemies".
    /// </summary>
    static readonly Dictionary<string, Action<List<Rect>>> Resolvers =
        new Dictionary<string, Action<List<Rect>>>(StringComparer.Ordinal);

    /// <summary>True when every "+"-joined name in <paramref name="id"/> is registered and every
    /// "@" projection is up, down, left or right. An empty id counts as known.</summary>
    public static bool IsKnown(string id)
    {
        // An empty or null id passes here, and Resolve adds nothing for it, so callers can treat
        // "no target" as valid.
        if (string.IsNullOrEmpty(id)) return true;
        foreach (string term in id.Split('+'))
        {
            // Only the text before the first "@" names the resolver, trimmed of spaces. For
            // "map_boss@up + jobs_list" the terms are "map_boss@up " and " jobs_list", giving
            // names "map_boss" and "jobs_list" and the projection "up" for the first term.
            string name = term.Split('@')[0].Trim();
            // The projection is everything after the first "@", trimmed, so "x@up@left" yields
            // "up@left" and fails. A bare trailing "@" yields an empty string, which also fails.
            string projection = term.Contains("@") ? term.Substring(term.IndexOf('@') + 1).Trim() : null;
            if (!Resolvers.ContainsKey(name)) return false;
            if (projection != null && projection != "up" && projection != "down"
                && projection != "left" && projection != "right") return false;
        }
        return true;
    }

    /// <summary>Screen rects for whatever <paramref name="id"/> names right now.
    /// "+" unions several targets; an unknown term contributes nothing, and a failing
    /// resolver is logged and skipped.</summary>
    public static void Resolve(string id, List<Rect> into)
    {
        // Resolve never checks the projection after "@". It only appends rects and never clears
        // the list, so callers must clear it between uses if they want only fresh results.
        if (string.IsNullOrEmpty(id)) return;
        foreach (string term in id.Split('+'))
        {
            Action<List<Rect>> resolve;
            // Only the part before the first "@" names the resolver, matching IsKnown.
            if (!Resolvers.TryGetValue(term.Split('@')[0].Trim(), out resolve)) continue;
            // A resolver that throws partway keeps any rects it had already appended, because the
            // list is not rolled back. The next term is still resolved.
            try { resolve(into); }
            catch (Exception e) { Debug.LogWarning("[TutorialTargets] '" + term + "' failed: " + e.Message); }
        }
    }

    /// <summary>
    /// A later registration under the same id replaces the earlier one.
    /// </summary>
    static void Register(string id, Action<List<Rect>> resolve) { Resolvers[id] = resolve; }

    /// <summary>
    /// This is a scratch buffer for GetWorldCorners. It is shared by every Add call and overwritten
    /// each time, so its contents are valid only within one call.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// Runs once, before the first use of the class. Together these calls build the whole id table.
    /// </summary>
    static TutorialTargets()
    {
        RegisterMap();
        RegisterFieldMenu();
        RegisterBattleUnits();
        RegisterBattleHud();
        RegisterScreens();
    }

    static void RegisterMap()
    {
        // When no FieldMenuButton exists, the finder gives null, and Add(Component) returns false
        // without adding anything.
        Register("field_menu_button", rects => Add(rects, UnityEngine.Object.FindFirstObjectByType<FieldMenuButton>()));

        Register("map_choices", rects =>
        {
            MapView view = MapView.Instance;
            MapPlayerTracker tracker = MapPlayerTracker.Instance;
            if (view == null || tracker == null) return;
            // Only nodes the tracker reports as selectable are projected, through the map view's
            // own camera.
            foreach (MapNode node in view.MapNodes)
                if (node != null && tracker.CanSelectNode(node))
                    AddWorld(rects, node.transform, view.ViewCamera);
        });

        Register("map_boss", rects =>
        {
            MapView view = MapView.Instance;
            if (view == null) return;
            foreach (MapNode node in view.MapNodes)
                if (node != null && node.Node != null && node.Node.nodeType == NodeType.Boss)
                    AddWorld(rects, node.transform, view.ViewCamera);
        });

        Register("key_item_bar", rects =>
        {
            // The first active bar that produces a measurable rect ends the search, so at most one
            // rect is added.
            foreach (KeyItemBarController bar in UnityEngine.Object.FindObjectsByType<KeyItemBarController>(FindObjectsSortMode.None))
                if (bar.isActiveAndEnabled && Add(rects, bar)) return;
        });
    }

    // ---------------------------------------------------------------- field menu

    /// <summary>The panel the player is actually looking at: the battle's field menu while its
    /// victory flow is active, otherwise FieldMenu.Instance when it is enabled.</summary>
    static FieldMenu OpenMenu()
    {
        // The battle's field menu wins only while its victory flow runs. Otherwise the map's
        // FieldMenu singleton is used if enabled, and null means no menu is open.
        FieldMenu victory = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        if (victory != null && victory.isActiveAndEnabled && victory.IsVictoryFlowActive) return victory;
        FieldMenu map = FieldMenu.Instance;
        return map != null && map.isActiveAndEnabled ? map : null;
    }

    static void RegisterFieldMenu()
    {
        Register("jobs_list", rects =>
        {
            // The null-conditional call gives a null panel when no menu is open, so the resolver
            // adds nothing.
            JobsPanel panel = OpenMenu()?.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
            if (panel != null) AddUnion(rects, panel.GetComponentsInChildren<JobEntry>());
        });

        Register("job_sigils", rects =>
        {
            JobsPanel panel = OpenMenu()?.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
            if (panel != null) AddUnion(rects, panel.GetComponentsInChildren<JobSigilEntry>());
        });

        Register("sigil_choices", rects =>
        {
            SigilPanel panel = OpenMenu()?.GetPanel<SigilPanel>(FieldMenu.FieldMenuState.PickSigil);
            if (panel == null) return;
            // Unlike jobs_list, each sigil entry gets its own rect rather than one union.
            foreach (SigilEntry entry in panel.GetComponentsInChildren<SigilEntry>())
                Add(rects, entry);
        });

        Register("stat_rows", rects =>
        {
            CoreStatsPanel panel = OpenMenu()?.GetPanel<CoreStatsPanel>(FieldMenu.FieldMenuState.Status);
            if (panel != null) AddUnion(rects, panel.GetHoverTargets());
        });

        Register("menu_buttons", rects =>
        {
            FieldMenu menu = OpenMenu();
            // FindDeep matches only an active transform with this exact name.
            if (menu != null) Add(rects, FindDeep(menu.transform, "FieldMenuMainButtons"));
        });

        Register("menu_equip", rects =>
        {
            FieldMenu menu = OpenMenu();
            // Nesting is null-safe: if the outer FindDeep finds nothing, the inner one gets a null
            // root and returns null.
            if (menu != null) Add(rects, FindDeep(FindDeep(menu.transform, "FieldMenuMainButtons"), "Equip"));
        });

        Register("equip_lesson_slot",
            rects => Add(rects, EquipLesson.SlotDisplay()));

        Register("equip_lesson_item",
            rects => Add(rects, EquipLesson.ItemRow()));

        Register("equip_lesson_wearer",
            rects => Add(rects, EquipLesson.WearerCard()));

        Register("pack_lesson_command",
            rects => Add(rects, UiGame.LessonTarget("command")));
        Register("pack_lesson_wearer",
            rects => Add(rects, UiGame.LessonTarget("wearer")));
        Register("pack_lesson_slot",
            rects => Add(rects, UiGame.LessonTarget("slot")));
        Register("pack_lesson_item",
            rects => Add(rects, UiGame.LessonTarget("item")));

        Register("party_cards", rects =>
        {
            FieldMenu menu = OpenMenu();
            // All party cards are boxed together into one rect.
            if (menu?.partyList != null) AddUnion(rects, menu.partyList.GetEntries());
        });

        Register("party_portraits", rects =>
        {
            FieldMenu menu = OpenMenu();
            if (menu?.partyList == null) return;
            // Each portrait is added separately, skipping null entries.
            foreach (FieldMenuPartyEntry entry in menu.partyList.GetEntries())
                if (entry != null) Add(rects, entry.PortraitRect);
        });

        Register("stat_points", rects =>
        {
            CoreStatsPanel panel = OpenMenu()?.GetPanel<CoreStatsPanel>(FieldMenu.FieldMenuState.Status);
            // The "PointsRemaining" child is found by name under the Status panel.
            if (panel != null) Add(rects, FindDeep(panel.transform, "PointsRemaining"));
        });
    }

    // ---------------------------------------------------------------- battle units

    static void RegisterBattleUnits()
    {
        Register("enemies", rects =>
        {
            // Every standing enemy qualifies; AddEnemies has already filtered out dead and removed
            // units.
            AddEnemies(rects, (enemy, all) => true);
        });

        Register("back_row_enemies", rects =>
        {
            AddEnemies(rects, (enemy, all) => BattleTargeting.IsEnemyBackRow(enemy, all));
        });

        Register("front_row_enemies", rects =>
        {
            AddEnemies(rects, (enemy, all) =>
            {
                // An enemy counts as front row only if it is not back row and some other standing
                // enemy shares its column with a greater Row. For example, an enemy at column 2,
                // row 0 qualifies when a standing enemy sits at column 2, row 1.
                if (BattleTargeting.IsEnemyBackRow(enemy, all)) return false;
                foreach (BattleEnemy other in all)
                    if (other != enemy && Standing(other)
                        && other.Position.Column == enemy.Position.Column
                        && other.Position.Row > enemy.Position.Row) return true;
                return false;
            });
        });

        // Spell chargers first; any charging enemy when none is charging a spell.
        Register("charging_enemies", rects =>
        {
            // The count taken before the first pass shows whether it added anything. The fallback
            // also runs when spell chargers exist but none could be measured.
            int before = rects.Count;
            AddEnemyBars(rects, e => e.PendingCharge?.Source?.Type == ActionType.Spell);
            if (rects.Count == before) AddEnemyBars(rects, e => e.IsCharging);
        });

        Register("charging_spells", rects =>
        {
            AddEnemyBars(rects, e => e.PendingCharge?.Source?.Type == ActionType.Spell);
        });

        Register("charging_skills", rects =>
        {
            // A pending charge whose Source is null also counts here, because a null Type is not
            // equal to Spell.
            AddEnemyBars(rects, e => e.PendingCharge != null && e.PendingCharge.Source?.Type != ActionType.Spell);
        });

        Register("spell_casters", rects =>
        {
            AddEnemies(rects, (enemy, all) => InterruptLesson.IsCastingSpell(enemy));
        });

        // Enemies carrying any active status that uses diminishing returns.
        Register("cc_targets", rects =>
        {
            AddEnemyBars(rects, e =>
            {
                // Statuses with missing header data are skipped, not treated as matches.
                foreach (StatusInstance status in e.member.GetAllActiveStatuses())
                    if (status?.Header?.Json != null && status.Header.Json.usesDiminishingReturns)
                        return true;
                return false;
            });
        });

        Register("downed_party", rects =>
        {
            BattleController controller = BattleController.Instance;
            BattleView view = BattleView.Instance;
            if (controller == null || view == null) return;
            foreach (BattlePlayer player in controller.playerUnits)
            {
                // Only party members that are not alive are highlighted.
                if (player == null || player.IsAlive()) continue;
                // Fall back to the unit itself when its lower entry can't be measured.
                if (!Add(rects, view.GetLowerEntry(player))) AddUnit(rects, player);
            }
        });
    }

    /// <summary>Highlights the picked standing enemies: with swapped bars, the MainBar of their
    /// lower entry when it can be measured, otherwise the unit itself.</summary>
    static void AddEnemyBars(List<Rect> into, Func<BattleEnemy, bool> pick)
    {
        BattleController controller = BattleController.Instance;
        BattleView view = BattleView.Instance;
        if (controller == null || view == null) return;
        // The swap setting is read once per call, and decides whether the HUD bar is tried before
        // the unit.
        bool swap = BattleView.SwapEnemyBars;
        foreach (BattleEnemy enemy in controller.enemyUnits)
        {
            if (!Standing(enemy) || !pick(enemy)) continue;
            // FindDeep returns null for a null transform, so a missing lower entry or a missing
            // "MainBar" makes Add false, and the unit itself is used.
            if (swap && Add(into, FindDeep(view.GetLowerEntry(enemy)?.transform, "MainBar"))) continue;
            AddUnit(into, enemy);
        }
    }

    static bool Standing(BattleEnemy enemy)
    {
        // A unit counts as standing only if it exists, is alive and has not been removed from
        // battle.
        return enemy != null && enemy.IsAlive() && !enemy.IsRemovedFromBattle;
    }

    static void AddEnemies(List<Rect> into, Func<BattleEnemy, List<BattleEnemy>, bool> pick)
    {
        BattleController controller = BattleController.Instance;
        if (controller == null) return;
        foreach (BattleEnemy enemy in controller.enemyUnits)
            if (Standing(enemy) && pick(enemy, controller.enemyUnits)) AddUnit(into, enemy);
    }

    /// <summary>Rect of a battler's view root, projected through the stage camera, or the HUD
    /// camera when no stage camera is there.</summary>
    public static bool AddUnit(List<Rect> into, BattleUnit unit)
    {
        IBattleUnitView view = BattleStage.ViewFor(unit);
        // With no view or no root, nothing is added and false is returned.
        if (view?.Root == null) return false;
        Camera cam = BattleStage.Current?.StageCamera;
        // With no current stage, or no stage camera, the HUD camera is used.
        if (cam == null) cam = BattleStage.HudCamera;
        return AddWorld(into, view.Root, cam);
    }

    // ---------------------------------------------------------------- battle HUD

    static void RegisterBattleHud()
    {
        Register("turn_list", rects =>
        {
            // Each entry's grandparent is treated as the whole turn list. The first active entry
            // whose grandparent can be measured ends the search.
            foreach (TurnEntry entry in UnityEngine.Object.FindObjectsByType<TurnEntry>(FindObjectsSortMode.None))
                if (entry.isActiveAndEnabled && entry.transform.parent != null
                    && entry.transform.parent.parent != null
                    && Add(rects, entry.transform.parent.parent as RectTransform)) return;
        });

        Register("multi_target_prompt", rects =>
        {
            // Every prompt whose root is active adds its own rect.
            foreach (MultiTargetPrompt prompt in UnityEngine.Object.FindObjectsByType<MultiTargetPrompt>(FindObjectsSortMode.None))
                if (prompt.Root != null && prompt.Root.activeInHierarchy)
                    Add(rects, prompt.Root.transform as RectTransform);
        });

        Register("speed_button", rects =>
        {
            FastForwardButton button = UnityEngine.Object.FindAnyObjectByType<FastForwardButton>();
            if (button != null && button.isActiveAndEnabled) Add(rects, button);
        });

        Register("autobattle_button", rects =>
        {
            AutoBattleButton button = UnityEngine.Object.FindAnyObjectByType<AutoBattleButton>();
            if (button != null && button.isActiveAndEnabled) Add(rects, button);
        });

        Register("command_menu", rects =>
        {
            // If the root is not a RectTransform, the cast gives null and nothing is added.
            Add(rects, BattleView.Instance?.CommandMenuRoot as RectTransform);
        });

        Register("command_ability", rects => AddCommand(rects, "ability"));
        Register("command_row", rects => AddCommand(rects, "row"));

        // The current player unit's RP readout; failing that, every party member's.
        Register("party_readiness", rects =>
        {
            BattleController controller = BattleController.Instance;
            BattleView view = BattleView.Instance;
            if (controller == null || view == null) return;
            // An enemy's turn skips the current-unit readout. The loop below also runs when the
            // current unit's "RP" child cannot be measured.
            if (controller.currentUnit != null && !controller.currentUnit.IsEnemy
                && Add(rects, FindDeep(view.GetLowerEntry(controller.currentUnit)?.transform, "RP"))) return;
            foreach (BattlePlayer player in controller.playerUnits)
                if (player != null) Add(rects, FindDeep(view.GetLowerEntry(player)?.transform, "RP"));
        });

        Register("enemy_intents", rects =>
        {
            AddEnemyBars(rects, enemy => true);
        });

        Register("enemy_rule_icons", rects =>
        {
            // Only enemies are searched, and only "generic" statuses are kept. AddIcons has
            // already checked that the header data is non-null before this predicate runs.
            AddIcons(rects, true, status => status.Header.Json.category == "generic");
        });

        // Buff and debuff icons on every living unit.
        Register("status_icons", rects =>
        {
            AddIcons(rects, false, status => status.Header.Json.category == "buff"
                || status.Header.Json.category == "debuff");
        });

        Register("interrupt_rows", rects =>
        {
            BattleView view = BattleView.Instance;
            string id = InterruptLesson.InterruptId;
            // The resolver does nothing unless the lesson has an interrupt id and reports its list
            // as open.
            if (view == null || id == null || !InterruptLesson.ListOpen()) return;
            foreach (BattleAbilityListMenuEntry entry in
                view.CommandListMenuRoot.GetComponentsInChildren<BattleAbilityListMenuEntry>())
                if (entry.actionInstance?.Id == id) Add(rects, entry);
        });

        // Each header word is measured on its own through AddWord, not the whole header row.
        Register("ability_cost", rects => AddAbilityHeader(rects, "COST"));
        Register("ability_time", rects => AddAbilityHeader(rects, "TIME"));
        Register("ability_cd", rects => AddAbilityHeader(rects, "CD"));

        // Parts of the victory screen, found by name while it is showing.
        Register("victory_totals", rects => Add(rects, FindDeep(VictoryScreen(), "EXP/JP Header")));
        Register("victory_gold", rects => Add(rects, FindDeep(VictoryScreen(), "Gold")));
        Register("victory_loot", rects =>
        {
            // One union over every active loot card.
            Transform root = VictoryScreen();
            // Both lookups return null when the victory screen is not showing, so entries ends up
            // null and the resolver stops.
            RectTransform entries = FindDeep(FindDeep(root, "Item Panel"), "Entries");
            if (entries == null) return;
            var live = new List<RectTransform>();
            foreach (Transform child in entries)
                if (child.gameObject.activeInHierarchy && child as RectTransform is RectTransform rt)
                    live.Add(rt);
            AddUnion(rects, live);
        });
    }

    /// <summary>One button on the battle command menu by CommandButton.commandId.</summary>
    static void AddCommand(List<Rect> into, string commandId)
    {
        Transform root = BattleView.Instance?.CommandMenuRoot;
        if (root == null) return;
        foreach (CommandButton button in root.GetComponentsInChildren<CommandButton>())
            if (button.commandId == commandId && Add(into, button)) return;
    }

    /// <summary>World rects for the active effect icons of living units (enemies only when
    /// <paramref name="enemiesOnly"/>) whose status passes <paramref name="pick"/>.</summary>
    static void AddIcons(List<Rect> into, bool enemiesOnly, Func<StatusInstance, bool> pick)
    {
        BattleController controller = BattleController.Instance;
        if (controller == null) return;
        Camera cam = BattleStage.Current?.StageCamera;
        // The camera is chosen once, before the roster loop, the same way AddUnit chooses it.
        if (cam == null) cam = BattleStage.HudCamera;
        foreach (BattleUnit unit in controller.Roster)
        {
            // Dead units are skipped, and allies too when only enemies are wanted.
            if (unit == null || !unit.IsAlive() || (enemiesOnly && !unit.IsEnemy)) continue;
            IBattleUnitView view = BattleStage.ViewFor(unit);
            if (view == null) continue;
            foreach (BattleEffectIconHoverTarget icon in view.GetActiveEffectIconHoverTargets())
                if (icon != null && icon.Status?.Header?.Json != null && pick(icon.Status))
                    AddWorld(into, icon.transform, cam, 40f);
        }
    }

    /// <summary>One word of the ability list's column header, while that list is showing.</summary>
    static void AddAbilityHeader(List<Rect> into, string word)
    {
        BattleView view = BattleView.Instance;
        if (view == null || !view.IsCommandListMenuShowing) return;
        // The header text is looked up by name each call. A missing object or component leaves
        // text null, and AddWord then returns false.
        TMP_Text text = FindDeep(view.CommandListMenuRoot, "AbilityHeaderText")
            ?.GetComponent<TMP_Text>();
        AddWord(into, text, word);
    }

    static Transform VictoryScreen()
    {
        BattleView view = BattleView.Instance;
        if (view == null || !view.IsVictoryScreenShowing) return null;
        // The search starts at the top of the view's hierarchy, not under the view itself.
        return FindDeep(view.transform.root, "Victory Screen");
    }

    // ---------------------------------------------------------------- events / screens

    static void RegisterScreens()
    {
        Register("event_options", rects => AddUnion(rects, EventOptions()));
        // Indexes are zero-based, so "event_option_1" looks for Index 0.
        Register("event_option_1", rects => AddEventOption(rects, 0));
        Register("event_option_2", rects => AddEventOption(rects, 1));

        // These options are matched by their own label text, not by index.
        Register("event_option_jobs", rects => AddEventOptionLabeled(rects, "Change jobs"));
        // Contains is an ordinal, case-sensitive substring test, so "Shard" also matches a longer
        // label that contains it.
        Register("event_option_shard", rects => AddEventOptionLabeled(rects, "Shard"));

        Register("shop_list", rects =>
        {
            ShopMenu shop = ShopMenu.Instance;
            if (shop != null && shop.IsShowing && shop.View != null)
                AddUnion(rects, System.Array.ConvertAll(ShopCategories.All, shop.View.Window));
        });

        Register("shop_tabs", rects =>
        {
            ShopMenu shop = ShopMenu.Instance;
            if (shop != null && shop.IsShowing && shop.View != null) Add(rects, shop.View.CommandsRoot);
        });

        Register("recruit_jobs", rects =>
        {
            foreach (RecruitSlayMenu menu in UnityEngine.Object.FindObjectsByType<RecruitSlayMenu>(FindObjectsSortMode.None))
                if (menu.isActiveAndEnabled) Add(rects, FindDeep(menu.transform, "JobTitle"));
        });
        Register("recruit_personality", rects =>
        {
            foreach (RecruitSlayMenu menu in UnityEngine.Object.FindObjectsByType<RecruitSlayMenu>(FindObjectsSortMode.None))
                if (menu.isActiveAndEnabled)
                    Add(rects, menu.GetComponentInChildren<PartyMemberPersonalityTooltip>());
        });
    }

    static IEnumerable<Component> EventOptions()
    {
        EventScreenController screen = EventScreenController.Instance;
        // As an iterator, this check runs when enumeration starts, not when the method is called.
        // No entries are yielded unless the screen exists and is taking input.
        if (screen == null || !screen.IsTakingInput) yield break;
        foreach (EventOptionEntry entry in screen.GetComponentsInChildren<EventOptionEntry>())
            yield return entry;
    }

    /// <summary>The first option whose label contains <paramref name="label"/>.</summary>
    static void AddEventOptionLabeled(List<Rect> into, string label)
    {
        foreach (EventOptionEntry entry in EventOptions())
        {
            TMP_Text text = entry.GetComponentInChildren<TMP_Text>();
            // An option whose label matches but cannot be measured does not stop the search, so a
            // later matching option can still be used.
            if (text != null && text.text.Contains(label) && Add(into, entry)) return;
        }
    }

    static void AddEventOption(List<Rect> into, int index)
    {
        foreach (EventOptionEntry entry in EventOptions())
            if (entry.Index == index && Add(into, entry)) return;
    }

    // ---------------------------------------------------------------- geometry

    public static bool Add(List<Rect> into, RectTransform rt)
    {
        // An inactive or null transform gives false and adds nothing.
        if (rt == null || !rt.gameObject.activeInHierarchy) return false;

        // A visible text label is measured by its laid-out text bounds rather than its rect.
        TMP_Text label = rt.GetComponent<TMP_Text>();
        // If the text bounds are smaller than one unit, AddTextBounds returns false, and the plain
        // rect below is measured instead.
        if (label != null && label.isActiveAndEnabled && !string.IsNullOrWhiteSpace(label.text)
            && AddTextBounds(into, label))
            return true;

        Canvas canvas = rt.GetComponentInParent<Canvas>();
        if (canvas == null || !canvas.isActiveAndEnabled) return false;

        Canvas root = canvas.rootCanvas;
        // Overlay canvases project with a null camera. Other modes use the root canvas's world
        // camera, or Camera.main when it has none.
        Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : root.worldCamera != null ? root.worldCamera : Camera.main;
        if (root.renderMode != RenderMode.ScreenSpaceOverlay && cam == null) return false;

        rt.GetWorldCorners(Corners);
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        foreach (Vector3 corner in Corners)
        {
            // All four corners are projected and the min and max taken, so a rotated or flipped
            // rect still gives an upright box.
            Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, corner);
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        // A box under one pixel in either direction is rejected, so collapsed layouts add nothing.
        if (max.x - min.x < 1f || max.y - min.y < 1f) return false;
        into.Add(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
        return true;
    }

    public static bool Add(List<Rect> into, Component c)
    {
        return c != null && Add(into, c.transform as RectTransform);
    }

    /// <summary>One bounding rect over every part that is on screen, clipped to the first part's
    /// scroll viewport or mask when the two overlap. Returns false if no part was on screen.</summary>
    public static bool AddUnion<T>(List<Rect> into, IEnumerable<T> parts) where T : Component
    {
        var rects = new List<Rect>();
        Component first = null;
        // The first part that produced a rect decides which viewport or mask clips the union.
        foreach (T p in parts)
            if (Add(rects, p) && first == null) first = p;
        if (rects.Count == 0) return false;
        Rect union = rects[0];
        // Worked example: rects (10,10)-(50,30) and (40,20)-(90,60) give a union of
        // (10,10)-(90,60).
        foreach (Rect r in rects)
            union = Rect.MinMaxRect(Mathf.Min(union.xMin, r.xMin), Mathf.Min(union.yMin, r.yMin),
                Mathf.Max(union.xMax, r.xMax), Mathf.Max(union.yMax, r.yMax));

        ScrollRect scroll = first?.GetComponentInParent<ScrollRect>();
        // A ScrollRect viewport is preferred; failing that, the nearest RectMask2D above the first
        // part is used.
        RectTransform clipper = scroll != null && scroll.viewport != null
            ? scroll.viewport
            : first?.GetComponentInParent<RectMask2D>()?.rectTransform;
        var clipRects = new List<Rect>();
        // Clipping applies only when the clipper can be measured and overlaps the union. With a
        // viewport of (0,0)-(80,100), the example union becomes (10,10)-(80,60). With no overlap,
        // the union is kept whole.
        if (clipper != null && Add(clipRects, clipper) && union.Overlaps(clipRects[0]))
        {
            Rect clip = clipRects[0];
            union = Rect.MinMaxRect(Mathf.Max(union.xMin, clip.xMin), Mathf.Max(union.yMin, clip.yMin),
                Mathf.Min(union.xMax, clip.xMax), Mathf.Min(union.yMax, clip.yMax));
        }
        into.Add(union);
        return true;
    }

    /// <summary>The text's laid-out bounds. Forcing the mesh update keeps the answer fresh the
    /// frame after a text changes.</summary>
    static bool AddTextBounds(List<Rect> into, TMP_Text text)
    {
        // The mesh is rebuilt first so textBounds reflect the current text.
        text.ForceMeshUpdate();
        Bounds local = text.textBounds;
        // Bounds under one unit, as with blank or collapsed text, return false so the caller can
        // fall back.
        if (local.size.x < 1f || local.size.y < 1f) return false;
        Camera cam = CanvasCamera(text);
        // Bounds are local to the text, so they are moved to world space before projection.
        Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, text.transform.TransformPoint(local.min));
        Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, text.transform.TransformPoint(local.max));
        // Min and max are taken again because projection may swap which corner is lower or further
        // left.
        into.Add(Rect.MinMaxRect(Mathf.Min(bl.x, tr.x), Mathf.Min(bl.y, tr.y), Mathf.Max(bl.x, tr.x), Mathf.Max(bl.y, tr.y)));
        return true;
    }

    static Camera CanvasCamera(Component c)
    {
        Canvas canvas = c.GetComponentInParent<Canvas>();
        Canvas root = canvas != null ? canvas.rootCanvas : null;
        // Non-overlay root canvases return their world camera. Overlay canvases, or a component
        // outside any canvas, return null.
        return root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
    }

    /// <summary>Rect of the first word in <paramref name="text"/> equal to <paramref name="word"/>
    /// (case-insensitive), from TMP's own laid-out characters, so a lesson can highlight one
    /// word of a row rather than the whole row.</summary>
    public static bool AddWord(List<Rect> into, TMP_Text text, string word)
    {
        if (text == null || !text.isActiveAndEnabled || string.IsNullOrEmpty(word)) return false;
        // The mesh is rebuilt before reading textInfo, so the word and character positions are
        // current.
        text.ForceMeshUpdate(false, false);
        Canvas canvas = text.canvas != null ? text.canvas.rootCanvas : null;
        Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null : canvas.worldCamera;
        TMP_TextInfo info = text.textInfo;
        // Only the first word that matches is measured, so a repeated word highlights its first
        // occurrence.
        for (int w = 0; w < info.wordCount; w++)
        {
            TMP_WordInfo word_info = info.wordInfo[w];
            if (!string.Equals(word_info.GetWord(), word, StringComparison.OrdinalIgnoreCase)) continue;
            // The box runs from the first character's bottom-left to the last character's
            // top-right, both local to the text.
            TMP_CharacterInfo first = info.characterInfo[word_info.firstCharacterIndex];
            TMP_CharacterInfo last = info.characterInfo[word_info.lastCharacterIndex];
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, text.transform.TransformPoint(first.bottomLeft));
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, text.transform.TransformPoint(last.topRight));
            into.Add(Rect.MinMaxRect(Mathf.Min(bl.x, tr.x), Mathf.Min(bl.y, tr.y),
                Mathf.Max(bl.x, tr.x), Mathf.Max(bl.y, tr.y)));
            return true;
        }
        return false;
    }

    /// <summary>First ACTIVE transform named <paramref name="name"/> under
    /// <paramref name="root"/> (inclusive), as a RectTransform.</summary>
    public static RectTransform FindDeep(Transform root, string name)
    {
        if (root == null) return null;
        // The search is depth-first, checking the node before its children. A matching active node
        // that is a plain Transform gives null from the cast, and the search continues with later
        // siblings.
        if (root.name == name && root.gameObject.activeInHierarchy) return root as RectTransform;
        for (int i = 0; i < root.childCount; i++)
        {
            RectTransform found = FindDeep(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Rect from a WORLD-space object's renderer bounds (particles excluded) projected
    /// through cam, or a square of <paramref name="fallbackSize"/> at its position when nothing
    /// renders. Returns false (filling nothing) if it is behind the camera.</summary>
    public static bool AddWorld(List<Rect> into, Transform t, Camera cam, float fallbackSize = 80f)
    {
        // A null transform or camera, or an inactive object, adds nothing.
        if (t == null || cam == null || !t.gameObject.activeInHierarchy) return false;
        bool any = false;
        Bounds b = new Bounds();
        foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
        {
            // Disabled renderers and particle renderers are left out of the bounds.
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
        }

        if (!any)
        {
            Vector3 pos = cam.WorldToScreenPoint(t.position);
            // A negative depth means the point is behind the camera, so nothing is added.
            if (pos.z < 0f) return false;
            float half = fallbackSize * 0.5f;
            // Example: with the default size of 80 at screen point (300,200), the half is 40,
            // giving the square (260,160)-(340,240).
            into.Add(Rect.MinMaxRect(pos.x - half, pos.y - half, pos.x + half, pos.y + half));
            return true;
        }

        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        // The bits of i pick min or max on each axis to visit all eight box corners. For example,
        // i = 5 (binary 101) picks max x, min y and max z.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
            Vector3 p = cam.WorldToScreenPoint(corner);
            // A single corner behind the camera rejects the whole object, leaving the list
            // unchanged.
            if (p.z < 0f) return false;
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        into.Add(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
        return true;
    }
}
