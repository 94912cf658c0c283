using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Shared presentation vocabulary for Battle actors. Strategy owns outcomes and script flow;
/// the current stage owns the actual views.
/// </summary>
public static class BattleStage
{
	public static event System.Action<BattleUnit> TurnBegan;
	public static event System.Action<BattleUnit> TurnEnded;
	public static event System.Action<BattleUnit> ActionBegan;
	public static event System.Action<BattleUnit, int, BattleController.HitType, bool> UnitHit;
	public static event System.Action<BattleUnit, int, bool> UnitHealed;

	internal static void RaiseTurnBegan(BattleUnit unit) => TurnBegan?.Invoke(unit);
	internal static void RaiseTurnEnded(BattleUnit unit) => TurnEnded?.Invoke(unit);
	internal static void RaiseActionBegan(BattleUnit unit) => ActionBegan?.Invoke(unit);
	internal static void RaiseUnitHit(BattleUnit unit, int amount, BattleController.HitType type, bool crit) => UnitHit?.Invoke(unit, amount, type, crit);
	internal static void RaiseUnitHealed(BattleUnit unit, int amount, bool crit) => UnitHealed?.Invoke(unit, amount, crit);
	/// <summary>
	/// Used as a stack: the last entry is Current. Register removes before adding, so a stage
	/// appears at most once.
	/// </summary>
	static readonly List<IBattleStage> stages = new List<IBattleStage>();
	static bool? sessionScreenShake;
	static Camera hudCamera;

	public static IBattleStage Current => stages.Count > 0 ? stages[stages.Count - 1] : null;

	/// <summary>
	/// Player toggle for camera shake: the session value wins, then the profile value, then the
	/// saved Options value, then the built-in default of on.
	/// </summary>
	public static bool ScreenShakeEnabled =>
		sessionScreenShake ?? ProfileService.ScreenShakeEnabled
		                   ?? MasterSettings.Instance?.gameplayOptions?.screenShake
		                   ?? true;

	/// <summary>Sets the session value and stores it on the profile.</summary>
	public static void SetScreenShakeEnabled(bool enabled)
	{
		sessionScreenShake = enabled;
		ProfileService.SetScreenShakeEnabled(enabled);
	}

	/// <summary>
	/// Camera the HUD layer projects through; falls back to <c>Camera.main</c> while none is set.
	/// </summary>
	public static Camera HudCamera
	{
		// Unity's null check also treats a destroyed HUD camera as unset, so it falls back to
		// Camera.main.
		get { return hudCamera != null ? hudCamera : Camera.main; }
		set { hudCamera = value; }
	}

	public static void Register(IBattleStage stage)
	{
		if (stage == null) return;

		var oldCurrent = Current;
		// Re-registering an existing stage moves it to the top instead of adding a duplicate.
		stages.Remove(stage);
		stages.Add(stage);

		// A newly registered stage supersedes the previous current one.
		if (oldCurrent != null && !ReferenceEquals(oldCurrent, stage))
		{
			oldCurrent.SetSuperseded(true);
		}
		// The incoming stage is always cleared, including when it was already current.
		stage.SetSuperseded(false);
	}

	public static void Unregister(IBattleStage stage)
	{
		bool wasCurrent = ReferenceEquals(Current, stage);
		stages.Remove(stage);
		// Also drops stages whose Unity object was destroyed. Unity's overloaded == is true for
		// those even though the reference is non-null.
		stages.RemoveAll(s => s == null || (s is Object o && o == null));
		if (wasCurrent)
		{
			// Only removing the current stage un-supersedes the new top. Removing a lower stage
			// leaves the flags as they are.
			Current?.SetSuperseded(false);
		}
	}

	public static IBattleUnitView ViewFor(BattleUnit unit)
	{
		if (unit == null) return null;
		// Preview copies resolve to the unit they were previewed from, and lookups use that unit.
		if (unit.UnpreviewedUnit != null)
		{
			unit = unit.UnpreviewedUnit;
		}
		var view = Current?.GetView(unit);
		// A destroyed view is returned as plain null, so the ?? in ViewOrRemainsFor falls through
		// to remains.
		return view is Object o && o == null ? null : view;
	}

	public static IBattleUnitView RemainsFor(BattleUnit unit)
	{
		if (unit == null) return null;
		if (unit.UnpreviewedUnit != null)
		{
			unit = unit.UnpreviewedUnit;
		}
		var view = Current?.GetRemains(unit);
		return view is Object o && o == null ? null : view;
	}

	/// <summary>
	/// A living view takes precedence over remains.
	/// </summary>
	public static IBattleUnitView ViewOrRemainsFor(BattleUnit unit) => ViewFor(unit) ?? RemainsFor(unit);

	/// <summary>True when an active status sets <c>ignore_snap</c>.</summary>
	public static bool ShouldIgnoreSnap(BattleUnit unit)
	{
		// Precondition: unit and its member must be non-null. The first status with a truthy flag
		// wins.
		foreach (var status in unit.member.GetAllActiveStatuses())
		{
			MoonSharp.Interpreter.DynValue v;
			if (status.battleVariables.TryGetValue("ignore_snap", out v) && v.CastToBool()) return true;
		}
		return false;
	}

	/// <summary>
	/// Views that currently have a battle unit bound for the supplied units.
	/// </summary>
	public static IEnumerable<MonoBehaviour> HoverTargetsFor(IEnumerable<BattleUnit> units)
	{
		// Lazy: each unit is resolved against whichever stage is current when the caller
		// enumerates.
		foreach (var unit in units)
		{
			if (ViewOrRemainsFor(unit) is MonoBehaviour view)
			{
				yield return view;
			}
		}
	}

	/// <summary>
	/// Every bound view in the current stage.
	/// </summary>
	public static IEnumerable<MonoBehaviour> AllHoverTargets()
	{
		var stage = Current;
		if (stage == null) return System.Linq.Enumerable.Empty<MonoBehaviour>();
		// ToList snapshots the views, so later stage changes don't alter what the caller iterates.
		return System.Linq.Enumerable.OfType<MonoBehaviour>(stage.Views)
			.Where(mb => mb != null)
			.ToList();
	}

	/// <summary>
	/// Transform HUD elements follow for a unit's anchor. When the stage draws through a camera
	/// other than the HUD camera, this is a proxy kept at the same screen position in HUD space.
	/// </summary>
	public static Transform HudAnchor(BattleUnit unit, BattleAnchor anchor = BattleAnchor.Root)
	{
		var view = ViewOrRemainsFor(unit);
		if (view == null) return null;
		Transform target = view.GetAnchor(anchor);
		if (target == null) target = view.Root;
		if (target == null) return null;

		Camera stageCam = Current?.StageCamera;
		Camera hudCam = HudCamera;
		// A proxy is only needed when both cameras exist and differ. Otherwise the anchor itself
		// is followed.
		if (stageCam == null || hudCam == null || stageCam == hudCam) return target;
		return BattleHudAnchorProjector.ProxyFor(target, stageCam, hudCam);
	}

	/// <summary>Screen position of a unit's anchor; null when the unit has no view.</summary>
	public static Vector2? ScreenPoint(BattleUnit unit, BattleAnchor anchor)
	{
		var view = ViewOrRemainsFor(unit);
		if (view == null) return null;
		Transform target = view.GetAnchor(anchor);
		if (target == null) target = view.Root;
		return ScreenPointOf(target);
	}

	/// <summary>Screen position of a stage transform, through the stage camera or else the HUD camera.</summary>
	public static Vector2 ScreenPointOf(Transform stageTransform)
	{
		Camera cam = Current?.StageCamera;
		if (cam == null) cam = HudCamera;
		// Returns Vector2.zero when there is no camera or target, which matches a real bottom-left
		// screen point.
		if (cam == null || stageTransform == null) return Vector2.zero;
		// The implicit conversion to Vector2 drops the depth.
		return cam.WorldToScreenPoint(stageTransform.position);
	}
}
