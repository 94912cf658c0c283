/*
 * Runs a battle UI sweep and checks the keyword info boxes while the cursor moves through the
 * ability list. Run starts a new run, sets the layout and frame rate, and teaches every party
 * member the listed abilities. It then enters the first battle and does three rounds of opening
 * the list, stepping down and back up, and cancelling. Meanwhile KeywordWatch.Poll runs as its own
 * coroutine and samples the boxes each frame. Run and Poll share state only through the watch's
 * fields, and Run stops Poll by clearing watching. Afterwards the frame rate, vsync and layout are
 * put back.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarnessKeys = KeyBindingManager.GameAction;

// Opens the ability list in battle, steps down past every option and back up again, and samples the keyword boxes every frame. It fails on any frame where a shown box jumps while its text stays the same, or any frame that shows boxes over the open ability list.
public static class HarnessKeywordSweep
{
	/// <summary>
	/// The three entry points differ only in layout and target frame rate, so the 30 fps handheld
	/// case shows whether slower frames change box movement.
	/// </summary>
	public static IEnumerator Scenario(HarnessContext ctx) { return Run(ctx, false, 60); }
	public static IEnumerator Handheld(HarnessContext ctx) { return Run(ctx, true, 60); }
	public static IEnumerator Handheld30(HarnessContext ctx) { return Run(ctx, true, 30); }

	/// <summary>
	/// If the private field is not found, GetField yields null and the first Poll sample throws.
	/// </summary>
	static readonly FieldInfo InfoBoxDisplayer = typeof(InfoBoxController).GetField("textDisplayer", BindingFlags.NonPublic | BindingFlags.Instance);

	/// <summary>
	/// The length of this list sets the sweep: 19 abilities give 21 presses down and 21 up, so the
	/// cursor runs past both ends of the list.
	/// </summary>
	static readonly string[] Abilities = { "stasis", "hunters_mark", "exploit", "bleed", "berserk", "poison", "sleep", "slow", "haste", "barrier", "kick", "bash", "pummel", "pinning_shot", "bear_trap", "wyvern_stab", "mana_shield", "thrust", "panic" };

	static IEnumerator Run(HarnessContext ctx, bool handheld, int fps)
	{
		var watch = new KeywordWatch(ctx);
		GameplayOptions options = null;
		string layout = null;
		// Both values are captured before any change so the finally block can restore them.
		int savedTarget = Application.targetFrameRate;
		int savedVsync = QualitySettings.vSyncCount;
		watch.watching = false;
		try
		{
			// A failed start exits early; the finally block still runs, and options is still null
			// then, so the layout is left alone.
			yield return HarnessFlows.StartNewRun(watch.ctx, handheld ? "keyword-sweep-handheld" : "keyword-sweep");
			if (!watch.ctx.Passed)
				yield break;

			options = MasterSettings.Instance.gameplayOptions;
			// The layout is saved before it is overwritten, so the finally block can put it back.
			layout = options.uiLayout;
			if (handheld)
			{
				options.uiLayout = "handheld";
				watch.ctx.Check(HandheldUi.Active, "the handheld layout is on");
			}
			options.instantEnemyTurns = true;
			// Vsync is turned off because Unity ignores targetFrameRate while vSyncCount is above
			// zero.
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = fps;

			foreach (var member in ExpeditionState.Instance.party.PartyMembers)
			{
				foreach (string id in Abilities)
					member.LearnActive(id);
				member.CurrMP = member.GetFinalStat("maxmp");
			}

			yield return HarnessFlows.EnterFirstBattle(watch.ctx);
			if (!watch.ctx.Passed)
				yield break;
			yield return HarnessFlows.WaitForPlayerTurn(watch.ctx);
			if (!watch.ctx.Passed)
				yield break;
			yield return watch.ctx.Wait(0.4f);

			BattleView battle = BattleView.Instance;
			watch.nav = BattleCursorNavigator.Instance;
			watch.info = InfoBoxController.Instance;
			// The cast throws if the list root is not a RectTransform.
			watch.listRoot = (RectTransform)battle.CommandListMenuRoot;

			var command = battle.CommandMenuRoot.GetComponent<CommandMenu>();
			// First throws if no command button has the id "ability".
			CommandButton ability = command.GetComponentsInChildren<CommandButton>(true).First(button => button.commandId == "ability");

			watch.watched = 0;
			watch.shownFrames = 0;
			watch.covered = 0;
			watch.jumps = 0;
			watch.firsts = new System.Collections.Generic.List<string>();
			watch.jumpNotes = new System.Collections.Generic.List<string>();

			// Clearing the previous sample means the first shown frame cannot be counted as a
			// jump.
			watch.prevShown = false;
			watch.prevMessage = null;
			watch.prevBoxes = default;

			float startTime = Time.realtimeSinceStartup;
			var rows = new System.Collections.Generic.HashSet<string>();
			watch.watching = true;
			watch.traceFrames = 0;
			watch.traceRound = 0;
			watch.listGroup = watch.listRoot.GetComponent<CanvasGroup>();
			watch.listScaler = watch.listRoot.GetComponent<SmoothScaler>();
			// Poll runs on the battle controller and exits once watching is false.
			BattleController.Instance.StartCoroutine(watch.Poll());

			for (int round = 0; round < 3; round++)
			{
				// Up to 8 presses move the cursor onto the ABILITY button; the loop stops as soon
				// as the hover matches.
				for (int i = 0; i < 8 && watch.nav.CurrentHover as CommandButton != ability; i++)
					yield return watch.ctx.Press(HarnessKeys.NavigateDown);
				// Check returns false on failure, and that ends the remaining rounds.
				if (!watch.ctx.Check(watch.nav.CurrentHover as CommandButton == ability, "round " + (round + 1) + ": the cursor reaches ABILITY", watch.NameOfLineView()))
					break;

				// With cursor memory on and Stasis as every member's last action, the list opens on Stasis.
				options.rememberCursor = true;
				foreach (var player in BattleController.Instance.playerUnits)
				{
					if (player.member is PartyMember member)
						member.LastActionId = "stasis";
				}
				// Poll logs per-frame detail for the 45 frames after Confirm, tagged with this
				// round.
				watch.traceFrames = 45;
				watch.traceRound = round + 1;
				yield return watch.ctx.Press(HarnessKeys.Confirm);
				// The menu is fetched after Confirm so the WaitUntil lambda reads the live
				// component.
				watch.listMenu = watch.listRoot.GetComponent<CommandListMenu>();
				yield return watch.ctx.WaitUntil(() => watch.listMenu.IsOpen, 5.0f, "round " + (round + 1) + ": Confirm opens the ability list");
				if (!watch.ctx.Passed)
					break;
				yield return watch.ctx.Wait(1.0f);

				// A set keeps each row name once, including non-ability rows reached by pressing
				// past either end.
				rows.Add(watch.NameOfLineView());
				for (int i = 0; i < Abilities.Length + 2; i++)
				{
					yield return watch.ctx.Press(HarnessKeys.NavigateDown);
					rows.Add(watch.NameOfLineView());
				}
				for (int i = 0; i < Abilities.Length + 2; i++)
				{
					yield return watch.ctx.Press(HarnessKeys.NavigateUp);
					rows.Add(watch.NameOfLineView());
				}
				yield return watch.ctx.Wait(0.5f);

				// A screenshot is taken only in the first round.
				if (round == 0)
					yield return watch.ctx.Screenshot("sweep_list");

				yield return watch.ctx.Press(HarnessKeys.Cancel);
				yield return watch.ctx.Wait(0.5f);
			}

			// Before the final check, the cursor goes back to ABILITY after the last Cancel.
			for (int i = 0; i < 8 && watch.nav.CurrentHover as CommandButton != ability; i++)
				yield return watch.ctx.Press(HarnessKeys.NavigateDown);

			if (watch.ctx.Check(watch.nav.CurrentHover as CommandButton == ability, "the cursor is back on ABILITY", watch.NameOfLineView()))
			{
				yield return watch.ctx.Press(HarnessKeys.Confirm);
				yield return watch.ctx.Wait(1.0f);
				// This checks that cursor memory reopens the list on the stored last action.
				watch.ctx.Check(watch.NameOfLineView() == "stasis", "the list reopens on Stasis", watch.NameOfLineView());
				yield return watch.ctx.Press(HarnessKeys.Confirm);

				yield return watch.ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 3.0f, "picking Stasis starts the aim");
				yield return watch.ctx.Wait(1.0f);
				yield return watch.ctx.Screenshot("sweep_aiming_stasis");

				// Up to three Cancels, sent only while aiming is still active, back out of target
				// selection.
				for (int i = 0; i < 3 && BattleController.Instance.IsTargetSelecting; i++)
					yield return watch.ctx.Press(HarnessKeys.Cancel);
				yield return watch.ctx.Wait(0.5f);
			}

			watch.watching = false;
			// The one-frame yield lets Poll take its last sample and see the cleared flag before
			// the counts are read.
			yield return null;

			watch.ctx.Log("rows visited: " + string.Join(", ", rows));
			watch.ctx.Log(string.Format("{0} frames in {1:0.0}s (target {2} fps)", watch.watched, Time.realtimeSinceStartup - startTime, fps));
			foreach (string note in watch.jumpNotes)
				watch.ctx.Log("jump: " + note);
			foreach (string note in watch.firsts)
				watch.ctx.Log("over the list: " + note);

			// The jump and overlap checks would pass trivially if no box ever showed, so this
			// check guards them.
			watch.ctx.Check(watch.shownFrames > 0, "keyword boxes showed during the sweep", watch.watched + " frames watched");
			watch.ctx.Check(watch.jumps == 0, "a shown box never jumps while its text stays", watch.jumps + " jumps; first " + (watch.jumpNotes.Count > 0 ? watch.jumpNotes[0] : "none"));
			watch.ctx.Check(watch.covered == 0, "no frame shows a box over the ability list", watch.covered + " of " + watch.shownFrames + " shown frames; first " + (watch.firsts.Count > 0 ? watch.firsts[0] : "none"));
		}
		finally
		{
			// These restores run on success, on an early break or on an exception.
			watch.watching = false;
			Application.targetFrameRate = savedTarget;
			QualitySettings.vSyncCount = savedVsync;
			if (options != null)
				options.uiLayout = layout;
		}
	}

	static Rect Shrink(Rect r)
	{
		// This insets each side by 2 pixels, so a box that only touches the list edge is not
		// counted; a 100x50 rect at (10,10) becomes 96x46 at (12,12).
		return new Rect(r.xMin + 2.0f, r.yMin + 2.0f, r.width - 4.0f, r.height - 4.0f);
	}

	static Rect ScreenRect(RectTransform rt)
	{
		// Corners 0 and 2 are opposite corners, and min/max puts them in order even if the rect is
		// flipped or mirrored; the null camera maps world space straight to screen space.
		var corners = new Vector3[4];
		rt.GetWorldCorners(corners);
		Vector2 a = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
		Vector2 b = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
		return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
	}

	sealed class KeywordWatch
	{
		public HarnessContext ctx;
		public bool watching;
		public BattleCursorNavigator nav;
		public int watched;
		public InfoBoxController info;
		public int traceFrames;
		public int traceRound;
		public RectTransform listRoot;
		public CanvasGroup listGroup;
		public SmoothScaler listScaler;
		public CommandListMenu listMenu;
		public bool prevShown;
		public string prevMessage;
		public Rect prevBoxes;
		public int jumps;
		public System.Collections.Generic.List<string> jumpNotes;
		public int shownFrames;
		public int covered;
		public System.Collections.Generic.List<string> firsts;

		public KeywordWatch(HarnessContext ctx)
		{
			this.ctx = ctx;
		}

		// The ability named by the row the cursor is on, or the widget's name for the rows that are not abilities.
		public string NameOfLineView()
		{
			// The hovered widget may have no list-entry component, for example a command button.
			var entry = ((object)nav.CurrentHover as Component)?.GetComponent<BattleAbilityListMenuEntry>();
			string name = entry == null ? null : entry.actionInstance?.Id;
			if (name == null)
				name = ((object)nav.CurrentHover as MonoBehaviour)?.gameObject.name ?? "nothing";
			return name;
		}

		public IEnumerator Poll()
		{
			while (watching)
			{
				yield return null;
				watched++;

				// The displayer is read again each frame, so a displayer swapped in later is still
				// sampled.
				KeywordBoxStack boxes = (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
				bool shown = boxes != null && boxes.IsShowing;
				Rect rect = shown ? ScreenRect(boxes.Container) : default;

				if (traceFrames > 0)
				{
					traceFrames--;
					ctx.Log(string.Format("round {0} f{1}: list scale {2:0.00}/{3:0.00} ", traceRound, watched, listRoot.localScale.x, listRoot.localScale.y)
						+ string.Format("interactable {0} open {1} ", listGroup?.interactable, listRoot.GetComponent<CommandListMenu>()?.IsOpen)
						+ string.Format("animating {0} pop {1:0.000}, on {2}, ", listScaler?.IsAnimating, listScaler?.PopRemaining, NameOfLineView())
						+ "\"" + info.CurrentMessage + "\", boxes " + (shown ? rect.ToString() : "hidden")
						+ (boxes != null ? " [" + boxes.DebugInfo + "]" : ""));
				}

				// Only consecutive shown frames with the same message are compared, because new
				// text may move the boxes.
				if (shown && prevShown && info.CurrentMessage == prevMessage)
				{
					// A jump means the centre moved more than 10 pixels; a move from (400,300) to
					// (406,308) is exactly 10 and is not counted.
					if ((rect.center - prevBoxes.center).magnitude > 10.0f)
					{
						jumps++;
						// Notes stop at 8, but jumps keep counting.
						if (jumpNotes.Count < 8)
						{
							jumpNotes.Add(string.Format("frame {0} on {1}: {2} -> {3}, list {4} ", watched, NameOfLineView(), prevBoxes, rect, listRoot != null ? ScreenRect(listRoot).ToString() : "none")
								+ "scale " + (listRoot != null ? listRoot.localScale.ToString("0.000") : "-")
								+ ", " + boxes.DebugInfo);
						}
					}
				}

				// Previous state updates on hidden frames too, so a box that reappears is never
				// compared with one from before it hid.
				prevShown = shown;
				prevMessage = info.CurrentMessage;
				prevBoxes = rect;

				if (shown)
				{
					shownFrames++;
					// Overlap is tested only while the list is active, open and not collapsed to a
					// near-zero horizontal scale.
					if (listRoot != null && listRoot.gameObject.activeInHierarchy && !(Mathf.Abs(listRoot.lossyScale.x) < 0.001f)
						&& listRoot.GetComponent<CommandListMenu>()?.IsOpen == true)
					{
						Rect list = ScreenRect(listRoot);
						if (Shrink(rect).Overlaps(list))
						{
							covered++;
							// Only the first 6 overlaps are described; the count covers all of
							// them.
							if (firsts.Count < 6)
								firsts.Add(string.Format("frame {0} on {1}: boxes {2}, list {3}, {4}", watched, NameOfLineView(), rect, list, boxes.DebugInfo));
						}
					}
				}
			}
		}
	}
}
