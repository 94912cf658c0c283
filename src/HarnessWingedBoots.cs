using System.Collections;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Winged boots: the next floor shows as far as the player has explored from
/// the current node - paths they've walked and next-floor nodes that connect to
/// them. While the boots hold charges, the nodes off those paths on the next
/// floor light up too, and a hop to one of them spends a charge.
/// </summary>
public static class HarnessWingedBoots
{
    private const string Seed = "harness-seed-1";
    private const string ChargeKey = "winged_boots_charges";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
        {
            yield break;
        }

        var tracker = Map.MapPlayerTracker.Instance;
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "map is selectable");
        if (!ctx.Passed)
        {
            yield break;
        }

        var view = Map.MapView.Instance;
        var map = tracker.mapManager.CurrentMap;

        // Record the visited and locked colours.
        ctx.Notes.Add($"colors: lit {view.visitedColor}, locked {view.lockedColor}");

        // A first-floor node with next-floor nodes off its paths - the case the
        // change is about.
        var start = view.MapNodes
            .Where(n => n.Node.point.y == 0)
            .OrderByDescending(n => OffPath(view, n.Node).Count)
            .FirstOrDefault();
        // Picking the start node with the most off-path nodes gives this scenario the most
        // off-path nodes to check. If even the best node has none, nothing can show the boots'
        // effect, so the run stops here.
        if (!ctx.Check(start != null && OffPath(view, start.Node).Count > 0,
            "a first-floor node has next-floor nodes off its paths"))
        {
            yield break;
        }

        // Commit it as played through, one step up.
        tracker.Locked = true;
        // The node is appended to the path without going through a click. That marks it as played
        // through without spending a charge or starting an encounter. The Locked bracket keeps the
        // map from refreshing halfway through the change.
        map.path.Add(start.Node.point);
        tracker.mapManager.SaveMap();
        tracker.Locked = false;
        yield return null;

        CheckLit(ctx, view, start.Node, "without boots", expectWholeFloor: false);
        yield return ctx.Screenshot("no_boots");

        var expedition = ExpeditionState.Instance;
        // Counter changes are made while the tracker is locked. The yield after unlocking lets the
        // view and the badge refresh once against the final value.
        tracker.Locked = true;
        ctx.Check(expedition.AddKeyItem("winged_boots"), "the boots are picked up");
        ctx.Check(expedition.GetCounter(ChargeKey) == 3,
            "picking them up grants 3 charges", $"{expedition.GetCounter(ChargeKey)}");
        tracker.Locked = false;
        yield return null;

        // The boots' icon carries their charge count.
        CheckBadge(ctx, "3", "after pickup");
        CheckLit(ctx, view, start.Node, "with boots", expectWholeFloor: true);
        yield return ctx.Screenshot("boots");

        // No charges left: the off-path nodes go dark again.
        tracker.Locked = true;
        expedition.SetCounter(ChargeKey, 0);
        tracker.Locked = false;
        yield return null;
        CheckBadge(ctx, "0", "out of charges");
        CheckLit(ctx, view, start.Node, "out of charges", expectWholeFloor: false);

        // A single charge still lights the whole next floor.
        tracker.Locked = true;
        expedition.SetCounter(ChargeKey, 1);
        tracker.Locked = false;
        yield return null;
        CheckLit(ctx, view, start.Node, "one charge left", expectWholeFloor: true);
        yield return ctx.Wait(0.5f);

        // Come back by Continue: the charges come from the save.
        RunLauncher.ContinueRun(RunSaveService.Load());
        // The wait also requires a different tracker instance. Otherwise the old, still-unlocked
        // map would satisfy it before the reload has happened.
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
            && MapPlayerTracker.Instance != tracker && !MapPlayerTracker.Instance.Locked,
            60f, "Continue reaches the map");
        if (!ctx.Passed)
        {
            yield break;
        }

        // Continue replaces the singletons. The tracker, view and expedition held from before the
        // reload belong to the old scene, so all three must be fetched again before any check.
        tracker = Map.MapPlayerTracker.Instance;
        view = Map.MapView.Instance;
        expedition = ExpeditionState.Instance;
        // Continue builds a new MapView with new MapNode objects. The old start reference would
        // point at a destroyed node, so it is looked up again by its point.
        start = view.GetNode(start.Node.point);
        yield return null;
        ctx.Check(expedition.GetCounter(ChargeKey) == 1,
            "Continue keeps the one charge", $"{expedition.GetCounter(ChargeKey)}");
        CheckBadge(ctx, "1", "after Continue");
        CheckLit(ctx, view, start.Node, "after Continue", expectWholeFloor: true);
        yield return ctx.Screenshot("boots_after_continue");

        // Take it: the last charge, and the click goes through the same route an
        // unlocked node does.
        var target = view.GetNode(OffPath(view, start.Node)[0]);
        // The hop is checked through the last entry of the current map's path. This relies on the
        // click being handled synchronously, since there is no yield between the click and the
        // checks.
        HarnessFlows.ClickMapNode(target);
        ctx.Check(tracker.mapManager.CurrentMap.path.Last().Equals(target.Node.point),
            "clicking an off-path node hops to it");
        ctx.Check(expedition.GetCounter(ChargeKey) == 0,
            "the hop spends the last charge", $"{expedition.GetCounter(ChargeKey)}");
        CheckBadge(ctx, "0", "after the last hop");

        var next = OffPath(view, target.Node);
        // With no charges left after the hop, this requires some off-path nodes to exist. That way
        // the following "not lit" check actually tests something.
        ctx.Check(next.Count > 0, "the hop's next floor has nodes off its paths");
        CheckLit(ctx, view, target.Node, "after the last hop", expectWholeFloor: false);
        yield return ctx.Screenshot("after_last_hop");
    }

    /// <summary>
    /// Every key item in the database gets picked up, the bar it fills is searched
    /// for its own icon, and the icons are checked to be present, right and all
    /// different.
    /// </summary>
    public static IEnumerator AllIcons(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
        {
            yield break;
        }
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked,
            10f, "map is selectable");
        if (!ctx.Passed)
        {
            yield break;
        }

        var expedition = ExpeditionState.Instance;
        var all = GameDatabase.Instance.GetAll<KeyItemJson>().ToList();
        foreach (var item in all)
        {
            expedition.AddKeyItem(item.id);
        }
        yield return null;

        var slots = Object.FindObjectsOfType<KeyItemBarSlot>();
        // For each slot, this takes the first sprite that ItemIconLibrary resolves to the same
        // sprite by name. A slot showing only a placeholder or an unrelated sprite yields null.
        var icons = slots
            .Select(s => s.GetComponentsInChildren<Image>()
                .Select(i => i.sprite).FirstOrDefault(sp => sp != null
                    && ItemIconLibrary.GetIcon(sp.name) == sp))
            .ToList();

        // One icon per item, loaded by the id the item's own data names.
        var missing = all
            .Where(k => !icons.Any(sp => sp != null && sp.name == k.iconId))
            .Select(k => k.id)
            .ToList();
        ctx.Check(slots.Length >= all.Count,
            $"the relic bar holds every key item ({all.Count})", $"{slots.Length} slots");
        ctx.Check(missing.Count == 0,
            "every key item shows its own icon", string.Join(", ", missing));

        // Icon uniqueness is checked on the data's iconId values, not on what the bar renders. Two
        // items naming one icon fail here even if both slots display it.
        var shared = all.GroupBy(k => k.iconId).Where(g => g.Count() > 1)
            .Select(g => g.Key + ": " + string.Join("/", g.Select(k => k.id))).ToList();
        ctx.Check(shared.Count == 0, "no two key items share an icon", string.Join("; ", shared));

        // Only items with a charge counter carry a badge.
        var badges = slots.Where(s => s.GetComponentInChildren<KeyItemChargeBadge>() != null).ToList();
        // A blank or whitespace chargeCounter counts as having no charges.
        var withCharges = all.Count(k => !string.IsNullOrWhiteSpace(k.chargeCounter));
        ctx.Check(badges.Count == withCharges,
            $"only items with charges carry a badge ({withCharges})", $"{badges.Count}");
        ctx.Notes.Add("badges: " + string.Join(", ",
            badges.Select(s => s.GetComponentInChildren<KeyItemChargeBadge>().Shown)));

        yield return ctx.Screenshot("all_key_items");
    }

    /// <summary>
    /// OffPath returns next-floor points that the node has no outgoing edge to. The result is empty
    /// on the top floor or when every next-floor node is connected.
    /// </summary>
    private static System.Collections.Generic.List<Vector2Int> OffPath(MapView view, Node from)
        => view.MapNodes.Select(n => n.Node.point)
            .Where(p => p.y == from.point.y + 1 && !from.outgoing.Any(o => o.Equals(p)))
            .ToList();

    private static bool Lit(MapNode node) => node.State == NodeStates.Attainable
                                             || node.State == NodeStates.Visited;

    private static void CheckBadge(HarnessContext ctx, string expected, string label)
    {
        // Look the boots up by their icon: a slot whose sprite is theirs.
        var slot = Object.FindObjectsOfType<KeyItemBarSlot>()
            .FirstOrDefault(s => s.GetComponentsInChildren<Image>()
                .Any(i => i.sprite != null && i.sprite.name == "winged_boots"));
        if (!ctx.Check(slot != null, $"{label}: the relic bar shows the boots' own icon"))
        {
            return;
        }
        var badge = slot.GetComponentInChildren<KeyItemChargeBadge>();
        var shown = badge == null ? null : badge.Shown;
        ctx.Check(shown == expected, $"{label}: the boots' charge badge reads {expected}", shown ?? "no badge");
    }

    private static void CheckLit(HarnessContext ctx, MapView view, Node current, string label,
        bool expectWholeFloor)
    {
        var tracker = MapPlayerTracker.Instance;
        var path = tracker.mapManager.CurrentMap.path;
        var nextFloor = view.MapNodes.Where(n => n.Node.point.y == current.point.y + 1).ToList();
        var pathChosen = nextFloor.Where(n => current.outgoing.Any(o => o.Equals(n.Node.point))).ToList();
        var offPath = nextFloor.Except(pathChosen).ToList();
        var past = view.MapNodes.Where(n => n.Node.point.y > current.point.y + 1).ToList();

        ctx.Check(pathChosen.All(Lit), $"{label}: path-connected nodes are lit",
            string.Join(", ", pathChosen.Where(n => !Lit(n)).Select(n => n.Node.point)));
        ctx.Check(offPath.All(n => Lit(n) == expectWholeFloor),
            $"{label}: off-path next-floor nodes are {(expectWholeFloor ? "lit" : "not lit")}",
            string.Join(", ", offPath.Select(n => $"{n.Node.point}={(Lit(n) ? "lit" : "dark")}")));
        ctx.Check(!past.Any(Lit), $"{label}: nothing past the next floor is lit",
            string.Join(", ", past.Where(Lit).Select(n => n.Node.point)));

        // Reach arrows sit over exactly the nodes that can be picked: one each,
        // and none elsewhere.
        var tiles = view.Tiles;
        if (tiles != null && tiles.Layer != null)
        {
            var shown = new System.Collections.Generic.HashSet<Vector2Int>(
                (expectWholeFloor ? nextFloor : pathChosen).Select(n => n.Node.point));
            var arrows = tiles.ReachArrows.ToList();
            // The arrow is taken to sit one tile above its node, which is why tiles.Tile is
            // subtracted from the arrow's y before measuring. For example, an arrow at (3, 5) with
            // Tile = 1 is compared as if it were at (3, 4).
            var arrowNodes = arrows.Select(arrow =>
                view.MapNodes.OrderBy(n =>
                        Mathf.Abs(arrow.position.x - n.transform.position.x)
                        + Mathf.Abs(arrow.position.y - tiles.Tile - n.transform.position.y))
                    .First().Node.point).ToList();
            // Arrows are matched to nodes by position, not by index. Each arrow goes to the node
            // with the smallest Manhattan distance from the arrow's position less one tile height.
            // Two arrows over the same node collapse in the set, so the count check is what
            // catches the duplicate.
            ctx.Check(arrows.Count == shown.Count && new System.Collections.Generic.HashSet<Vector2Int>(
                        arrowNodes).SetEquals(shown),
                $"{label}: a reach arrow over each node that can be picked, and no other",
                $"{arrows.Count} arrows over {string.Join(" ", new System.Collections.Generic.HashSet<Vector2Int>(arrowNodes))}; pickable {string.Join(" ", shown)}");
        }

        // While the tracker is locked, node states are still animating towards their target.
        // Comparing them with CanSelectNode here would report false mismatches.
        if (tracker.Locked)
        {
            return; // mid-transition: a node's displayed state is moving towards the target
        }

        // Path nodes are left out, because a visited node is lit but can't be picked again. Every
        // other node must be lit exactly when CanSelectNode says so.
        var stale = view.MapNodes
            .Where(n => !path.Any(p => p.Equals(n.Node.point)))
            .Where(n => Lit(n) != tracker.CanSelectNode(n))
            .Select(n => $"{n.Node.point} lit={Lit(n)} selectable={tracker.CanSelectNode(n)}")
            .ToList();
        ctx.Check(stale.Count == 0, $"{label}: lit nodes are exactly the selectable ones",
            string.Join(", ", stale));
    }
}
