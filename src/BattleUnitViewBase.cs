using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public abstract class BattleUnitViewBase : MonoBehaviour, IBattleUnitView, IHoverTarget,
	UnityEngine.EventSystems.IPointerClickHandler,
	UnityEngine.EventSystems.IPointerEnterHandler,
	UnityEngine.EventSystems.IPointerExitHandler,
	UnityEngine.EventSystems.IPointerMoveHandler
{
	/// <summary>
	/// Kept out of serialization, so the binding lives only at runtime through Bind.
	/// </summary>
	[System.NonSerialized]
	public BattleUnit unit;

	/// <summary>The transform for the given anchor point.</summary>
	public abstract Transform GetAnchor(BattleAnchor anchor);

	/// <summary>Play an animation clip.</summary>
	public abstract void PlayAnimation(string clip, float speed = 1);

	/// <summary>
	/// Plays animation set and falls back to rest animation upon time set or animation completion
	/// </summary>
	public abstract IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1);

	/// <summary>
	/// Plays animation set, falls back to rest animation upon time set or animation completion.
	/// </summary>
	public abstract void PlayAnimationWithDuration(string clip, float duration, float speed = 1, string revertTo = "");

	public abstract IEnumerator WaitForAnimationEnd(string clip);

	public abstract string CurrentAnimation { get; }

	/// <summary>Play the idle pose.</summary>
	public abstract void PlayIdlePose();

	public BattleUnit Unit { get { return unit; } }

	public virtual Transform Root { get { return transform; } }

	/// <summary>Brief color flash.</summary>
	public abstract IEnumerator FlashColor(Color color, float duration, float strength);

	public abstract void SetTint(Color tint);

	public abstract void ClearTint();

	public abstract void PushTint(Color tint);

	public abstract void PopTint();

	public abstract void SetHoverTint(bool on);

	public virtual void Bind(BattleUnit battleUnit)
	{
		unit = battleUnit;
	}

	public virtual void OnHovered()
	{
		BattleUnitHover.Hover(unit);
	}

	public virtual void OnUnhovered()
	{
		BattleUnitHover.Unhover(unit);
	}

	public virtual void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
	{
		// Ignored in keyboard mode so the pointer doesn't take hover from the keyboard selection.
		if (CursorModeService.IsKeyboardModeActive) return;
		OnHovered();
	}

	public virtual void OnPointerMove(UnityEngine.EventSystems.PointerEventData eventData)
	{
		if (FieldCursorNavigator.UsingKeyboard || BattleCursorNavigator.UsingKeyboard) return;
		// Re-hovers only when another unit holds hover, which reclaims it after keyboard or other
		// views moved it.
		if (BattleUnitHover.Current != unit) OnHovered();
	}

	public virtual void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
	{
		// Exit unhovers only when cursor mode says pointer exits count.
		if (!CursorModeService.PointerExitCounts) return;
		OnUnhovered();
	}

	public virtual void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
	{
		// Right click toggles the status display regardless of used state, lock or HP.
		if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
		{
			BattleUnitHover.ToggleStatusDisplay(unit, true);
			return;
		}
		if (eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) return;

		UnitStatusDisplay win = UnitStatusDisplay.GetOrFindInstance();
		// A left click while the status window is locked only unlocks it.
		if (win != null && win.IsLocked) { win.Unlock(); return; }
		if (eventData.used) return;
		// Units below 1 HP are clickable only when corpse selection is allowed.
		if ((unit.CurrHP < 1f) && !BattleUnitHover.IsCorpseSelectable()) return;

		// Marked used before acting, so later handlers see the click as taken.
		eventData.Use();

		// An attack is tried first. Confirming the target is the fallback.
		if (eventData.clickCount > 0 && CommandMenu.TryAttackUnit(unit)) return;

		BattleUnitHover.ConfirmTarget(unit);
	}

	/// <summary>
	/// Re-apply the unit's current art and color state. Base battle views have nothing to refresh.
	/// </summary>
	public virtual void RefreshAppearance()
	{
	}

	/// <summary>
	/// Portrait sprite for HUD panels. idlePose selects the at-rest frame instead of the one
	/// under the current animation. Null means no portrait art.
	/// </summary>
	public virtual Sprite GetPortrait(bool idlePose)
	{
		return null;
	}

	public abstract IEnumerator MoveByOffset(Vector2 offset, float duration);

	public abstract IEnumerator MoveToPosition(Vector3 position, float duration);

	public abstract IEnumerator MoveArcToPosition(Vector3 position, float height, float duration);

	public abstract IEnumerator MoveHome(float duration);

	/// <summary>Add a named outline pulse in the given color. No-op by default.</summary>
	public virtual void AddOutlinePulse(string id, Color color)
	{
	}

	public virtual void RemoveOutlinePulse(string id)
	{
	}

	/// <summary>Show or clear the keyboard-selected target highlight. No-op by default.</summary>
	public virtual void SetTargetHighlight(bool on)
	{
	}

	/// <summary>Show or clear the turn marker. No-op by default.</summary>
	public virtual void SetTurnMarker(bool on)
	{
	}

	/// <summary>Raise the view while hovered so it reads as "in front". No-op by default.</summary>
	public virtual void SetHoverRaise(bool on)
	{
	}

	/// <summary>Brief wobble after hover enters. No-op by default.</summary>
	public virtual void PlayHoverWobble()
	{
	}

	/// <summary>
	/// Derived from Root, so overriding Root also moves Position and GetOffsetPosition.
	/// </summary>
	public virtual Vector3 Position { get { return Root.position; } }

	/// <summary>Position where Root would be after adding an offset.</summary>
	public virtual Vector3 GetOffsetPosition(Vector2 offset)
	{
		// Only x and y move. Example: Position (1, 2, 5) with offset (3, -1) gives (4, 1, 5).
		return Position + new Vector3(offset.x, offset.y, 0);
	}

	public virtual void SetBodyOffset(Vector2 offset)
	{
	}

	public virtual void ResetBodyOffset()
	{
	}

	public virtual void EnableFlightHover(float speed, float amplitude, float baseOffset)
	{
	}

	public virtual void DisableFlightHover()
	{
	}

	/// <summary>Hover targets for the stat effect icons currently shown on this target.</summary>
	public virtual List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets()
	{
		// Returns a fresh list on every call, so callers may modify it.
		return new List<BattleEffectIconHoverTarget>();
	}

	/// <summary>
	/// The view's own world-space bar widget, when it has one. Null means this view has no
	/// bars of its own.
	/// </summary>
	public virtual BattleBarWidget WorldBars { get { return null; } }

	/// <summary>
	/// World-space bounds of this battler's drawn body. False when this view has no drawn body.
	/// </summary>
	public virtual bool TryGetDrawnBounds(out Bounds bounds)
	{
		bounds = default(Bounds);
		return false;
	}

	/// <summary>Shared extraction for TryGetDrawnBounds overrides. False when the renderer is absent,
	/// disabled, inactive, or a SpriteRenderer with no sprite; renderer.bounds is already world-space.</summary>
	protected static bool DrawnBoundsOf(Renderer renderer, out Bounds bounds)
	{
		bool ok = renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy
			&& (!(renderer is SpriteRenderer) || ((SpriteRenderer)renderer).sprite != null);
		bounds = ok ? renderer.bounds : default(Bounds);
		return ok;
	}

	/// <summary>
	/// Routes interface callers to MonoBehaviour.StartCoroutine, so the coroutine runs on this view
	/// and stops when its GameObject is deactivated or destroyed.
	/// </summary>
	Coroutine IBattleUnitView.StartCoroutine(IEnumerator routine)
	{
		return base.StartCoroutine(routine);
	}
}
