using System.Collections.Generic;
using UnityEngine;

public class BattleFingersManager : MonoBehaviour {
    /// <summary>
    /// A value set this session outranks the profile, which in turn outranks master settings. The
    /// default is on.
    /// </summary>
    private static bool? sessionIntentLines;

    public static bool IntentLinesEnabled =>
            sessionIntentLines ?? ProfileService.IntentLinesEnabled ??
            MasterSettings.Instance?.gameplayOptions?.showIntentLines ?? true;
    public static void SetIntentLinesEnabled(bool enabled) {
        sessionIntentLines = enabled;
        ProfileService.SetIntentLinesEnabled(enabled);
    }

    public static BattleFingersManager Instance { get; private set; }

    [Header("Finger Prefabs")]
    [SerializeField] private GameObject screenFingerPrefab;  // Prefab used for screen-space fingers
    [SerializeField] private GameObject worldFingerPrefab;   // Prefab used for world-space fingers

    [Header("Finger Roots")]
    [SerializeField] private Transform screenFingerRoot;     // Parent for screen-space fingers
    [SerializeField] private Transform worldFingerRoot;      // Parent for world-space fingers
    [SerializeField] private Transform worldMenuFingerRoot;  // Parent for worldmenu-space fingers

    public IReadOnlyList<BattleFinger> ActiveFingers => activeFingers;

    private readonly List<BattleFinger> activeFingers = new List<BattleFinger>();
    private BattleFinger inspectFinger;
    private BattleFinger pushedFinger;
    private BattleFinger worldCursorFinger;

    public readonly static Color EnemyIntentColor = new Color(0.75f, 0.25f, 0.25f);
    private const float FallbackGamePixel = 0.01f;
    private const float BaseGridPixelsPerUnit = 192f;

    private void Awake() {
        if (Instance != null && Instance != this) {
            // Only this duplicate component is removed. Its GameObject stays.
            Destroy(this);
            return;
        }
        Instance = this;
    }

    public BattleFinger ShowFinger(Transform trans, RectTransform rect, bool isWorld = false, bool isGrey = false, ActionInstance action = null, bool isWorldMenu = false, string overWriteText = "", Color? colorOverride = null) {
        Transform parentRoot = isWorld ? (isWorldMenu ? worldMenuFingerRoot : worldFingerRoot) : screenFingerRoot;
        GameObject prefab = isWorld ? worldFingerPrefab : screenFingerPrefab;

        if (action != null || !string.IsNullOrEmpty(overWriteText)) {
            // This edits the prefab asset itself before instantiating. The label state and text
            // carry into this copy and persist on the prefab for later calls.
            prefab.transform.Find("Action").gameObject.SetActive(true);
            var actionTextMesh = prefab.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            actionTextMesh.text = overWriteText;
            if (string.IsNullOrEmpty(overWriteText) && action != null) {
                actionTextMesh.text = action.GetDisplayName();
            }

            // Tint: spells one colour, everything else the skill colour.
            if (action != null && action.Source.Type == ActionType.Spell) {
                actionTextMesh.color = MasterSettings.Instance.colorSettings.spellTextColor;
            } else {
                actionTextMesh.color = MasterSettings.Instance.colorSettings.skillTextColor;
            }
        } else prefab.transform.Find("Action").gameObject.SetActive(false);


        GameObject fingerGO = Instantiate(prefab, parentRoot);
        BattleFinger finger = fingerGO.GetComponent<BattleFinger>();

        finger.AttachTo(trans, rect);
        finger.SetColor(colorOverride);
        finger.SetGreyedOut(isGrey);
        finger.Action = action;
        activeFingers.Add(finger);

        return finger;

    }

    /// <summary>
    /// An intent's finger at a unit's HUD anchor and, when intent lines are on,
    /// a line from the caster to that unit, or a loop when the caster is the
    /// unit itself.
    /// </summary>
    public BattleFinger ShowIntent(BattleUnit target, ActionInstance action, Color? color = null) {
        // Returns null when the caster's intent is hidden, so callers must expect no finger.
        if (Sunglasses.HidesIntentOf(action?.caster)) return null;

        Transform fingerAnchor = BattleStage.HudAnchor(target, BattleAnchor.Finger);
        if (fingerAnchor == null) return null;

        BattleFinger finger = ShowFinger(fingerAnchor, null, true, false, action, false, "", color);
        if (finger == null || !IntentLinesEnabled || action?.caster == null) return finger;

        // Past any preview: lines point at the original units.
        BattleUnit caster = action.caster.UnpreviewedUnit ?? action.caster;
        BattleUnit who = target.UnpreviewedUnit ?? target;

        // A unit's own action points back at it from its own anchor.
        float pixel = GamePixel(who);
        if (caster == who) {
            finger.DrawAsLoop(pixel);
            return finger;
        }

        // Each end is the unit's own body; see LineEnd.
        Transform from = LineEnd(caster, out Transform fromTop);
        Transform to = LineEnd(who, out Transform toTop);
        if (from != null && to != null) finger.DrawAsLine(from, fromTop, to, toTop, pixel);
        return finger;
    }

    /// <summary>
    /// A unit's line end: its IntentEnd anchor when its view or remains has
    /// one, else its root, with its overhead anchor as <paramref name="top"/>.
    /// </summary>
    private static Transform LineEnd(BattleUnit unit, out Transform top) {
        // An IntentEnd anchor is an exact end point, so no top is given and it gets no trimming.
        if (BattleStage.ViewOrRemainsFor(unit)?.GetAnchor(BattleAnchor.IntentEnd) != null) {
            top = null;
            return BattleStage.HudAnchor(unit, BattleAnchor.IntentEnd);
        }
        top = BattleStage.HudAnchor(unit, BattleAnchor.Overhead);
        return BattleStage.HudAnchor(unit, BattleAnchor.Root);
    }

    /// <summary>
    /// The game's own pixel, measured the way the sprites are drawn: the art's
    /// pixels-per-unit, capped at the base grid's, against the art's world
    /// scale. Without usable art a fixed size is used.
    /// </summary>
    private static float GamePixel(BattleUnit unit) {
        SpriteRenderer art = (BattleStage.ViewFor(unit) as Component)
                ?.GetComponentInChildren<SpriteRenderer>();
        if (art == null || art.sprite == null || art.sprite.pixelsPerUnit <= 0f) return FallbackGamePixel;

        // A capped density means higher-resolution art still gives a base-grid pixel. With 192 PPU
        // and a scale of 1, one pixel is about 0.0052 world units.
        float perUnit = Mathf.Min(art.sprite.pixelsPerUnit, BaseGridPixelsPerUnit);
        float pixel = Mathf.Abs(art.transform.lossyScale.y) / perUnit;
        return pixel > 0f ? pixel : FallbackGamePixel;
    }



    public void ShowInspectFinger(Transform anchor) {
        HideInspectFinger();
        if (anchor == null) return;

        inspectFinger = ShowFinger(anchor, null, true, false, null);

        BattleFinger other = null;
        foreach (BattleFinger f in activeFingers) {
            // Only a real action finger on the same anchor is pushed. Telegraphs and bare fingers
            // stay put.
            if (f == null || f == inspectFinger || f.Anchor != anchor || f.Action == null || f.IsTelegraph)
                continue;

            other = f;
            break;
        }

        if (other != null) {
            (_, float aboveOurs) = inspectFinger.VerticalExtent();
            (float belowTheirs, _) = other.VerticalExtent();
            // The other finger is raised so its bottom meets the top of the inspect finger. The
            // offset is undone in HideInspectFinger.
            other.StackOffset = new Vector3(0f, aboveOurs - belowTheirs, 0f);
            pushedFinger = other;
        }
    }

    public void HideInspectFinger() {
        if (inspectFinger != null) RemoveFinger(inspectFinger);
        inspectFinger = null;
        if (pushedFinger != null) pushedFinger.StackOffset = Vector3.zero;
        pushedFinger = null;
    }

    public BattleFinger InspectFinger => inspectFinger;

    /// <summary>
    /// Is there a live finger aimed for this action — or for an action with
    /// the same id from the same unit?
    /// </summary>
    public bool IsPointingFor(ActionInstance action) {
        if (action == null) return false;
        foreach (BattleFinger finger in activeFingers) {
            ActionInstance aimed = finger != null && !finger.IsTelegraph ? finger.Action : null;
            if (aimed == null) continue;
            if (aimed == action) return true;
            // Fingers also match by the same action id and the same real caster, so a preview copy
            // of an action still counts as pointed.
            if (aimed.Id != action.Id || aimed.caster == null || action.caster == null) continue;
            if ((aimed.caster.UnpreviewedUnit ?? aimed.caster) == (action.caster.UnpreviewedUnit ?? action.caster))
                return true;
        }
        return false;
    }

    public void ClearAllFingers() {
        foreach (var finger in activeFingers) {
            if (finger != null)
                Destroy(finger.gameObject);
        }
        // Null entries, left by fingers destroyed elsewhere, are dropped here too.
        activeFingers.Clear();

        inspectFinger = null;
        pushedFinger = null;
        worldCursorFinger = null;
    }

    /// <summary>
    /// Remove only the screen-space fingers — the ones spawned under
    /// <c>screenFingerRoot</c>. World-menu cursor fingers and any other
    /// non-screen fingers are left untouched.
    /// </summary>
    public void ClearScreenFingers() {
        // The loop walks backward so RemoveAt doesn't skip entries.
        for (int i = activeFingers.Count - 1; i >= 0; i--) {
            BattleFinger f = activeFingers[i];
            if (f == null || !f.transform.IsChildOf(screenFingerRoot)) continue;
            Destroy(f.gameObject);
            activeFingers.RemoveAt(i);
        }
    }

    public void RemoveFinger(BattleFinger finger) {
        if (finger == null) return;
        activeFingers.Remove(finger);
        if (finger == inspectFinger) inspectFinger = null;
        if (finger == pushedFinger) pushedFinger = null;
        if (finger == worldCursorFinger) worldCursorFinger = null;
        Destroy(finger.gameObject);
    }

    public void GreyOutAllExcept(BattleFinger keepActive) {
        foreach (var finger in activeFingers) {
            // Destroyed fingers left in the list are skipped by Unity's null check.
            if (finger != null)
                finger.SetGreyedOut(finger != keepActive);
        }
    }

    public void UpdateWorldFinger(Vector3 worldPosition) {
        // One dedicated finger is reused as the world cursor. An existing cursor finger is moved
        // here instead of a new one being made.
        if (worldCursorFinger == null) {
            GameObject fingerGO = Instantiate(worldFingerPrefab, worldFingerRoot);
            BattleFinger finger = fingerGO.GetComponent<BattleFinger>();
            activeFingers.Add(finger);
            worldCursorFinger = finger;
        }

        BattleFinger worldFinger = worldCursorFinger;

        worldFinger.transform.position = worldPosition;

        GreyOutAllExcept(worldFinger);
    }

}
