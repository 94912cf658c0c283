/*
 * Builds plain-text snapshots of the live scene for harness logs. Describe gives a header line,
 * then every camera in depth order, then each root canvas with the screen or scene that owns it.
 * DescribeBattle gives the battle controller's flags and one line per unit. DescribeBranch walks a
 * transform subtree down to a depth limit. Each call builds and returns its own string, and the
 * class keeps no state of its own, so they can be called in any order and at any time.
 */
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Read-only answers to "what is actually on screen right now": which cameras
/// render which layers, the canvases stacked in ScreenHost's space, and a branch
/// of a UI hierarchy. Used when a press does not do what it looks like it should
/// and the difference between "handler missing" and "input never arrived" needs
/// settling with something firmer than a second opinion.
/// </summary>
public static class HarnessDiagnostics
{
    public static string Describe()
    {
        var sb = new StringBuilder();
        // The header comes first so the screen size is known before reading the camera and canvas
        // positions below it; "none" stands in when there is no front screen.
        sb.AppendLine(string.Format("front screen {0}, open {1}, screen {2}x{3}, timeScale {4}",
            ScreenHost.Front?.ToString() ?? "none", ScreenHost.Describe(),
            Screen.width, Screen.height, Time.timeScale));

        // Ordering by depth lists cameras in draw order, lowest first. Each camera is labelled
        // with its ScreenHost owner if it has one, else its scene name, and "rt -" means it has no
        // target texture.
        foreach (var cam in Camera.allCameras.OrderBy(c => c.depth))
            sb.AppendLine(string.Format("camera '{0}' ({1}) depth {2} pos {3} ",
                    cam.name, ScreenHost.Of(cam.gameObject)?.ToString() ?? cam.gameObject.scene.name, cam.depth, cam.transform.position)
                + string.Format("ortho {0}/{1:0.###} mask {2} ", cam.orthographic, cam.orthographicSize, cam.cullingMask)
                + "rt " + (cam.targetTexture != null ? cam.targetTexture.name : "-"));

        // Only root canvases are listed, because a nested canvas uses its root's render mode. This
        // overload of FindObjectsByType also skips inactive objects.
        foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.isRootCanvas))
        {
            sb.AppendLine("canvas '" + Path(canvas.transform) + "' (" + (ScreenHost.Of(canvas.gameObject)?.ToString() ?? canvas.gameObject.scene.name) + ") "
                + canvas.renderMode + " "
                + string.Format("enabled {0} order {1} layer {2} ", canvas.isActiveAndEnabled, canvas.sortingOrder, canvas.gameObject.layer)
                + "camera " + (canvas.worldCamera != null ? canvas.worldCamera.name : "-") + " "
                + string.Format("pos {0} scale {1}", canvas.transform.position, canvas.transform.lossyScale));
        }
        return sb.ToString();
    }

    public static string DescribeBattle()
    {
        var battle = BattleController.Instance;
        // Returns a marker string instead of failing, so the call can be logged outside fights
        // too.
        if (battle == null) return "no battle";
        var sb = new StringBuilder();
        sb.AppendLine(string.Format("battle inProgress {0} paused {1} takingTurn {2} ",
                battle.battleInProgress, battle.IsPaused, battle.isTakingTurn)
            + string.Format("actionInProgress {0} endingTurn {1} targetSelecting {2} ",
                battle.isActionInProgress, battle.isEndingTurn, battle.IsTargetSelecting)
            + string.Format("current {0} action {1} timeScale {2}",
                battle.currentUnit?.UnitName ?? "-", battle.currentAction?.Id ?? "-", Time.timeScale));
        // Cast<BattleUnit> gives both lists one element type so Concat can join them; player units
        // are listed before enemies.
        foreach (var unit in battle.playerUnits.Cast<BattleUnit>().Concat(battle.enemyUnits))
            sb.AppendLine(string.Format("  {0}: hp {1:0.#} rp {2:0.##} charging {3} cp {4:0.##}",
                unit.UnitName, unit.CurrHP, unit.Rp, unit.PendingCharge?.Id ?? "-", unit.Cp));
        return sb.ToString();
    }

    /// <summary>
    /// depth counts levels below root: 2 prints the root, its children and its grandchildren.
    /// </summary>
    public static string DescribeBranch(Transform root, int depth = 2)
    {
        var sb = new StringBuilder();
        if (root == null) return "(null branch)";
        Append(sb, root, 0, depth);
        return sb.ToString();
    }

    /// <summary>
    /// Each line is indented two spaces per level and adds group or graphic details only when those
    /// components exist. Recursion stops once level reaches maxLevel, so a maxLevel of 0 prints the
    /// root line alone.
    /// </summary>
    static void Append(StringBuilder sb, Transform t, int level, int maxLevel)
    {
        var group = t.GetComponent<CanvasGroup>();
        var graphic = t.GetComponent<UnityEngine.UI.Graphic>();
        sb.Append(new string(' ', level * 2));
        sb.Append(string.Format("{0} active {1} pos {2} scale {3}", t.name, t.gameObject.activeInHierarchy, t.position, t.lossyScale));
        if (group != null) sb.Append(string.Format(" group a{0:0.##} interactable {1}", group.alpha, group.interactable));
        if (graphic != null) sb.Append(string.Format(" {0} {1} enabled {2} canvas {3}",
            graphic.GetType().Name, graphic.color, graphic.enabled, graphic.canvas != null ? graphic.canvas.name : "-"));
        sb.AppendLine();
        if (level >= maxLevel) return;
        for (int i = 0; i < t.childCount; i++) Append(sb, t.GetChild(i), level + 1, maxLevel);
    }

    static string Path(Transform t)
    {
        string path = t.name;
        // Climbs parent by parent, prefixing each name; a "Canvas" under "UI" comes out as
        // "UI/Canvas".
        while (t.parent != null) { t = t.parent; path = t.name + "/" + path; }
        return path;
    }
}
