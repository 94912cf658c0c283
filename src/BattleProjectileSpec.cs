using UnityEngine;

/// <summary>
/// Behavior for a Battle projectile: how it gets to its target and what it does when it lands.
/// Every field is optional and has a <see cref="For"/> default.
/// </summary>
public sealed class BattleProjectileSpec
{
	public string Id;

	// ----- flight -------------------------------------------------------

	/// <summary>Seconds in flight.</summary>
	public float Duration = 0.5f;
	/// <summary>Absolute height of the apex. Negative makes the arc dip below the straight line.</summary>
	public float Arc = 0f;
	/// <summary>Turns to make over the whole trip.</summary>
	public float Spin = 0f;
	/// <summary>Rotate along the travel path for the whole trip.</summary>
	public bool Rotate = true;
	/// <summary>Degrees to add while travelling.</summary>
	public float Stagger = 0f;

	/// <summary>Scale multiplier for the flying strip.</summary>
	public float Scale = 1f;
	/// <summary>Extra grow/shrink factor for the impact.</summary>
	public float ImpactScale = 1f;

	/// <summary>Colour multiplied over the frames.</summary>
	public Color Tint = Color.white;

	// ----- impact -------------------------------------------------------

	/// <summary>Effect id played on arrival. Empty = quiet impact.</summary>
	public string Impact = null;

	// ----- endpoints ----------------------------------------------------

	/// <summary>Offset added to the source unit's position.</summary>
	public Vector2 StartOffset = Vector2.zero;
	/// <summary>Offset added to the target unit's position.</summary>
	public Vector2 EndOffset = Vector2.zero;

	/// <summary>
	/// Defaults for a registered projectile id: timing, travel style and impact come from the
	/// effect's strip info when it has one.
	/// </summary>
	public static BattleProjectileSpec For(string id)
	{
		var spec = new BattleProjectileSpec { Id = id };

		// Get may return null, so an unregistered id keeps every field default.
		BattleEffectStripInfo info = BattleEffectLibrary.Get(id)?.Info;
		if (info == null) return spec;

		// Unlike Scale, duration, arc, rotate and spin are copied without a range check, so strip
		// info replaces the defaults even when its values are zero.
		spec.Duration = info.duration;
		spec.Arc      = info.arc;
		// A non-positive strip scale falls back to 1 rather than collapsing the strip.
		spec.Scale    = info.scale > 0f ? info.scale : 1f;
		spec.Rotate   = info.rotate;
		spec.Spin     = info.spin;
		// Whitespace-only impact ids become null, so callers test a single value for a quiet
		// impact.
		spec.Impact   = string.IsNullOrWhiteSpace(info.impact) ? null : info.impact;
		return spec;
	}
}

/// <summary>
/// Behavior for an anchored effect: offset, scale, tint, mirroring and loop count.
/// </summary>
public sealed class BattleEffectSpec
{
	public string Id;

	/// <summary>Offset from the anchor.</summary>
	public Vector2 Offset = Vector2.zero;

	/// <summary>Scale multiplier on top of the authored geometry.</summary>
	public float Scale = 1f;

	/// <summary>Colour multiplied over the frames.</summary>
	public Color Tint = Color.white;

	/// <summary>Mirror the frames. Only for art that was authored the wrong way round.</summary>
	public bool FlipX = false;

	/// <summary>Times to play through.</summary>
	public int Loops = 1;

	/// <summary>
	/// Defaults for a registered effect id: the scale from its strip info when it has one.
	/// </summary>
	public static BattleEffectSpec For(string id)
	{
		var spec = new BattleEffectSpec { Id = id };

		BattleEffectStripInfo info = BattleEffectLibrary.Get(id)?.Info;
		// Only scale comes from strip info. A non-positive value keeps the default of 1.
		if (info != null && info.scale > 0f) spec.Scale = info.scale;
		return spec;
	}
}

/// <summary>
/// Speed is 1 when settings or options are missing or the value is at or below 0.01, because a
/// lifted comparison with null is false. This keeps animations from stalling.
/// </summary>
public static class BattleEffectSpecs
{
	/// <summary>Animation speed from the gameplay options; 1 when unset or near zero.</summary>
	public static float Speed =>
		MasterSettings.Instance?.gameplayOptions?.animationSpeed > 0.01f
			? MasterSettings.Instance.gameplayOptions.animationSpeed : 1f;
}
