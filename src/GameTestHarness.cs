/*
 * Two keyboard-driven test scenarios, each a coroutine that drives the live game through
 * HarnessContext and records results with ctx.Check. The first reloads the title, lays out and
 * points at its buttons, and walks every OPTIONS page through key presses. It then resets progress
 * and quits through an override, before repeating the pointer check in mouse mode. The second
 * starts a run, checks that each screen transition effect resolves to a loadable sound, and forces
 * the pixelate effect so the first fight plays its sound. Both set static flags on game services
 * and clear them in finally blocks, and later checks rely on state left by earlier steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public static class HarnessTitleOptions
{
	/// <summary>
	/// Sets the two force flags before the body runs, and clears them again in the finally block
	/// along with QuitOverride and the PowerSaver session, so an early yield break or a failure
	/// inside Run still restores the shared statics for whatever scenario runs next.
	/// </summary>
	public static IEnumerator Scenario(HarnessContext ctx)
	{
		ProfileService.ForceRecordInBatchMode = true;
		MetaProgression.ForceActive = true;
		try
		{
			yield return Run(ctx);
		}
		finally
		{
			StartScreen.QuitOverride = null;
			PowerSaver.ResetSession();
			MetaProgression.ForceActive = false;
			ProfileService.ForceRecordInBatchMode = false;
		}
	}

	static IEnumerator Run(HarnessContext ctx)
	{
		// Waits up to 60 seconds, and each wait below is followed by a Passed test so the rest of
		// the scenario is skipped once the title never appears.
		yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60f,
			"title screen loads");
		if (!ctx.Passed) yield break;

		// Keyboard mode is what makes the finger follow the cursor in the loop below; mouse mode
		// is only switched on at the end.
		CursorModeService.RequestKeyboardMode(true);
		// Seeds progress the reset must later erase: two unlocks, 10 crits, 120 warrior mastery, a
		// finished tutorial and a seen map tip. The 0.5 volume is both the starting point of the
		// Audio check and the setting the reset must keep. FlushIfDirty writes these out before
		// the title is rebuilt.
		ProfileService.AddMetaUnlocks(new[] { "job:guardian", "sigil:gear_mastery" }, reveal: false);
		ProfileService.SetDeedCount("crits", 10);
		ProfileService.SetJobMastery("warrior", 120);
		ProfileService.MarkTutorialComplete();
		ProfileService.MarkTutorialTipSeen("map");
		SoundSettings.SetSoundVolume(0.5f);
		ProfileService.FlushIfDirty();
		// a run in progress, so the title has a CONTINUE to start below
		File.WriteAllText(RunSaveService.SavePath, "{}");

		// Back to the title as after a quit; the check is that a new title
		// replaced the old one.
		StartScreen oldTitle = Object.FindAnyObjectByType<StartScreen>();
		// oldTitle is captured first, so the wait can compare references and only succeed on a new
		// StartScreen instance, not the one that was already there.
		RunLauncher.ReturnToMainMenu();
		yield return ctx.WaitUntil(() =>
		{
			StartScreen t = Object.FindAnyObjectByType<StartScreen>();
			return t != null && t != oldTitle;
		}, 30f, "the title reloads");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.8f);

		string[] order = { "Continue", "Slay Map", "CollectionButton", "LegacyButton",
			"OptionsButton", "QuitButton" };
		// The null-conditional lookup turns a missing button into a null entry instead of an
		// exception, and the detail string names each missing entry by matching its index in
		// order.
		var rects = order.Select(n => GameObject.Find(n)?.transform as RectTransform).ToList();
		ctx.Check(rects.All(r => r != null),
			"the title has CONTINUE, NEW RUN, ENCYCLOPEDIA, UNLOCKS, OPTIONS and QUIT",
			string.Join(", ", order.Where((n, i) => rects[i] == null)));
		if (rects.All(r => r != null))
		{
			bool ordered = true;
			// Each button's anchored y must sit at least its own height below the previous one.
			// Example: y 100 then 40 with height 50 gives 60 ≥ 50 and passes, while 100 then 70
			// gives 30 < 50 and fails as an overlap.
			for (int i = 1; i < rects.Count; i++)
				ordered &= rects[i - 1].anchoredPosition.y - rects[i].anchoredPosition.y
					>= rects[i].rect.height;
			ctx.Check(ordered, "top to bottom in that order, none overlapping",
				string.Join(", ", rects.Select(r => r.anchoredPosition.y.ToString("0"))));
		}
		yield return ctx.Screenshot("title_ladder");

		// The finger, for keyboards: it appears in the right margin of the
		// row the cursor is on.
		foreach (string name in order)
		{
			// GoTo only presses Down, so walking the names in their top-to-bottom order keeps each
			// step a short move from the last one.
			yield return GoTo(ctx, name);
			yield return ctx.Wait(0.1f);
			ctx.Check(FingerOn(name, out string where), "the finger points at " + name + " by the keys", where);
		}
		yield return ctx.Screenshot("title_finger_quit");

		// OPTIONS.
		HarnessFlows.Click(GameObject.Find("OptionsButton"));
		yield return ctx.WaitUntil(() => OptionsScreen.IsOpen, 5f, "OPTIONS opens");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.5f);
		ctx.Check(HarnessFlows.HoverName() == "Audio", "it opens on the categories, on Audio", HarnessFlows.HoverName());
		ctx.Check(GameObject.Find("TutorialTips") == null && GameObject.Find("ResetTips") == null,
			"no tip rows: tips are always on");
		foreach (string row in new[] { "Gameplay", "Graphics", "Controls", "ResetProgress" })
			ctx.Check(GameObject.Find(row) != null, "row " + row);
		yield return ctx.Screenshot("options");

		// AUDIO: Sound was set to 50% above, and each Right moves a slider 10%.
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Wait(0.3f);
		ctx.Check(HarnessFlows.HoverName() == "SoundVolume" && Texts().Contains("AUDIO"),
			"Audio opens on Sound", HarnessFlows.HoverName());
		ctx.Check(GameObject.Find("MenuSoundVolume") != null && GameObject.Find("MusicVolume") != null,
			"with Menu Sounds and Music");
		// Starting from the seeded 0.5, two Rights at 10% each should land on 0.7; the tolerance
		// of 0.01 absorbs float rounding.
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Mathf.Abs(SoundSettings.SoundVolume - 0.7f) < 0.01f,
			"two Rights take Sound from 50% to 70%", SoundSettings.SoundVolume.ToString("0.##"));
		// The hover must still be on SoundVolume, which shows that Right changed the value instead
		// of moving to another row.
		ctx.Check(HarnessFlows.HoverName() == "SoundVolume", "left/right adjust instead of moving the cursor");
		yield return ctx.Screenshot("options_audio");
		// Cancel goes back to the categories.
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.Wait(0.3f);
		ctx.Check(HarnessFlows.HoverName() == "Audio" && Texts().Contains("OPTIONS"),
			"Cancel comes back to the categories, on Audio", HarnessFlows.HoverName());

		// GAMEPLAY
		yield return GoTo(ctx, "Gameplay");
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Wait(0.3f);
		foreach (string g in new[]
		{
			"IntentNumbers", "IntentEffects", "IntentLines",
			"ControllerIcons", "BackRowBars",
		})
			ctx.Check(GameObject.Find(g) != null, "Gameplay row " + g);
		yield return ctx.Screenshot("options_gameplay");
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.Wait(0.3f);

		// GRAPHICS: display mode, resolution, vsync, frame rate, Battery Saver.
		yield return GoTo(ctx, "Graphics");
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Wait(0.3f);
		foreach (string g in new[] { "DisplayMode", "Resolution", "VSync", "FrameRate", "BatterySaver" })
			ctx.Check(GameObject.Find(g) != null, "Graphics row " + g);
		ctx.Check(GameObject.Find("Hd2d") == null, "no HD-2D row: it's always on");
		// Desktop defaults: MAX, VSync on, battery saver off
		ctx.Check(Value("FrameRate").Contains("MAX")
			&& Value("VSync").Contains("ON") && Value("BatterySaver").Contains("OFF"),
			"Frame Rate MAX, VSync ON, Battery Saver OFF on desktop",
			Value("FrameRate") + " / " + Value("VSync") + " / " + Value("BatterySaver"));
		yield return ctx.Screenshot("options_graphics");

		// VSync is toggled off and back on, so the graphics state afterwards matches the desktop
		// default checked above.
		yield return GoTo(ctx, "VSync");
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("VSync").Contains("OFF") && !PowerSaver.VSync, "Right turns VSync off", Value("VSync"));
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("VSync").Contains("ON"), "and on again", Value("VSync"));

		// Frame Rate cycles MAX → 30 → 60 → MAX, so three Rights return it to where it started.
		yield return GoTo(ctx, "FrameRate");
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("FrameRate").Contains("30")
			&& PowerSaver.FrameRate == PowerSaver.FrameRateCap.Fps30, "Right steps Frame Rate to 30",
			Value("FrameRate"));
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("FrameRate").Contains("60"), "then 60", Value("FrameRate"));
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("FrameRate").Contains("MAX"), "then back to MAX", Value("FrameRate"));

		yield return GoTo(ctx, "BatterySaver");
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("BatterySaver").Contains("ON") && PowerSaver.BatterySaver, "Right turns Battery Saver on",
			Value("BatterySaver"));
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(Value("BatterySaver").Contains("OFF"), "and off again", Value("BatterySaver"));

		// LoadedFolder may be null, so it is coalesced to an empty string before EndsWith.
		ctx.Check(GameObject.Find("ExperimentalArt") == null && !ExperimentalArt.Enabled
			&& !(PartyArt.LoadedFolder ?? "").EndsWith("PartyPlush"),
			"no Experimental Art row; the party is the usual art", PartyArt.LoadedFolder);

		// Back to the categories, on Graphics.
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.Wait(0.3f);
		ctx.Check(HarnessFlows.HoverName() == "Graphics", "Cancel comes back on Graphics", HarnessFlows.HoverName());

		// CONTROLS opens its page, and Cancel comes back to the rows.
		yield return GoTo(ctx, "Controls");
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Wait(0.4f);
		ctx.Check(Texts().Contains("CONTROLS"), "Controls opens its page");
		yield return ctx.Screenshot("options_controls");
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.Wait(0.4f);
		ctx.Check(OptionsScreen.IsOpen && HarnessFlows.HoverName() == "Controls",
			"Cancel comes back to the rows, on Controls", HarnessFlows.HoverName());

		// RESET PROGRESS: the first press arms it, the second resets.
		yield return GoTo(ctx, "ResetProgress");
		// The first Confirm must only arm the reset: the label reads PRESS AGAIN and the guardian
		// unlock seeded earlier is still there. NavigateUp then moves off the row, which must
		// disarm it.
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(Value("ResetProgress").Contains("PRESS AGAIN") && ProfileService.HasMetaUnlock("job:guardian"),
			"the first press only arms it", Value("ResetProgress"));
		yield return ctx.Screenshot("reset_armed");
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
		yield return ctx.Wait(0.2f);
		ctx.Check(!Value("ResetProgress").Contains("PRESS AGAIN"), "moving off takes it back",
			Value("ResetProgress"));

		// After the Up move the row is one Down press away again. Two Confirms in a row arm and
		// then fire the reset.
		yield return GoTo(ctx, "ResetProgress");
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(Value("ResetProgress").Contains("DONE"), "the second press resets", Value("ResetProgress"));
		ctx.Check(!ProfileService.HasMetaUnlock("job:guardian") && !ProfileService.HasMetaUnlock("sigil:gear_mastery"),
			"unlocks are gone");
		ctx.Check(ProfileService.DeedCount("crits") == 0 && ProfileService.JobMasteryJp("warrior") == 0,
			"deeds and mastery are gone");
		ctx.Check(!ProfileService.TutorialComplete && MetaProgression.TutorialDue,
			"the next run is the tutorial again");
		ctx.Check(!ProfileService.HasSeenTutorialTip("map") && !TutorialTips.HasSeen("map"),
			"every tip will show again");
		ctx.Check(!RunSaveService.HasSave(), "the saved run is deleted");
		// the reset keeps the settings: the volume stays, on screen and in the profile.
		ctx.Check(Mathf.Abs(SoundSettings.SoundVolume - 0.7f) < 0.01f
				&& Mathf.Abs((ProfileService.SoundVolume ?? -1f) - 0.7f) < 0.01f,
			"the volume stays", $"{SoundSettings.SoundVolume:0.##} / {ProfileService.SoundVolume}");
		yield return ctx.Screenshot("reset_done");

		// OPTIONS again: Cancel has to close it.
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.WaitUntil(() => !OptionsScreen.IsOpen, 3f, "Cancel closes OPTIONS");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.4f);
		// CONTINUE was backed by the save file written at the start, which the reset deleted.
		ctx.Check(GameObject.Find("Continue") == null, "the title drops CONTINUE with the save");
		ctx.Check(HarnessFlows.HoverName() == "OptionsButton", "the cursor is back on OPTIONS", HarnessFlows.HoverName());
		yield return ctx.Screenshot("title_after_reset");

		// Down from OPTIONS reaches QUIT, and QUIT quits (through the override).
		bool quit = false;
		// The override replaces the real quit with setting a local flag; the finally in Scenario
		// clears it.
		StartScreen.QuitOverride = () => quit = true;
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
		ctx.Check(HarnessFlows.HoverName() == "QuitButton", "Down from OPTIONS reaches QUIT", HarnessFlows.HoverName());
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(quit, "QUIT quits");

		// In mouse mode the finger follows the button under the pointer.
		CursorModeService.InternalRequestMouseMode(true);
		yield return ctx.Frames(2);
		ctx.Check(!CursorModeService.IsKeyboardModeActive, "mouse: in mouse mode");
		foreach (string name in new[] { "Slay Map", "CollectionButton", "LegacyButton",
				"OptionsButton", "QuitButton" })
		{
			var footer = GameObject.Find(name)?.GetComponent<HoverSelectable>();
			if (!ctx.Check(footer != null, name + " can be pointed at"))
				continue;
			// Each button claims hover and is then given a pointer-exit with a fresh
			// PointerEventData, so only one button holds hover when the next one is checked.
			footer.ClaimPointerHover();
			yield return ctx.Frames(3);
			ctx.Check(FingerOn(name, out string mouseWhere), "the finger points at " + name + " under the mouse",
				mouseWhere);
			footer.OnPointerExit(new UnityEngine.EventSystems.PointerEventData(
				UnityEngine.EventSystems.EventSystem.current));
			yield return ctx.Frames(2);
		}
	}

	// Whether exactly one finger shows, and it points at the named row.
	static bool FingerOn(string name, out string where)
	{
		// A finger counts as showing when it is active and enabled and its CanvasGroup alpha is
		// above 0, or it has no CanvasGroup at all. Anything other than exactly one showing finger
		// fails, and the detail gives the count.
		var rect = GameObject.Find(name)?.transform as RectTransform;
		var showing = Object.FindObjectsByType<FieldMenuPointer>(FindObjectsSortMode.None)
			.Where(f => f.isActiveAndEnabled && (f.GetComponent<CanvasGroup>()?.alpha ?? 1f) > 0f).ToList();
		if (rect == null || showing.Count != 1)
		{
			where = $"{showing.Count} fingers showing, cursor on {HarnessFlows.HoverName()}";
			return false;
		}
		var at = ScreenCentre(showing[0].transform as RectTransform);

		// the row it points at: right of the row's middle, up to 250 px past
		// its right edge, at the row's height.
		var corners = new Vector3[4];
		// GetWorldCorners fills the corners clockwise from bottom-left, so index 0 is the
		// bottom-left and index 2 the top-right.
		rect.GetWorldCorners(corners);
		var cam = Cam(rect);
		var bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
		var topRight = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
		where = $"finger at {at:0}, {name} spans {bottomLeft:0} to {topRight:0}, cursor on {HarnessFlows.HoverName()}";
		// Example: a row spanning x 100..500 and y 200..260 accepts a finger centred at (620,
		// 230), since it is past the midpoint of 300 and within 750. A finger at (800, 230) or
		// (620, 270) fails.
		return at.y >= bottomLeft.y && at.y <= topRight.y
			&& at.x > (bottomLeft.x + topRight.x) / 2f && at.x <= topRight.x + 250f;
	}

	static Vector2 ScreenCentre(RectTransform rect)
	{
		var c = rect.TransformPoint(rect.rect.center);
		return RectTransformUtility.WorldToScreenPoint(Cam(rect), c);
	}

	/// <summary>
	/// Screen-space-overlay canvases need a null camera for WorldToScreenPoint; other render modes
	/// use the root canvas's worldCamera.
	/// </summary>
	static Camera Cam(Component ui)
	{
		var canvas = ui.GetComponentInParent<Canvas>()?.rootCanvas;
		return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
	}

	/// <summary>
	/// It stops as soon as the hover matches, so no key is pressed when the cursor is already on
	/// the row. Only Down is ever pressed, so the target must be reached that way within 12
	/// presses, or the final check fails.
	/// </summary>
	static IEnumerator GoTo(HarnessContext ctx, string row)
	{
		// one row per press, at most 12 presses
		for (int i = 0; i < 12 && HarnessFlows.HoverName() != row; i++)
			yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
		ctx.Check(HarnessFlows.HoverName() == row, "the cursor reaches " + row, HarnessFlows.HoverName());
	}

	/// <summary>
	/// Reads the first TMP_Text named "Value" under the row. A missing row or label yields
	/// "&lt;missing&gt;", so callers' Contains checks fail instead of throwing.
	/// </summary>
	static string Value(string row)
	{
		var value = GameObject.Find(row)?.GetComponentsInChildren<TMP_Text>()
			.FirstOrDefault(t => t.name == "Value");
		return value?.text ?? "<missing>";
	}

	/// <summary>
	/// Only active texts under OptionsScreen are collected. A missing screen yields an empty list,
	/// so Contains returns false.
	/// </summary>
	static List<string> Texts()
	{
		var screen = GameObject.Find("OptionsScreen");
		return (screen == null
			? null
			: screen.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text).ToList())
			?? new List<string>();
	}
}


/// <summary>
/// Every screen transition effect has its own sound and it loads; the fight's
/// pixelate transition plays its sound.
/// </summary>
public static class HarnessTransitionSounds
{
	/// <summary>
	/// A fixed seed, passed to StartNewRun with 0, so each run of this scenario starts from the
	/// same generated run.
	/// </summary>
	const string Seed = "harness-seed-1";

	public static IEnumerator Scenario(HarnessContext ctx)
	{
		yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
		if (!ctx.Passed) yield break;

		var transitions = TransitionManager.Instance;
		if (!ctx.Check(transitions != null, "there is a TransitionManager")) yield break;
		// FindObjectsInactive.Include also picks up effects whose objects are currently disabled,
		// so idle transitions are counted too.
		var effects = Object.FindObjectsByType<ScreenTransitionBase>(FindObjectsInactive.Include,
			FindObjectsSortMode.None).ToList();
		foreach (var effect in effects) TransitionSounds.For(effect);
		// An effect is missing when its sound name, after Normalize, finds nothing in
		// SoundLibrary; the list keeps the type names for the report.
		var missing = effects.Where(e => SoundLibrary.Get(SoundLibrary.Normalize(TransitionSounds.For(e))) == null)
			.Select(e => e.GetType().Name).ToList();
		// Fewer than 5 effects fails even if none is missing.
		ctx.Check(effects.Count >= 5 && missing.Count == 0,
			$"every transition effect's sound loads ({effects.Count} effects)",
			missing.Count == 0 ? null : "missing: " + string.Join(", ", missing));

		// each effect but the slides has its own sound
		var fullScreen = effects.Where(e => !(e is SlideTransitionBase)).ToList();
		// Slides are allowed to share a sound; for the rest, the distinct sound names must equal
		// the effect count. For example, 5 effects with 4 distinct names fails.
		int distinct = fullScreen.Select(e => TransitionSounds.For(e)).Distinct().Count();
		ctx.Check(distinct == fullScreen.Count,
			"each effect (but the slides) has its own sound",
			string.Join(", ", fullScreen.Select(e => e.GetType().Name + "=" + TransitionSounds.For(e))));

		// force the pixelate effect, so entering the first fight plays its sound.
		TransitionManager.ForcedEffect = "PixelateTransition";
		// The finally clears ForcedEffect even when the battle wait fails or breaks early, so
		// later transitions are no longer forced.
		try
		{
			// The mark uses unscaled time, so a paused or slowed timescale during the transition
			// cannot shift it. PlayedSince then only accepts a pixelate sound played after this
			// point.
			float mark = Time.unscaledTime;
			yield return HarnessFlows.EnterFirstBattle(ctx);
			if (!ctx.Passed) yield break;
			yield return ctx.WaitUntil(() => HarnessFlows.PlayedSince(mark, "transition/pixelate"), 15f,
				"the fight's pixelate transition plays its sound");
		}
		finally
		{
			TransitionManager.ForcedEffect = null;
		}
	}
}
