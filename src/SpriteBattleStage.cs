using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// <see cref="IBattleStage"/> implementation that runs battle actors
/// as standard Unity SpriteRenderers (no UGUI canvas required).
///
/// Each actor is spawned as a child of <see cref="playerContainer"/> or
/// <see cref="enemyContainer"/>, depending on <see cref="BattleUnit.IsEnemy"/>,
/// and placed at its grid slot.
/// </summary>
public class SpriteBattleStage : MonoBehaviour, IBattleStage
{
	public Camera StageCamera => stageCamera != null ? stageCamera : BattleStage.HudCamera;
	public Hd2dBattleLook Hd2d => hd2d;
	public SpriteRenderer Backdrop => battleBackgroundRenderer;
	public SpriteRenderer PartyGround => partyGround;
	public Transform PartyContainer => playerContainer;
	public Transform EnemyContainer => enemyContainer;

	[Header("Scene References")]
	[SerializeField] private SpriteRenderer battleBackgroundRenderer;
	[SerializeField] private Transform playerContainer;
	[SerializeField] private Transform enemyContainer;
	[Tooltip("Defaults to the HUD's camera, which the sprite stage shares.")]
	[SerializeField] private Camera stageCamera;

	[Header("Party Ground")]
	[Tooltip("The ground band under the party's diagonal, drawn for four columns. Its renderer is off (the dark parallelogram was cut); it stays as the row-warning tiles' parent and column count.")]
	[SerializeField] private SpriteRenderer partyGround;
	[Tooltip("The same ground one column longer, for a fifth fighter (Round Table). Its pivot keeps the first four columns where they were.")]
	[SerializeField] private Sprite partyGroundFiveColumns;
	private Sprite partyGroundFourColumns;

	// Sorting order of a remains pile.
	private const int RemainsSortingOrder = 10;

	private Hd2dBattleLook hd2d;
	private Vector3? backgroundBaseScale;
	
	[Header("Prefabs")]
	[SerializeField] private GameObject playerActorPrefab;
	[SerializeField] private GameObject enemyActorPrefab;

	private readonly Dictionary<BattleUnit, BattleActor> unitToActorMap = new Dictionary<BattleUnit, BattleActor>();
	private readonly Dictionary<BattleUnit, BattleRemainsView> remainsMap = new Dictionary<BattleUnit, BattleRemainsView>();
	
	[Header("Intro Settings")]
	[SerializeField] private float introOffset = 1.0f;
	[SerializeField] private float introDuration = 0.5f;
	private readonly Dictionary<BattleUnit, float> fallenHalfHeight = new Dictionary<BattleUnit, float>();

	// One slide per remains view; a new one stops the old.
	private readonly Dictionary<BattleRemainsView, Coroutine> remainsSlides = new Dictionary<BattleRemainsView, Coroutine>();

	private void OnEnable()
	{
		// A Hd2dBattleLook is always there after this, added if the object had none.
		if (hd2d == null)
		{
			hd2d = GetComponent<Hd2dBattleLook>();
			if (hd2d == null) hd2d = gameObject.AddComponent<Hd2dBattleLook>();
		}
		hd2d.Attach(this, battleBackgroundRenderer);
		BattleStage.Register(this);
		BattleStage.UnitHit += OnUnitHit;
	}

	private void OnDisable()
	{
		// Unhooked before anything else, so a late hit cannot start a shake after it was ended.
		BattleStage.UnitHit -= OnUnitHit;
		BattleStage.Unregister(this);
		// The root is put back before the stage goes dark, so it is not left offset.
		EndShake();
		ClearEffects();
	}

	/// <summary>
	/// Hides or shows the stage's containers and backdrop while another view
	/// stands in for it; effects in flight are cleared when hidden.
	/// </summary>
	public void SetSuperseded(bool superseded)
	{
		if (playerContainer != null) playerContainer.gameObject.SetActive(!superseded);
		if (enemyContainer != null) enemyContainer.gameObject.SetActive(!superseded);
		if (battleBackgroundRenderer != null) battleBackgroundRenderer.gameObject.SetActive(!superseded);
		if (hd2d != null) hd2d.SetSuperseded(superseded);
		if (superseded) ClearEffects();
	}
	
	// ---------------------------------------------------------------------
	// Row warning
	//
	// Rows 0 and 1 draw red, pulsing. It is one mesh laid over the party
	// ground: one tile per column (four, or five with the longer ground) for
	// each warned row, every seam a fixed small gap. The tiles sit one
	// sorting order above the ground.
	// ---------------------------------------------------------------------
	private static readonly Color RowWarningColor = new Color(1f, 0.12f, 0.08f);

	private const float PartyFeetY = -0.125f;
	private const float TileGap = 0.005f;

	// The pulse, with a 0.15s fade-in when the rows first light.
	private const float RowWarningAlphaLow = 0.38f;
	private const float RowWarningAlphaHigh = 0.62f;
	private const float RowWarningPulseSeconds = 1.1f;
	private const float RowWarningFadeInSeconds = 0.15f;

	private readonly List<int> warnedRows = new List<int>();
	private MeshRenderer rowWarningRenderer;
	private Mesh rowWarningMesh;
	private Material rowWarningMaterial;
	private float rowWarningShownAt;
	/// <summary>
	/// The rows lit on the party's side. Empty when none are lit.
	/// </summary>
	public IReadOnlyList<int> WarnedRows => warnedRows;

	/// <summary>
	/// Lights the given party rows (only rows 0 and 1, each once), or clears them
	/// when none are passed.
	/// </summary>
	public void ShowRowWarnings(IReadOnlyList<int> partyRows)
	{
		bool wasLit = warnedRows.Count > 0;
		warnedRows.Clear();
		if (partyRows != null)
			foreach (int row in partyRows)
				if ((row == 0 || row == 1) && !warnedRows.Contains(row)) warnedRows.Add(row);
		// Only a fresh lighting restarts the fade; rows already lit keep pulsing.
		if (!wasLit && warnedRows.Count > 0) rowWarningShownAt = Time.unscaledTime;
		RebuildRowWarnings();
	}

	private void RebuildRowWarnings()
	{
		// With no ground sprite or container there is nothing to lay tiles on; any tiles already
		// showing are left as they are.
		if (partyGround == null || partyGround.sprite == null || playerContainer == null) return;
		if (warnedRows.Count == 0)
		{
			if (rowWarningRenderer != null) rowWarningRenderer.enabled = false;
			return;
		}
		EnsureRowWarningRenderer();

		// The column count comes from which ground sprite is showing, so FitPartyGround must swap
		// the sprite before this runs.
		int columns = partyGround.sprite == partyGroundFiveColumns ? 5 : 4;
		// Cell corners from the party slot grid: feet at the baseline,
		// rows stepping one way, columns the other.
		Vector2 feet = BattleLayout.GetPartySlotPosition(0, 0)
			+ new Vector2(0f, PartyFeetY);
		Vector2 across = BattleLayout.GetPartySlotPosition(1, 0) - BattleLayout.GetPartySlotPosition(0, 0);
		Vector2 along = BattleLayout.GetPartySlotPosition(0, 1) - BattleLayout.GetPartySlotPosition(0, 0);
		// Every seam is TileGap, expressed as a share of a cell.
		float gap = TileGap / Mathf.Abs(across.x);
		float depth = TileGap / Mathf.Abs(along.y);

		Transform tiles = rowWarningRenderer.transform;
		Vector3 Corner(int row, int column, float a, float b)
		{
			// Cells are centred on whole row and column numbers, so offsets of plus or minus half
			// reach a cell's edges.
			Vector2 z = feet + across * (row + a) + along * (column + b);
			// Slot positions are in the player container's space; the mesh lives under the ground,
			// so each corner goes to world space and then into the tiles' own space.
			Vector3 q = tiles.InverseTransformPoint(playerContainer.TransformPoint(z));
			// The z is flattened so every tile sits in the mesh's own plane.
			return new Vector3(q.x, q.y, 0f);
		}

		float half = 0.5f - gap, halfD = 0.5f - depth;
		List<Vector3> vertices = new List<Vector3>();
		List<int> triangles = new List<int>();
		foreach (int row in warnedRows)
			for (int column = 0; column < columns; column++)
			{
				int i = vertices.Count;
				vertices.Add(Corner(row, column, -half, -halfD));
				vertices.Add(Corner(row, column, half, -halfD));
				vertices.Add(Corner(row, column, half, halfD));
				vertices.Add(Corner(row, column, -half, halfD));
				// Two triangles per quad, both with the same winding as the four corners above.
				triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
			}

		rowWarningMesh.Clear();
		rowWarningMesh.SetVertices(vertices);
		rowWarningMesh.SetTriangles(triangles, 0);
		rowWarningMesh.RecalculateBounds();
		// On the ground's sorting layer, one order above it.
		rowWarningRenderer.sortingLayerID = partyGround.sortingLayerID;
		rowWarningRenderer.sortingOrder = partyGround.sortingOrder + 1;
		rowWarningRenderer.enabled = true;
		// Sets the colour right away so a freshly enabled mesh never draws with last frame's tint.
		PulseRowWarnings();
	}

	private void EnsureRowWarningRenderer()
	{
		if (rowWarningRenderer != null) return;
		var host = new GameObject("RowWarningTiles");
		host.transform.SetParent(partyGround.transform, false);
		rowWarningMesh = new Mesh { name = "RowWarningTiles" };
		host.AddComponent<MeshFilter>().sharedMesh = rowWarningMesh;
		rowWarningRenderer = host.AddComponent<MeshRenderer>();
		// A copy of the ground's material on a white texture, tinted each frame.
		rowWarningMaterial = new Material(partyGround.sharedMaterial) { mainTexture = Texture2D.whiteTexture };
		rowWarningRenderer.sharedMaterial = rowWarningMaterial;
	}

	private void Update()
	{
		PulseRowWarnings();
	}

	private void PulseRowWarnings()
	{
		if (rowWarningRenderer == null || !rowWarningRenderer.enabled) return;
		// Unscaled time keeps the pulse running at the same pace when the game's time scale
		// changes.
		float elapsed = Time.unscaledTime - rowWarningShownAt;
		// The wave starts at 0 and peaks at half the period, so alpha begins at the low value and
		// reaches the high one after 0.55s.
		float wave = 0.5f - 0.5f * Mathf.Cos(elapsed * 2f * Mathf.PI / RowWarningPulseSeconds);
		float fade = Mathf.Clamp01(elapsed / RowWarningFadeInSeconds);
		Color color = RowWarningColor;
		// The fade multiplies the whole pulse. At 0.075s, alpha is about 0.38 * 0.5 = 0.19; from
		// 0.15s on the pulse shows at full strength.
		color.a = Mathf.Lerp(RowWarningAlphaLow, RowWarningAlphaHigh, wave) * fade;
		rowWarningMaterial.color = color;
	}

	private void OnDestroy()
	{
		if (rowWarningMesh != null) Destroy(rowWarningMesh);
		if (rowWarningMaterial != null) Destroy(rowWarningMaterial);
	}

	// ---------------------------------------------------------------------
	//  Effects
	//
	// Strips come from BattleEffectLibrary. Projectiles fly from the caster's
	// body to each target's, arcing, and detonate on arrival; opening effects
	// sit on a unit's body. The battle waits for them via Wait, scaled by
	// the effect speed.
	// ---------------------------------------------------------------------
	private const int EffectSortingOrder = 5000;
	private const float LaunchReach = 0.5f;

	/// <summary>
	/// Optional override for an enemy cell's position (row, column); a null
	/// result falls back to the layout's slot.
	/// </summary>
	public System.Func<int, int, System.Nullable<UnityEngine.Vector2>> EnemyCellOverride { get; set; }

	public static UnityEngine.Vector2 SlotOf(BattleUnit unit)
	{
		// The override is asked only when both custom world coordinates still hold float.MinValue,
		// only for enemies, and only while this stage is the current one; any other case uses the
		// layout's slot.
		if (unit != null && unit.IsEnemy && unit.Position != null && unit.Position.customWorldX == float.MinValue && unit.Position.customWorldY == float.MinValue
			&& BattleStage.Current is SpriteBattleStage sprite && sprite.EnemyCellOverride != null)
		{
			var cell = sprite.EnemyCellOverride(unit.Position.Row, unit.Position.Column);
			if (cell != null) return cell.Value;
		}
		return BattleLayout.GetSlotPosition(unit);
	}

public static UnityEngine.Vector2 CellOf(int row, int column)
	{
		// Unlike SlotOf, this asks the override for any cell, with no check on the unit's custom
		// coordinates, and only while this stage is current.
		if (BattleStage.Current is SpriteBattleStage sprite && sprite.EnemyCellOverride?.Invoke(row, column) is {} cell) return cell;
		return BattleLayout.GetEnemySlotPosition(row, column);
	}

	public void Build(IReadOnlyList<BattleUnit> roster)
	{
		foreach (var unit in roster) CreateActor(unit);
		FitPartyGround(roster);
		OffsetActorsForIntro();
	}

	/// <summary>
	/// The ground band under the party's diagonal, sized to the party: four columns
	/// up to four fighters, five for a fifth (Round Table).
	/// </summary>
	private void FitPartyGround(IReadOnlyList<BattleUnit> roster)
	{
		if (partyGround == null) return;
		// The first sprite seen on the ground is taken as the four-column art and is kept from
		// then on.
		if (partyGroundFourColumns == null) partyGroundFourColumns = partyGround.sprite;
		// Column indices start at 0, so a party member in column 4 gives 5 columns. With no party
		// member, 0 keeps the four-column ground.
		int columns = roster
			.Where(u => !u.IsEnemy && u.Position != null)
			.Select(u => u.Position.Column + 1)
			.DefaultIfEmpty(0).Max();
		// Without a five-column sprite, a fifth fighter still gets the four-column ground.
		partyGround.sprite = columns > 4 && partyGroundFiveColumns != null
			? partyGroundFiveColumns
			: partyGroundFourColumns;
		// The tiles follow the ground's column count.
		RebuildRowWarnings();
	}

	/// <summary>
	/// Adds a unit whose actor didn't exist when the stage was built.
	/// </summary>
	public void AddUnit(BattleUnit unit) => CreateActor(unit);

	/// <summary>
	/// Hides the unit's actor.
	/// </summary>
	public void RemoveUnit(BattleUnit unit)
	{
		if (unitToActorMap.TryGetValue(unit, out BattleActor actor) && actor != null)
			actor.gameObject.SetActive(false);
	}

	/// <summary>
	/// Drops the unit from the stage entirely: its actor, its remains and any
	/// slide those remains had running.
	/// </summary>
	public void ForgetUnit(BattleUnit unit)
	{
		if (unit == null) return;
		if (unitToActorMap.TryGetValue(unit, out BattleActor actor))
		{
			// Taken out of the maps before the objects are destroyed, so nothing reached through
			// them afterwards is half-torn-down.
			unitToActorMap.Remove(unit);
			if (actor != null)
			{
				actor.gameObject.SetActive(false);
				Destroy(actor.gameObject);
			}
		}
		fallenHalfHeight.Remove(unit);
		if (remainsMap.TryGetValue(unit, out BattleRemainsView remains))
		{
			remainsMap.Remove(unit);
			if (remains != null)
			{
				// A slide still running would go on moving a transform that is about to be
				// destroyed.
				if (remainsSlides.TryGetValue(remains, out Coroutine slide) && slide != null) StopCoroutine(slide);
				remainsSlides.Remove(remains);
				Destroy(remains.gameObject);
			}
		}
	}

	/// <summary>
	/// Spawns the prefab as a child of the side container, initializes it, and
	/// places it at its grid slot.
	///
	/// Root scale and the anchors under the actor are set by
	/// <see cref="BattleActor.SetUnderAnchorStuff"/>.
	/// </summary>
	private void CreateActor(BattleUnit unit)
	{
		GameObject prefab = unit.IsEnemy ? enemyActorPrefab : playerActorPrefab;
		Transform parent = unit.IsEnemy ? enemyContainer : playerContainer;

		GameObject instantiated = Object.Instantiate(prefab, parent);
		BattleActor actor = instantiated.GetComponent<BattleActor>();

		if (actor == null)
		{
			UnityEngine.Debug.LogError("Actor prefab missing BattleActor component.");
			return;
		}

		// Force init position immediately to avoid drawing mid-screen
		if (unit.IsEnemy)
			actor.transform.localPosition = SlotOf(unit);

		actor.Initialize(unit);
		unitToActorMap[unit] = actor;

		// Player actors start on the animation their state calls for.
		if (actor is BattlePlayerActor player) player.PlayAnimationIShouldBe();

		// Sets the actual root scale and dependencies now that everything is loaded
		actor.transform.localPosition = SlotOf(unit);
		actor.SetUnderAnchorStuff();
		actor.RefreshSortingOrder();
	}

	public IBattleUnitView GetView(BattleUnit unit)
	{
		if (unit == null) return null;
		return unitToActorMap.TryGetValue(unit, out BattleActor actor) && actor != null ? actor : null;
	}

	/// <summary>
	/// Every actor on the stage that still exists.
	/// </summary>
	public IEnumerable<IBattleUnitView> Views => unitToActorMap.Values.Where(actor => actor != null);

	/// <summary>
	/// Swaps the backdrop's sprite and rescales it so its art covers a view
	/// taller than the design.
	/// </summary>
	public void SetBackground(string backgroundId)
	{
		
		if (battleBackgroundRenderer == null)
			return;

		Sprite sprite = BattleBackgroundLibrary.GetBackground(backgroundId, false);
		if (sprite != null)
			battleBackgroundRenderer.sprite = sprite;

		CoverViewHeight();
	}

	/// <summary>
	/// Restores the backdrop's base scale, then, only when the view is taller than
	/// the design size, scales it up so its art reaches the view's top and bottom
	/// edges, at most by 1.25.
	/// </summary>
	private void CoverViewHeight()
	{
		Transform spriteTransform = battleBackgroundRenderer.transform;
		Sprite sprite = battleBackgroundRenderer.sprite;
		// The scale seen on the first call is cached and restored on every later call, so rescales
		// never stack from one backdrop to the next.
		Vector3 baseScale = (Vector3)(backgroundBaseScale ?? (backgroundBaseScale = spriteTransform.localScale));
		spriteTransform.localScale = baseScale;

		Camera stageCamera = StageCamera;
		var expand = stageCamera != null ? stageCamera.GetComponent<ExpandOrthoCamera>() : null;
		if (expand == null || sprite == null) return;
		float view = stageCamera.orthographicSize;
		float viewCenter = stageCamera.transform.position.y;
		// HD-2D keeps the same camera and crops it vertically; its frame before that is
		// the one that knows how tall the canvas really was.
		if (hd2d != null && hd2d.TryGetRestCamera(out float restSize, out Vector3 restPosition))
		{
			view = restSize;
			viewCenter = restPosition.y;
		}
		// Views no taller than the design keep the base scale.
		if (view <= expand.DesignSize + 0.001f) return;

		if (!BattleBackgroundLibrary.TryGetArtExtent(sprite, out float bottom, out float top))
		{
			bottom = sprite.bounds.min.y;
			top = sprite.bounds.max.y;
		}
		float lossy = spriteTransform.lossyScale.y;
		// Distances from the backdrop's pivot to the view's top and bottom edges, in world units.
		float aboveView = viewCenter + view - spriteTransform.position.y;
		float belowView = viewCenter - view - spriteTransform.position.y;
		float scale = 1f;
		// Only art on the same side of the pivot as the uncovered edge is scaled toward it.
		if (top > 0f && aboveView > 0f) scale = Mathf.Max(scale, aboveView / (top * lossy));
		// Both terms are negative here, so the ratio is positive; the larger of the two needs
		// wins.
		if (bottom < 0f && belowView < 0f) scale = Mathf.Max(scale, belowView / (bottom * lossy));
		// Backdrops are never grown past 1.25, even when the view needs more.
		scale = Mathf.Min(scale, 1.25f);
		spriteTransform.localScale = new Vector3(baseScale.x * scale, baseScale.y * scale, baseScale.z);
	}

	/// <summary>
	/// World position of a unit's grid slot on whichever side it's in.
	/// </summary>
	public Vector3 GetHomePosition(BattleUnit unit)
	{
		Transform container = unit.IsEnemy ? enemyContainer : playerContainer;
		var localPos = (Vector3)SlotOf(unit);

		return container != null
			? container.TransformPoint(localPos)
			: localPos;
	}

	/// <summary>
	/// Shifts each actor away from its grid slot horizontally, so PlayIntro has
	/// somewhere to slide them in from. Call once after Build.
	///
	/// Party units move toward +x, enemy units toward -x, in their containers' space.
	/// </summary>
	public void OffsetActorsForIntro()
	{
		foreach (var pair in unitToActorMap)
		{
			BattleActor actor = pair.Value;
			if (actor == null || actor.gameObject == null) continue;

			Vector2 slot = SlotOf(actor.unit);
			float direction = actor.unit.IsEnemy ? -1f : 1f;

			actor.transform.localPosition = slot + new Vector2(direction * introOffset, 0f);
			actor.RefreshSortingOrder();
		}
	}

	/// <summary>
	/// Slides every actor from its offset position back to its grid slot, waits the
	/// intro duration, then snaps everyone home.
	/// </summary>
	public IEnumerator PlayIntro()
	{
		foreach (var pair in unitToActorMap)
		{
			BattleActor actor = pair.Value;
			if (actor == null || actor.gameObject == null) continue;

			Vector2 targetPos = SlotOf(actor.unit);
			StartCoroutine(actor.MoveToLocalPositionBlocking(targetPos, introDuration));
		}

		yield return new WaitForSeconds(Wait.Duration(introDuration));

		SnapAllHome();
	}

	public void SnapAllHome()
	{
		foreach (var pair in unitToActorMap)
		{
			BattleActor actor = pair.Value;
			if (actor == null || actor.gameObject == null) continue;
			if (!BattleStage.ShouldIgnoreSnap(actor.unit)) SnapActor(actor);
			if (actor is BattlePlayerActor player && player.isActiveAndEnabled && player.gameObject.activeInHierarchy)
				player.PlayAnimationIShouldBe();
		}
	}

	/// <summary>
	/// Puts one unit's actor onto its slot now.
	/// </summary>
	public void SnapHome(BattleUnit unit)
	{
		if (unitToActorMap.TryGetValue(unit, out BattleActor actor)) SnapActor(actor);
	}

	private static void SnapActor(BattleActor actor)
	{
		if (BattleStage.ShouldIgnoreSnap(actor.unit)) return;
		actor.transform.localPosition = SlotOf(actor.unit);
		actor.ResetAirborne();
		actor.RefreshSortingOrder();
	}

	/// <summary>
	/// The slide for one unit: the same move PlayIntro gives the whole squad, on one
	/// actor, over the intro duration.
	/// </summary>
	public float UnitIntroSeconds => introDuration;

	public IEnumerator PlayUnitIntro(BattleUnit unit)
	{
		if (unit == null || !unitToActorMap.TryGetValue(unit, out BattleActor actor) || actor == null) yield break;

		Vector2 targetPos = SlotOf(unit);
		float direction = unit.IsEnemy ? -1f : 1f;
		actor.transform.localPosition = targetPos + new Vector2(direction * introOffset, 0f);
		actor.RefreshSortingOrder();
		int movesBefore = actor.MovesStarted;
		yield return actor.MoveToLocalPositionBlocking(targetPos, introDuration);
		// Snap onto the slot unless another move took over meanwhile.
		if (actor != null && actor.MovesStarted == movesBefore + 1)
			SnapActor(actor);
	}

	public IEnumerator PlayDeath(BattleUnit unit)
	{
		if (!unitToActorMap.TryGetValue(unit, out BattleActor actor) || actor == null)
		{
			yield break;
		}

		// Remember how tall the body was so its remains can lie at the feet.
		if (actor.spriteRenderer != null && actor.spriteRenderer.sprite != null)
			fallenHalfHeight[unit] = actor.spriteRenderer.sprite.bounds.extents.y;

		DissolveOnDeath dissolve = actor.GetComponentInChildren<DissolveOnDeath>();
		if (dissolve != null)
		{
			yield return dissolve.PlayDissolve();
		}
		else
		{
			// Without a dissolve the actor is destroyed at once. Its map entry stays, but lookups
			// that test for null skip it.
			Destroy(actor.gameObject);
		}
	}

	/// <summary>
	/// The remains of a fallen unit: a bone pile in the enemy container at the
	/// unit's cell, with a collider so it can be picked. A second call re-places
	/// the existing pile, sliding it.
	/// </summary>
	public void ShowRemains(BattleUnit unit)
	{
		if (unit == null || enemyContainer == null) return;
		if (remainsMap.TryGetValue(unit, out BattleRemainsView existing) && existing != null)
		{
			MoveRemains(unit);
			return;
		}

		Sprite bonesSprite = BattleRemainsView.BonesSprite;
		Vector2 size = bonesSprite != null ? (Vector2)bonesSprite.bounds.size : new Vector2(0.2f, 0.12f);

		var host = new GameObject($"Remains:{unit.UnitName}");
		host.transform.SetParent(enemyContainer, false);
		var spriteRenderer = host.AddComponent<SpriteRenderer>();
		spriteRenderer.sprite = bonesSprite;
		spriteRenderer.sortingOrder = RemainsSortingOrder;

		// A little larger than the pile so a click finds it.
		var collider = host.AddComponent<BoxCollider2D>();
		collider.size = size + new Vector2(0.04f, 0.04f);
		collider.offset = new Vector2(0f, size.y * 0.5f);

		var remains = host.AddComponent<BattleRemainsView>();
		remains.Setup(unit, size.y);
		remainsMap[unit] = remains;

		PlaceRemains(unit, remains, slide: false);
	}

	/// <summary>
	/// Slides an existing pile to its cell: the unit's remains slot if one is set,
	/// otherwise its grid slot.
	/// </summary>
	public void MoveRemains(BattleUnit unit)
	{
		if (unit == null || !remainsMap.TryGetValue(unit, out BattleRemainsView remains) || remains == null) return;
		PlaceRemains(unit, remains, slide: true);
	}

	private void PlaceRemains(BattleUnit unit, BattleRemainsView view, bool slide)
	{
		// The unit's remains slot if one is set, or the one it died in.
		(int row, int column) = unit.RemainsSlot ?? (unit.Position.Row, unit.Position.Column);
		// A remains slot goes through CellOf, which ignores the unit's custom coordinates;
		// otherwise the unit's own slot is used.
		Vector2 slot = unit.RemainsSlot != null ? CellOf(row, column) : SlotOf(unit);
		float halfHeight = fallenHalfHeight.TryGetValue(unit, out float half) ? half : 0.12f;
		// Lowered by the body's half-height, so the pile lies at the feet rather than the body's
		// middle.
		var target = new Vector3(slot.x, slot.y - halfHeight, 0f);

		view.Slot = (row, column);
		view.SlotCenter = enemyContainer.TransformPoint(slot);
		// Any earlier slide is stopped first, or two coroutines would pull on the same pile.
		if (remainsSlides.TryGetValue(view, out Coroutine running) && running != null) StopCoroutine(running);
		remainsSlides.Remove(view);
		// Coroutines cannot start on an inactive object, so an inactive stage or pile is placed at
		// once.
		if (slide && isActiveAndEnabled && view.isActiveAndEnabled)
			remainsSlides[view] = StartCoroutine(SlideRemains(view.transform, target, 0.25f));
		else
			view.transform.localPosition = target;
	}

	private static IEnumerator SlideRemains(Transform bones, Vector3 to, float duration)
	{
		Vector3 from = bones.localPosition;
		// Scaled time, unlike the row-warning pulse, so the slide follows the game's time scale.
		for (float t = 0f; t < duration; t += Time.deltaTime)
		{
			if (bones == null) yield break;
			bones.localPosition = Vector3.Lerp(from, to, t / duration);
			yield return null;
		}
		if (bones != null) bones.localPosition = to;
	}

	/// <summary>
	/// Removes a unit's bone pile, optionally with a dark burst where it lay. A unit
	/// with no pile just gets the burst at its body.
	/// </summary>
	public void ClearRemains(BattleUnit unit, bool burst)
	{
		if (unit == null) return;
		if (!remainsMap.TryGetValue(unit, out BattleRemainsView remains))
		{
			// A unit with no pile still gets its burst when its actor is on screen.
			BattleActor actor = EffectActor(unit);
			if (burst && actor != null) PlayBurst(BodyCenter(actor));
			return;
		}

		remainsMap.Remove(unit);
		if (remains == null) return;
		// The burst sits a little above the pile's pivot.
		if (burst) PlayBurst(remains.transform.position + Vector3.up * 0.06f);
		Destroy(remains.gameObject);
	}

	private void PlayBurst(Vector3 worldAt)
	{
		if (!isActiveAndEnabled) return;
		BattleEffectStrip strip = BattleEffectLibrary.Get("dark_burst");
		if (strip == null) return;
		Transform parent = EffectParent();
		StartCoroutine(PlayStrip(strip, parent, parent.InverseTransformPoint(worldAt), 1f, Color.white, false, 1));
	}

	/// <summary>
	/// The unit's bone pile, or null when it has none.
	/// </summary>
	public IBattleUnitView GetRemains(BattleUnit unit)
	{
		return unit != null && remainsMap.TryGetValue(unit, out BattleRemainsView view) && view != null ? view : null;
	}

	/// <summary>
	/// The party's closing pose on a won battle: every living party member plays
	/// its pose.
	/// </summary>
	public void PlayVictoryPoses()
	{
		// The view turns back before the pose, so it lands facing the player.
		if (hd2d != null) hd2d.ResetView();
		foreach (var pair in unitToActorMap)
		{
			BattleUnit unit = pair.Key;
			BattleActor actor = pair.Value;
			if (unit == null || actor == null || unit.IsEnemy || unit.CurrHP < 1f) continue;
			if (actor is BattlePlayerActor player)
				player.PlayAnimationIShouldBe();
			else
				actor.PlayAnimation("victory", 1f);
		}
	}

	/// <summary>
	/// One projectile from the caster to each target, staggered, each arcing to its
	/// target's body and detonating there; without a flight, just the impact.
	/// Returns how long the battle should wait for it.
	/// </summary>
	public float LaunchProjectiles(BattleUnit from, IReadOnlyList<BattleUnit> targets, BattleProjectileSpec spec)
	{
		if (spec == null || targets == null || targets.Count == 0 || !isActiveAndEnabled) return 0f;
		float speed = BattleEffectSpecs.Speed;
		// Flight and stagger both shrink with the effect speed; at speed 2, a 0.8s flight takes
		// 0.4s.
		float flight = spec.Duration / speed;
		float stagger = spec.Stagger / speed;
		BattleEffectStrip strip = BattleEffectLibrary.Get(spec.Id);
		BattleActor fromActor = EffectActor(from);
		float longest = 0f;
		int launch = 0;
		foreach (var target in targets)
		{
			BattleActor toActor = EffectActor(target);
			if (toActor == null) continue;
			// Targets without an actor take no stagger slot, so launches stay evenly spaced. With
			// stagger 0.1 the third launch waits 0.2s.
			float delay = stagger * launch++;
			// A unit casting on itself, or a spec without a flight time, goes straight to the
			// impact.
			bool fly = strip != null && fromActor != null && toActor != fromActor && flight > 0f;
			if (!Wait.Instant)
				StartCoroutine(fly ? FlyProjectile(strip, spec, fromActor, toActor, delay, flight) : ImpactAfter(spec, toActor, delay));
			// The wait covers the last projectile's arrival only; the impact that follows is not
			// counted.
			longest = Mathf.Max(longest, delay + (fly ? flight : 0f));
		}
		return Wait.Duration(longest);
	}

	/// <summary>
	/// A specced effect on the unit's body.
	/// Returns how long the battle should wait for it; 0 when nothing played.
	/// </summary>
	public float PlayEffect(BattleUnit unit, BattleEffectSpec spec)
	{
		if (spec == null || !isActiveAndEnabled) return 0f;
		BattleActor actor = EffectActor(unit);
		BattleEffectStrip strip = BattleEffectLibrary.Get(spec.Id);
		if (actor == null || strip == null) return 0f;
		// In instant mode nothing plays, but the caller still gets the strip's length, passed
		// through Wait.Duration.
		if (Wait.Instant) return Wait.Duration(strip.Length * Mathf.Max(1, spec.Loops) / BattleEffectSpecs.Speed);
		Transform parent = EffectParent();
		Vector3 at = parent.InverseTransformPoint(BodyCenter(actor) + (Vector3)spec.Offset);
		int loops = Mathf.Max(1, spec.Loops);
		StartCoroutine(PlayStrip(strip, parent, at, spec.Scale, spec.Tint, spec.FlipX, loops));
		// Strips play at BattleEffectSpecs.Speed, so 1.2s of frames at speed 2 takes 0.6s.
		return strip.Length * loops / BattleEffectSpecs.Speed;
	}

	/// <summary>The unit's current battlefield actor, if it has one in this battle.</summary>
	private BattleActor EffectActor(BattleUnit unit)
	{
		if (unit == null) return null;
		// A preview unit stands in for its unpreviewed unit, whose actor is the one on the stage.
		if (unit.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;
		// Hidden actors, as after RemoveUnit, get no effects.
		return unitToActorMap.TryGetValue(unit, out BattleActor actor) && actor != null && actor.gameObject.activeInHierarchy ? actor : null;
	}

	private Transform EffectParent()
	{
		if (shakeRoot == null) shakeRoot = ShakeRoot();
		// Effects ride the shake root when there is one, so they shake with the field.
		return shakeRoot != null ? shakeRoot : transform;
	}

	private static Vector3 BodyCenter(BattleActor actor)
	{
		return actor.spriteRenderer != null && actor.spriteRenderer.sprite != null
			? actor.spriteRenderer.bounds.center
			: actor.transform.position;
	}

	private static float HalfWidth(BattleActor actor)
	{
		return actor.spriteRenderer != null && actor.spriteRenderer.sprite != null
			? actor.spriteRenderer.bounds.extents.x
			: 0f;
	}

	/// <summary>The spec offset in world space: x is along the path, up is up.</summary>
	private static Vector3 FlightOffset(Vector2 offset, Vector3 forward)
	{
		if (offset == Vector2.zero) return Vector3.zero;
		Vector3 dir = forward.sqrMagnitude > 1e-8f ? forward.normalized : Vector3.right;
		return dir * offset.x + Vector3.up * offset.y;
	}

	private IEnumerator FlyProjectile(BattleEffectStrip strip, BattleProjectileSpec spec, BattleActor fromActor, BattleActor toActor, float delay, float flight)
	{
		if (delay > 0f) yield return new WaitForSeconds(delay);
		if (toActor == null) yield break;
		if (fromActor == null) { yield return ImpactAfter(spec, toActor, 0f); yield break; }
		Transform parent = EffectParent();
		Vector3 Center(BattleActor actor) => BodyCenter(actor);
		Vector3 fromPos = Center(fromActor), toPos0 = Center(toActor);
		// When caster and target stand at the same x, the heading falls back to the caster's side:
		// enemies fire toward +x, party units toward -x.
		float march = Mathf.Abs(toPos0.x - fromPos.x) > 0.001f ? Mathf.Sign(toPos0.x - fromPos.x) : (fromActor.unit.IsEnemy ? 1f : -1f);
		// The launch point starts LaunchReach of the caster's half-width ahead of its body centre,
		// toward the target.
		Vector3 launch = fromPos + new Vector3(march * HalfWidth(fromActor) * LaunchReach, 0f, 0f);
		launch += FlightOffset(spec.StartOffset, toPos0 - launch);
		Vector3 from = parent.InverseTransformPoint(launch);
		bool left = march < 0f;
		Vector3 Endpoint() => parent.InverseTransformPoint(Center(toActor) + FlightOffset(spec.EndOffset, Center(toActor) - launch));
		Vector3 to = Endpoint();
		SpriteRenderer renderer = NewEffectRenderer(strip, parent, spec.Scale, spec.Tint, "Projectile");
		renderer.flipX = left;
		float speed = BattleEffectSpecs.Speed;
		for (float t = 0; ; t += Time.deltaTime)
		{
			// Stops if the projectile or its parent was destroyed, as ClearEffects does.
			if (renderer == null || parent == null) yield break;
			// The end point is worked out again every frame, so a target that moves is still hit.
			if (toActor != null) to = Endpoint();
			float p = Mathf.Clamp01(t / flight);
			// The arc is added in the parent's local space.
			Vector3 point = Vector3.Lerp(from, to, p);
			// A parabola that is 0 at both ends and exactly spec.Arc at p = 0.5.
			point.y += 4f * spec.Arc * p * (1f - p);
			// The derivative of that path, used only to aim the sprite; the arc term goes from
			// +4*Arc to -4*Arc over the flight.
			Vector3 velocity = (to - from) + Vector3.up * (4f * spec.Arc * (1f - 2f * p));
			renderer.transform.localPosition = point;
			renderer.transform.localRotation = Quaternion.Euler(0f, 0f, Heading(spec, velocity, left, t * speed));
			renderer.sprite = strip.FrameAt(t * speed, loop: true);
			// The last frame is drawn at p = 1 before the loop ends, so the impact lands where the
			// projectile was last seen.
			if (t >= flight) break;
			yield return null;
		}
		EndEffect(renderer);
		PlayImpact(spec, parent, to, left);
	}

	/// <summary>
	/// Projectile rotation in degrees: a steady spin, the flight heading, or none.
	/// </summary>
	private static float Heading(BattleProjectileSpec spec, Vector3 velocity, bool left, float seconds)
	{
		// Spin wins over heading. Leftward shots spin the other way, matching their flipped
		// sprite.
		if (Mathf.Abs(spec.Spin) > 0.01f) return (left ? 1f : -1f) * spec.Spin * seconds;
		if (!spec.Rotate || velocity.sqrMagnitude < 1e-8f) return 0f;
		// A flipped sprite faces -x, so its heading comes from the reversed velocity.
		return left
			? Mathf.Atan2(-velocity.y, -velocity.x) * Mathf.Rad2Deg
			: Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
	}

	private IEnumerator ImpactAfter(BattleProjectileSpec spec, BattleActor toActor, float delay)
	{
		if (delay > 0f) yield return new WaitForSeconds(delay);
		if (toActor == null) yield break;
		Transform parent = EffectParent();
		// Party targets get a flipped impact, matching a shot arriving from the enemy side.
		PlayImpact(spec, parent, parent.InverseTransformPoint(BodyCenter(toActor)), !toActor.unit.IsEnemy);
	}

	private void PlayImpact(BattleProjectileSpec spec, Transform parent, Vector3 at, bool flipX)
	{
		if (string.IsNullOrWhiteSpace(spec.Impact) || parent == null) return;
		BattleEffectStrip strip = BattleEffectLibrary.Get(spec.Impact);
		if (strip == null) return;
		// A strip's own scale of zero or less counts as 1.
		float scale = spec.ImpactScale * (strip.Info.scale > 0f ? strip.Info.scale : 1f);
		StartCoroutine(PlayStrip(strip, parent, at, scale, spec.Tint, flipX, loops: 1));
	}

	private IEnumerator PlayStrip(BattleEffectStrip strip, Transform parent, Vector3 at, float scale, Color tint, bool flipX, int loops)
	{
		SpriteRenderer renderer = NewEffectRenderer(strip, parent, scale, tint, "Effect");
		renderer.flipX = flipX;
		renderer.transform.localPosition = at;
		float total = strip.Length * loops;
		float speed = BattleEffectSpecs.Speed;
		// Time is multiplied by speed here, so at speed 2 a strip's frames run twice as fast.
		for (float t = 0; t < total; t += Time.deltaTime * speed)
		{
			if (renderer == null) yield break;
			renderer.sprite = strip.FrameAt(t, loop: true);
			yield return null;
		}
		EndEffect(renderer);
	}

	private SpriteRenderer NewEffectRenderer(BattleEffectStrip strip, Transform parent, float scale, Color tint, string kind)
	{
		var host = new GameObject(kind + ":" + strip.Id);
		host.transform.SetParent(parent, false);
		// A scale of zero or less is raised to 0.01, so the object is never collapsed or mirrored.
		host.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
		SpriteRenderer renderer = host.AddComponent<SpriteRenderer>();
		renderer.sprite = strip.Frames[0];
		renderer.color = tint;
		// Orders cycle through 5000 to 5999, so a newer effect usually draws over an older one.
		renderer.sortingOrder = EffectSortingOrder + effectSerial++ % 1000;
		liveEffects.Add(host);
		return renderer;
	}

	private void EndEffect(SpriteRenderer renderer)
	{
		if (renderer == null) return;
		liveEffects.Remove(renderer.gameObject);
		Destroy(renderer.gameObject);
	}

	private void ClearEffects()
	{
		foreach (GameObject live in liveEffects)
			if (live != null) Destroy(live);
		liveEffects.Clear();
	}

	// ---------------------------------------------------------------------
	//  Impact shake
	//
	// The whole fighting field (the containers' shared parent) moves as one,
	// leaving the HUD exactly where it is.
	// ---------------------------------------------------------------------
	public Vector3 ShakeOffset => shakeApplied;
	private int effectSerial;
	private readonly List<GameObject> liveEffects = new List<GameObject>();

	// The struck unit's recoil, per side.
	private const float EnemyKick = 0.03f;
	private const float PartyKick = 0.018f;
	private const float CritKickScale = 1.6f;
	private const float KickSeconds = 0.28f;

	private const float CritShake = 0.014f;
	private const float HeavyShake = 0.009f;
	private const float ShakeSeconds = 0.32f;

	/// <summary>
	/// A hit of this share of a party unit's max HP shakes at full heavy strength;
	/// shaking starts from a fifth.
	/// </summary>
	private const float HeavyHitShare = 0.4f;

	private Transform shakeRoot;
	private Vector3 shakeRest;
	private Vector3 shakeApplied;
	private float shakeAmplitude;
	private float shakeElapsed;
	private float shakeDuration;

	private void OnUnitHit(BattleUnit unit, int amount, BattleController.HitType type, bool crit)
	{
		if (BattleStage.Current != this || unit == null || amount <= 0) return;
		if (type == BattleController.HitType.MISS || type == BattleController.HitType.IMMUNE || type == BattleController.HitType.HEAL) return;
		if (unit.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;

		// Feedback shortens when the player's animation speed is above 2x.
		float userSpeed = MasterSettings.Instance?.gameplayOptions?.animationSpeed ?? 2f;
		// Example: at speed 4, recoil and shake run at half length; at 2 or below they keep full
		// length.
		float feedback = userSpeed > 2f ? 2f / userSpeed : 1f;

		// The struck unit recoils: enemies toward -x, party units toward +x.
		// Crits kick harder.
		if (unitToActorMap.TryGetValue(unit, out BattleActor actor) && actor != null && actor.isActiveAndEnabled)
		{
			float push = (unit.IsEnemy ? -EnemyKick : PartyKick) * (crit ? CritKickScale : 1f);
			actor.PlayImpact(new Vector2(push, 0f), KickSeconds * feedback);
		}

		// The shake is for heavier hits: a crit, or a hit that's a real share of the
		// party member's max HP.
		float amplitude = crit ? CritShake : 0f;
		if (!unit.IsEnemy)
		{
			float max = UiStatPoll.MaxHp(unit);
			float share = max > 0f ? amount / max : 0f;
			// Shaking starts at a fifth of max HP and reaches full at 0.4. A hit of 0.3 gives
			// heavy 0.5 and an amplitude of 0.0115.
			float heavy = Mathf.InverseLerp(0.2f, HeavyHitShare, share);
			// A crit already at CritShake keeps it, because the larger amplitude wins.
			if (heavy > 0f) amplitude = Mathf.Max(amplitude, Mathf.Lerp(HeavyShake, CritShake, heavy));
		}
		if (amplitude > 0f) StartShake(amplitude, ShakeSeconds * feedback);
	}

	private void StartShake(float amplitude, float duration)
	{
		if (!BattleStage.ScreenShakeEnabled) return;
		if (shakeRoot == null) shakeRoot = ShakeRoot();
		if (shakeRoot == null) return;
		// The rest is captured only when no shake is running; mid-shake the root is offset.
		if (shakeDuration <= 0f) shakeRest = shakeRoot.localPosition;
		// Overlapping impacts keep whichever jolt is harder, now.
		float live = shakeDuration > 0f ? shakeAmplitude * Decay(shakeElapsed / shakeDuration) : 0f;
		shakeAmplitude = Mathf.Max(amplitude, live);
		shakeElapsed = 0f;
		// Kept above zero, because zero means "no shake running".
		shakeDuration = Mathf.Max(0.01f, duration);
	}

	private Transform ShakeRoot()
	{
		Transform root = playerContainer != null ? playerContainer.parent : null;
		// The field only shakes when both containers share one parent, and the backdrop, if set,
		// sits under it; otherwise the HUD could move with it.
		if (root == null || enemyContainer == null || enemyContainer.parent != root) return null;
		if (battleBackgroundRenderer != null && !battleBackgroundRenderer.transform.IsChildOf(root)) return null;
		return root;
	}

	private static float Decay(float t)
	{
		// The square falls off quickly: 0.25 of the strength remains halfway through.
		if (t >= 1f) return 0f;
		float inv = 1f - t;
		return inv * inv;
	}

	/// <summary>
	/// Late, so every actor's own transform work for the frame landed first;
	/// the offset rides on top and is rewritten from scratch each frame.
	/// </summary>
	private void LateUpdate()
	{
		if (shakeDuration <= 0f || shakeRoot == null) return;
		shakeElapsed += Time.deltaTime;
		float t = shakeElapsed / shakeDuration;

		Vector3 offset = Vector3.zero;
		if (t < 1f)
		{
			// Two incommensurate frequencies: reads as a rattle, not an orbit.
			float d = shakeAmplitude * Decay(t);
			offset = new Vector3(
				Mathf.Sin(shakeElapsed * 97f) * d,
				Mathf.Sin(shakeElapsed * 71f + 1.3f) * d * 0.6f,
				0f);
		}
		else
		{
			shakeDuration = 0f;
		}

		// If something else moved the root since the last frame, its new position
		// minus our offset becomes the rest.
		if (shakeRoot.localPosition != shakeRest + shakeApplied) shakeRest = shakeRoot.localPosition - shakeApplied;
		shakeRoot.localPosition = shakeRest + offset;
		shakeApplied = offset;
	}

	private void EndShake()
	{
		// Put back only when a shake is running; otherwise the root already sits at its rest.
		if (shakeRoot != null && shakeDuration > 0f) shakeRoot.localPosition = shakeRest;
		shakeApplied = Vector3.zero;
		shakeDuration = 0f;
	}


	/// <summary>
	/// The accepted unit (by body or remains) under a screen point: lowest on screen
	/// first, then nearest the collider's edge, then nearest its centre; null on
	/// empty ground.
	/// </summary>
	public BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept)
	{
		Camera camera = StageCamera;
		if (camera == null) return null;
		Vector2 world = camera.ScreenToWorldPoint(screenPoint);

		var hits = Physics2D.OverlapPointAll(world);
		if (hits == null || hits.Length == 0) return null;

		BattleUnit best = null;
		float bestFront = float.NegativeInfinity;
		float bestEdge = float.PositiveInfinity;
		float bestCenter = float.PositiveInfinity;
		foreach (Collider2D hit in hits)
		{
			if (hit == null) continue;
			BattleUnit candidate;
			Transform view;
			// A body collider can sit on any child of the actor; a pile's collider sits on the
			// pile itself.
			BattleActor bodyActor = hit.GetComponentInParent<BattleActor>();
			if (bodyActor != null)
			{
				candidate = bodyActor.unit;
				view = bodyActor.transform;
			}
			else
			{
				var remains = hit.GetComponent<BattleRemainsView>();
				if (remains == null) continue;
				candidate = remains.Unit;
				view = remains.transform;
			}
			// accept must not be null; it is called for every unit found.
			if (candidate == null || !accept(candidate)) continue;

			// Negative y, so a unit lower on screen counts as further in front.
			float front = -view.position.y;
			float edge = Vector2.Distance(world, hit.ClosestPoint(world));
			float center = Vector2.Distance(world, (Vector2)view.position);
			// Differences within 0.0001 count as ties, passing the choice to the next test.
			bool better = front > bestFront + 0.0001f
				|| Mathf.Abs(front - bestFront) <= 0.0001f
					&& (edge < bestEdge - 0.0001f
						|| Mathf.Abs(edge - bestEdge) <= 0.0001f && center < bestCenter - 0.0001f);
			if (!better) continue;
			bestFront = front;
			bestEdge = edge;
			bestCenter = center;
			best = candidate;
		}
		return best;
	}
}
