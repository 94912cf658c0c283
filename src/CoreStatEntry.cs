/*
 * Shows one core stat of a party member and previews what raising it by one would do. Hovering
 * refreshes a private copy of the member, raises the stat on that copy and then shows the result
 * in this label, the derived stats panel and the HP/MP display of the selected party entry. A left
 * click or Submit spends a point. Initialize or InitializeReadOnly must run before any hover.
 * OnUnhovered undoes what OnHovered showed. A shared DerivedStatsPreviewGuard decides whether this
 * entry still owns the shared pointer, panels and metadata when it restores them.
 */
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class CoreStatEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler, ISubmitHandler
{
    private UnityEngine.Color baseColor = UnityEngine.Color.clear;
    public UnityEngine.Color hoverColor = UnityEngine.Color.white;

    [Header("UI References")]
    [SerializeField] private TextMeshProUGUI statNameText;
    [SerializeField] private TextMeshProUGUI valueText;
    [SerializeField] private Image backgroundImage;

    /// <summary>
    /// Both initializers store the key lower-cased, so GetBaseStat, SetBaseStat, the Lua handler
    /// and SpendStatPoint all get the same key whatever casing the caller used.
    /// </summary>
    private string baseStatKey;
    /// <summary>
    /// Holds the committed value from SetValue. ClearPreview redraws the label from it, and
    /// previews never change it.
    /// </summary>
    private float baseValue;
    private PartyMember target;

    /// <summary>
    /// Previews are applied to this copy, never to the member itself. It is overwritten from the
    /// target on every hover, so earlier previews don't build up. It is null for read-only entries,
    /// which return before they reach it.
    /// </summary>
    private PartyMember previewCopy;
    private bool isPreviewActive = false;
    private bool isPassivePreview = false;

    /// <summary>
    /// The amount added for a preview. For example, a str of 10 previews as 11.
    /// </summary>
    private const int delta = 1;

    /// <summary>
    /// The lower-cased stat key (e.g. "str", "mag") this entry represents.
    /// </summary>
    public string BaseStatKey => baseStatKey;

    /// <summary>
    /// Requires a non-null member, because the member is copied into the preview copy straight
    /// away.
    /// </summary>
    public void Initialize(PartyMember member, string statKey, string displayName)
    {
        target = member;
        baseStatKey = statKey.ToLowerInvariant();

        if (statNameText != null)
            statNameText.text = displayName;

        if (backgroundImage != null) baseColor = backgroundImage.color;

        ReserveFingerGutter(valueText);
        
        // The copy is allocated once here, so each hover can reuse it through CopyTo instead of
        // creating a new member.
        previewCopy = new PartyMember();
        target.CopyTo(previewCopy);
        isPreviewActive = false;
    }

    /// <summary>
    /// Populates the entry without a PartyMember target — a read-only entry that
    /// can still be hovered and shows its label, but never spends stat points.
    /// </summary>
    public void InitializeReadOnly(string statKey, string displayName)
    {
        target = null;
        baseStatKey = statKey.ToLowerInvariant();

        if (statNameText != null)
            statNameText.text = displayName;

        if (backgroundImage != null) baseColor = backgroundImage.color;

        ReserveFingerGutter(valueText);

        previewCopy = null;
        isPreviewActive = false;
    }

    /// <summary>
    /// Keeps a right margin of at least 76 units on the value text so the
    /// pointer finger has room beside it.
    /// </summary>
    public static void ReserveFingerGutter(TMP_Text value)
    {
        // A null label is skipped, so callers without a value text can still call this.
        if (value == null)
            return;
        Vector4 m = value.margin;
        // Only the right margin (z) changes. For example, a margin of 40 becomes 76, while 100
        // stays 100.
        value.margin = new Vector4(m.x, m.y, Mathf.Max(m.z, 76f), m.w);
    }

    public void SetValue(float value)
    {
        SetValue(value, Color.white);
    }

    /// <summary>
    /// Shows the value with at most two decimals. For example, 12.5 shows as "12.5", 12 shows as
    /// "12" and 3.456 shows as "3.46".
    /// </summary>
    public void SetValue(float value, Color color)
    {
        baseValue = value;
        valueText.text = value.ToString("0.##");
        valueText.color = color;
    }

    /// <summary>
    /// Changes only the label and leaves baseValue alone, so ClearPreview can bring the committed
    /// value back.
    /// </summary>
    public void SetPreview(float value, Color color)
    {
        valueText.text = value.ToString("0.##");
        valueText.color = color;
    }

    public void ClearPreview()
    {
        valueText.text = baseValue.ToString("0.##");
        valueText.color = Color.white;
    }

    public void OnHovered()
    {
        // The guard is claimed first, so a later OnUnhovered on this entry can tell whether
        // another entry has taken over since.
        DerivedStatsPreviewGuard.Claim(this);

        FieldMenu menu = FieldMenu.For(this);
        RecruitMenu recruit = RecruitMenu.Instance;
        RecruitSlayMenu slay = GetComponentInParent<RecruitSlayMenu>(true);
        // This is true when the recruit menu or a parent slay menu is active, or when the field
        // menu is in read-only inspect. These hovers get the pointer, highlight and tooltip, but
        // no stat preview.
        bool readOnlyInspect = (recruit != null && recruit.isActiveAndEnabled && recruit.gameObject.activeInHierarchy)
            || (slay != null && slay.isActiveAndEnabled && slay.gameObject.activeInHierarchy)
            || (menu != null && menu.IsReadOnlyInspect);
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        NesWindow.Light(statNameText, true);

        FieldMenuTooltipTarget tip = GetComponent<FieldMenuTooltipTarget>();
        if (tip != null && !string.IsNullOrEmpty(tip.tooltipDescription))
        {
            // The tooltip goes to the first of these that exists: the field menu, then the recruit
            // menu, then the slay menu.
            if (menu != null)
                menu.ShowTooltip(tip.tooltipDescription);
            else if (recruit != null)
                recruit.ShowTooltip(tip.tooltipDescription);
            else
                slay?.ShowTooltip(tip.tooltipDescription);
        }

        // Read-only entries and entries without a key stop here with isPreviewActive still false,
        // so OnUnhovered leaves their label alone.
        if (target == null || string.IsNullOrEmpty(baseStatKey))
            return;

        bool hasPoints = target.UnspentStatPoints > 0;
        isPassivePreview = !hasPoints;

        // Snapshot the member before previewing on the copy.
        target.CopyTo(previewCopy);

        // When points are available, the copy gets the +1 and its derived stats are recalculated.
        // Then the Lua core's onStatUp handler gets the real member, the copy and the key, so any
        // effects of the script land on the preview.
        if (!readOnlyInspect && hasPoints)
        {
            // Active preview: raise the stat on the copy and let the Lua core react
            float currentStat = previewCopy.GetBaseStat(baseStatKey);
            previewCopy.SetBaseStat(baseStatKey, currentStat + delta);
            previewCopy.RecalculateDerivedStats();

            var core = LuaEnvironment.Instance.CoreScript;
            var actor = new PartyMemberLua(target);
            var preview = new PartyMemberLua(previewCopy);

            DynValue handler = core.Globals.Get("core").Table.Get("onStatUp");
            // The handler is optional. If core.onStatUp is not a function, the preview shows only
            // the +1 and the recalculation.
            if (handler.Type == DataType.Function)
            {
                core.Call(handler, actor, preview, DynValue.NewString(baseStatKey));
            }
        }
        else if (!readOnlyInspect)
        {
            // Passive preview (no points to spend)
            float currentStat = previewCopy.GetBaseStat(baseStatKey);
            // Without points, the copy still gets the +1, so the derived panel can mark which
            // stats would change, but Lua is not called.
            previewCopy.SetBaseStat(baseStatKey, currentStat + delta);
            previewCopy.RecalculateDerivedStats();
        }

        if (!readOnlyInspect && hasPoints)
        {
            float val = previewCopy.GetBaseStat(baseStatKey);
            // Green shows the raised value, and the derived panel compares the copy against the
            // real member.
            SetPreview(val, Color.green);
            DerivedStatsPanel diffPanel = menu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
            if (diffPanel == null)
                Debug.LogWarning("[CoreStatEntry] DerivedStatsPanel missing in Status state during active preview.");
            diffPanel?.DisplayPreviewStats(previewCopy, target);
        }
        else if (!readOnlyInspect)
        {
            // No point can be spent here, so the current value is tinted yellow and its text is
            // kept.
            valueText.color = Color.yellow;
            DerivedStatsPanel diffPanel = menu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
            if (diffPanel == null)
                Debug.LogWarning("[CoreStatEntry] DerivedStatsPanel missing in Status state during passive preview.");
            diffPanel?.HighlightDifferencesOnly(previewCopy, target, Color.yellow);
        }
        else
        {
            // Read-only inspect only resets the colour.
            valueText.color = Color.white;
        }

        if (!readOnlyInspect && hasPoints)
        {
            FieldMenuPartyEntry entry = menu?.selectedEntry;
            if (entry != null)
            {
                // The HP and MP displays show the copy's maximum with its current values, so a
                // raised maximum shows before anything is committed.
                entry.SetHPDisplay(previewCopy.GetFinalStat("maxhp"), previewCopy.CurrHP);
                entry.SetMPDisplay(previewCopy.GetFinalStat("maxmp"), previewCopy.CurrMP);
            }
        }
        else if (!readOnlyInspect)
        {
            float originalMaxHP = target.GetFinalStat("maxhp");
            float previewMaxHP = previewCopy.GetFinalStat("maxhp");

            FieldMenuPartyEntry entry = menu?.selectedEntry;
            if (entry != null)
            {
                // A passive preview flags HP or MP only when the +1 would change its maximum.
                // Approximately keeps tiny float differences from counting as a change.
                if (!Mathf.Approximately(originalMaxHP, previewMaxHP))
                {
                    entry.SetHPPassivePreview();
                }

                float originalMaxMP = target.GetFinalStat("maxmp");
                float previewMaxMP = previewCopy.GetFinalStat("maxmp");

                if (!Mathf.Approximately(originalMaxMP, previewMaxMP))
                {
                    entry.SetMPPassivePreview();
                }
            }
        }
        
        // This is also set during read-only inspect, so OnUnhovered still restores the label
        // through ClearPreview.
        isPreviewActive = true;
    }

    public void OnUnhovered()
    {
        // Release reports whether this entry still held the guard. If another entry has claimed it
        // since, the pointer, panels and metadata are left to that entry.
        bool owned = DerivedStatsPreviewGuard.Release(this);
        FieldMenu menu = FieldMenu.For(this); RecruitMenu recruit = RecruitMenu.Instance; RecruitSlayMenu slay = GetComponentInParent<RecruitSlayMenu>(true);
        bool readOnlyInspect = (recruit != null && recruit.isActiveAndEnabled && recruit.gameObject.activeInHierarchy)
            || (slay != null && slay.isActiveAndEnabled && slay.gameObject.activeInHierarchy)
            || (menu != null && menu.IsReadOnlyInspect);
        if (owned) FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        NesWindow.Light(statNameText, false);

        if (isPreviewActive)
        {
            // The derived panel and vitals are redrawn from the real member only when this entry
            // owned the preview and the view was not read-only.
            if (!readOnlyInspect && owned)
            {
                DerivedStatsPanel restorePanel = menu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
                restorePanel?.DisplayDerivedStats(target);

                if (menu?.selectedEntry != null)
                {
                    menu.selectedEntry.RefreshVitals();
                }
            }

            // The value label belongs only to this entry, so it is restored whether or not the
            // entry was the owner.
            ClearPreview();
        }

        if (owned)
        {
            if (menu != null) menu.ShowMetaData(); else if (recruit != null) recruit.ShowMetaData(); else slay?.ShowMetaData();
        }
        isPreviewActive = false;
        isPassivePreview = false;
    }

    /// <summary>
    /// Spends a point only when all of these hold: there is a target, the field menu is not in
    /// read-only inspect, points remain and the left button was used. Afterwards the core stats,
    /// derived stats and vitals are redrawn from the updated member.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        // Spend a stat point on left-click
        if (target == null) return;
        if (FieldMenu.For(this) != null && FieldMenu.For(this).IsReadOnlyInspect) return;
        if (target.UnspentStatPoints <= 0) return;
        if (eventData.button != PointerEventData.InputButton.Left) return;

        PartyRules.SpendStatPoint(target, baseStatKey);

        FieldMenu menu = FieldMenu.For(this);
        if (menu != null)
        {
            CoreStatsPanel coreStatsPanel = menu.GetPanel<CoreStatsPanel>(FieldMenu.FieldMenuState.Status);
            DerivedStatsPanel derivedStatsPanel = menu.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);

            coreStatsPanel.DisplayCoreStats(target, baseStatKey);
            derivedStatsPanel.DisplayDerivedStats(target);
            menu.selectedEntry.RefreshVitals();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // Treat Submit (A button) as a left-click for spending stat points
        if (target == null) return;
        // Builds a left-button event so that Submit goes through the same checks as a mouse click.
        PointerEventData fakePointer = new PointerEventData(EventSystem.current)
        {
            button = PointerEventData.InputButton.Left
        };

        OnPointerClick(fakePointer);
    }
}
