using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// One battle-list entry linked to a unit. Clicking an entry targets that unit,
// just like clicking the unit in the field. Hovering the entry hovers the unit,
// and a right click toggles the status panel.
public class LowerEntryUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    // The entry normally shows a translucent black background. Hovering lights
    // it white.
    [Header("Styling")]
    [SerializeField]
    private Image background;

[SerializeField]
    private Color normalColor = new Color(0f, 0f, 0f, 0.5f);

[SerializeField]
    private Color highlightColor = new Color(1f, 1f, 1f, 0.2f);
private BattleUnit linkedUnit;
private bool hovered;
private bool flashing;

// Applies the normal colour. Shrinks and lowers the main bar's text, then
// indents the name row.
private void Awake()
{
if (background != null)
background.color = normalColor;
RectTransform hpText = transform.Find("MainBar/Text") as RectTransform;
if (hpText != null)
{
// A negative sizeDelta height makes the text 26 units shorter than its anchors allow.
hpText.sizeDelta = new Vector2(hpText.sizeDelta.x, -26f);
hpText.anchoredPosition = new Vector2(hpText.anchoredPosition.x, -28f);
NesWindow.Indent(transform.Find("Name"), 8f, 8f);
}
// Navigation is switched off on this entry, so it gets its feedback only
// from the pointer handlers below.
Selectable selectable = GetComponent<Selectable>();
if (selectable != null)
{
Navigation navigation = selectable.navigation;
navigation.mode = Navigation.Mode.None;
selectable.navigation = navigation;
}
}

// Links the entry to the unit it stands for.
public void Link(BattleUnit unit)
{
linkedUnit = unit;
}

// Lights the entry while its unit is hovered.
public void SetHighlight(bool on)
{
hovered = on;
ApplyBackground();
}

// The entry pulses while its player unit takes a turn. The pulse stops as soon
// as the turn ends.
private void Update()
{
bool taking = IsTakingTurn();
// Update only writes the background while pulsing, or on the one frame the turn ends. The
// `flashing` term lets that last pass put back the normal or hover colour.
if (taking || flashing)
{
flashing = taking;
ApplyBackground();
}
}
private bool IsTakingTurn()
{
// Enemy units never pulse. An unlinked entry never pulses either.
if (linkedUnit == null || linkedUnit.IsEnemy)
return false;
BattleController active = BattleController.Instance;
return active != null && active.isTakingTurn && active.currentUnit == linkedUnit;
}
private void ApplyBackground()
{
if (background == null)
return;
// Hover wins over the pulse, so a hovered entry shows the plain highlight even during its unit's
// turn.
if (hovered)
{
background.color = highlightColor;
return;
}
if (flashing)
{
// The turn colour's alpha breathes between 0.35 and 1 of its value.
Color pulse = TurnColor;
// The sine runs from -1 to 1, so the factor runs from 0.35 to 1. With the turn alpha of 0.45, the
// alpha swings between about 0.16 and 0.45, at 10 rad/s (about 1.6 Hz). It uses unscaled time, so
// it keeps pulsing while game time is slowed or paused.
pulse.a *= 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f));
background.color = pulse;
return;
}
background.color = normalColor;
}
// Pointer hover is ignored in keyboard mode. Otherwise the shared hover
// service hovers the linked unit.
public void OnPointerEnter(PointerEventData eventData)
{
if (CursorModeService.IsKeyboardModeActive)
return;
if (BattleUnitHover.CanHover(linkedUnit))
BattleUnitHover.Hover(linkedUnit);
}
public void OnPointerExit(PointerEventData eventData)
{
if (CursorModeService.IsKeyboardModeActive)
return;
BattleUnitHover.Unhover(linkedUnit);
}
public void OnHovered()
{
SetHighlight(true);
}

public void OnUnhovered()
{
SetHighlight(false);
}

// A right click toggles the status panel. A left click targets a living,
// selectable unit, just like a click on the unit in the field.
public void OnPointerClick(PointerEventData eventData)
{
if (eventData.button == PointerEventData.InputButton.Right)
{
BattleUnitHover.ToggleStatusDisplay(linkedUnit, false);
return;
}
// A click already used by another handler is skipped, so one click never targets twice. A unit
// below 1 HP cannot be targeted.
if (eventData.button != PointerEventData.InputButton.Left || eventData.used || linkedUnit == null || linkedUnit.CurrHP < 1f || !BattleTargeting.IsSelectable(linkedUnit))
return;

eventData.Use();
BattleUnitHover.ConfirmTarget(linkedUnit);
eventData.Use();
}
public BattleUnit LinkedUnit
{
get { return linkedUnit; }
}

public bool Hovered
{
get { return hovered; }
}

private static readonly Color TurnColor = new Color(1f, 1f, 1f, 0.45f);
}
