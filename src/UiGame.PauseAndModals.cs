/*
 * Exposes the level-up, sigil-pick, pause and combat-log panels to Lua packs as tables of
 * delegates, and keeps a downscaled copy of the screen for the pause background. Each Open method
 * stores a session object in a static field, opens a host screen, and subscribes to the screen's
 * Closed event so that the field is cleared only if it still holds that same session. The API
 * delegates read the static session on every call instead of capturing it, so they act on
 * whichever session is currently open. Finishing a level-up or sigil pick clears the session first
 * and then calls PostVictoryFlow. The combat log groups BattleLog entries into pages and maps
 * colored names to tooltip specs through a name lookup that is built once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using UnityEngine;

// Pausa + menus modais das packs. A pausa agrupa os comandos que as packs podem chamar
// ("ui_pause"), o menu de level-up, a escolha de sigilo e o pause snapshot que a pack
// desenha como fundo.
public static partial class UiGame
{
	// Fills a tooltip from a spec string; false when the spec resolves to nothing.
	public static bool FillTooltip(UiTooltip tip, string spec)
	{
		// Describe resolves the spec. When it returns null, the tooltip is left as it was and the
		// method returns false.
		Info info = Describe(spec, null);
		if (info == null) return false;
		// Without a title the old lines are cleared so nothing from a previous spec remains. Lines
		// are then added in a fixed order: subtitle, the Lines list, Text, Note.
		if (!string.IsNullOrEmpty(info.Title)) tip.SetText(info.Title, info.TitleColor);
		else tip.ClearLines();
		if (!string.IsNullOrEmpty(info.Subtitle)) tip.AddLine(info.Subtitle, null, "tooltipNote");
		foreach (string line in info.Lines) tip.AddLine(line, null, "tooltipText");
		if (!string.IsNullOrEmpty(info.Text)) tip.AddLine(info.Text, null, "tooltipText");
		if (!string.IsNullOrEmpty(info.Note)) tip.AddLine(info.Note, null, "tooltipNote");
		return true;
	}

	/// <summary>
	/// In agent mode this is false whatever the host reports.
	/// </summary>
	public static bool PackReplaces(string id) => !AgentMode.Active && UiHost.Replaces(id);

	// True while a level-up or sigil-pick panel is open.
	public static bool VictoryScreenUp =>
		levelUps?.Screen != null || sigilPick?.Screen != null;

	/// <summary>
	/// Only RGB is written and alpha is dropped, so pure red becomes "#FF0000".
	/// </summary>
	static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

	// --- Level-up ---------

	// One window for the victory members with unspent stat points; the session walks
	// through them in order. False = no host or nothing to show.
	public static bool OpenLevelUps(List<PartyMember> members, Transform owner)
	{
		UiHost host = UiHost.Current;
		if (host == null || members == null || members.Count == 0) return false;
		// Any earlier session is closed before the new one is stored.
		CloseLevelUps();
		levelUps = new LevelUpSession();
		levelUps.Members.AddRange(members);
		levelUps.Current = 0;
		// The first member is highlighted before the screen opens.
		BattleController.Instance?.HighlightLevelUp(levelUps.Shown);
		levelUps.Screen = host.OpenScreen("levelup", owner, 500);
		// If the host cannot open the screen, the half-built session is discarded.
		if (levelUps.Screen == null) { levelUps = null; return false; }
		// The Closed handler compares against this captured session, so a late Closed event from
		// an older screen cannot clear a newer session.
		var session = levelUps;
		levelUps.Screen.Closed += () => { if (levelUps == session) levelUps = null; };
		return true;
	}

	static void CloseLevelUps()
	{
		// The field is cleared before Close runs. The Closed handler therefore finds nothing to
		// clear, and any API call made during closing sees no session.
		var screen = levelUps?.Screen;
		levelUps = null;
		if (screen != null) screen.Close();
	}

	/// <summary>
	/// Spend, Continue, Pick and Reroll refuse to act while the pause menu blocks battle input.
	/// </summary>
	static bool InputHeld => BattlePauseMenu.BlocksBattleInput;

	/// <summary>
	/// Lua sees 1-based slots, while Current stays a 0-based index into Members.
	/// </summary>
	static Table LevelUpApi(Script s)
	{
		return new Table(s)
		{
			["Members"] = (Func<Table>)(() =>
			{
				var ms = levelUps?.Members ?? new List<PartyMember>();
				int slot = 0;
				return Rows(s, ms, m =>
				{
					// The counter goes up once for each row the callback builds. With three
					// members and Current 1, the rows get slots 1, 2 and 3, and only slot 2 is
					// marked current.
					int idx = ++slot;
					var t = MemberTable(s, m, IndexOf(m));
					t["slot"] = idx;
					t["points"] = m.UnspentStatPoints;
					t["current"] = levelUps != null && idx - 1 == levelUps.Current;
					return t;
				});
			}),
			["Current"] = (Func<int>)(() => levelUps != null ? levelUps.Current + 1 : 0),
			["Member"] = (Func<DynValue>)(() =>
			{
				var m = levelUps?.Shown;
				if (m == null) return DynValue.Nil;
				var t = MemberTable(s, m, IndexOf(m));
				t["slot"] = levelUps.Current + 1;
				t["points"] = m.UnspentStatPoints;
				return DynValue.NewTable(t);
			}),
			["Show"] = (Func<int, bool>)(slot =>
			{
				// Rejects an out-of-range slot and re-selecting the shown member, returning false
				// without a sound.
				if (levelUps == null || slot < 1 || slot > levelUps.Members.Count || slot - 1 == levelUps.Current) return false;
				levelUps.Current = slot - 1;
				BattleController.Instance?.HighlightLevelUp(levelUps.Shown);
				UiSounds.Cursor();
				return true;
			}),
			["Points"] = (Func<int>)(() => levelUps?.Shown?.UnspentStatPoints ?? 0),
			["Preview"] = (Func<string, DynValue>)(stat =>
			{
				var m = levelUps?.Shown;
				// The stat key is lowercased. The result is nil when no member is shown or the
				// stat is empty.
				return m != null && !string.IsNullOrEmpty(stat) ? DynValue.NewTable(StatPreview(s, m, stat.ToLowerInvariant())) : DynValue.Nil;
			}),
			["Spend"] = (Func<string, bool>)(stat =>
			{
				var m = levelUps?.Shown;
				// Every early rejection plays the error sound. If PartyRules then refuses the
				// stat, false is returned with no sound.
				if (m == null || InputHeld || string.IsNullOrEmpty(stat) || m.UnspentStatPoints <= 0) { UiSounds.Error(); return false; }
				bool ok = PartyRules.SpendStatPoint(m, stat.ToLowerInvariant());
				if (ok) UiSounds.Confirm();
				return ok;
			}),
			["Continue"] = (Func<DynValue>)(() =>
			{
				var session = levelUps;
				var m = session?.Shown;
				// Continue only proceeds once the shown member has spent every point.
				if (m == null || InputHeld || m.UnspentStatPoints > 0) { UiSounds.Error(); return DynValue.False; }
				int next = -1;
				// Searches forward and wraps around. With 3 members and Current 2, k=1 gives j=0,
				// so member 0 is chosen if it has points. The last step, k=Count, lands back on
				// the current member, which has no points by this point.
				for (int k = 1; k <= session.Members.Count && next < 0; k++)
				{
					int j = (session.Current + k) % session.Members.Count;
					if (session.Members[j].UnspentStatPoints > 0) next = j;
				}
				UiSounds.Confirm();
				if (next >= 0)
				{
					session.Current = next;
					BattleController.Instance?.HighlightLevelUp(session.Shown);
					return DynValue.NewString("next");
				}
				// When no member has points left, the window closes and the battle's victory flow
				// continues, returning "done".
				CloseLevelUps();
				BattleController.Instance?.PostVictoryFlow();
				return DynValue.NewString("done");
			}),
			["Done"] = (Func<bool>)(() => levelUps == null || levelUps.Members.All(m => m.UnspentStatPoints <= 0)),
		};
	}

	// Clones the member with one more point in the stat and compares. While points remain,
	// core.onStatUp sees the member and the clone.
	static Table StatPreview(Script s, PartyMember target, string key)
	{
		// Checked before anything else. The core.onStatUp hook runs only while points remain;
		// otherwise the preview is display only.
		bool spending = target.UnspentStatPoints > 0;
		var clone = new PartyMember();
		target.CopyTo(clone);
		// Only the clone gets the extra point, so the target is left unchanged.
		clone.SetBaseStat(key, clone.GetBaseStat(key) + 1f);
		clone.RecalculateDerivedStats();
		if (spending)
		{
			// When no Lua environment, core table or onStatUp function exists, the hook is
			// skipped.
			var main = LuaEnvironment.Instance?.CoreScript;
			var hook = main?.Globals.Get("core").Table?.Get("onStatUp");
			if (hook != null && hook.Type == DataType.Function)
				main.Call(hook, new PartyMemberLua(target), new PartyMemberLua(clone), DynValue.NewString(key));
		}
		var t = new Table(s);
		t["stat"] = key;
		t["spend"] = spending;
		t["value"] = target.GetBaseStat(key);
		t["after"] = clone.GetBaseStat(key);
		t["text"] = FormatNumber(target.GetBaseStat(key));
		t["afterText"] = FormatNumber(clone.GetBaseStat(key));
		// Vitals and derived stats are compared between the real member and the clone.
		Vitals(s, t, target, clone);
		t["derived"] = DerivedDelta(s, clone, target);
		return t;
	}

	static void Vitals(Script s, Table e, PartyMember now, PartyMember after)
	{
		// Current HP rounds up and current MP rounds down, while max values round to nearest. For
		// example, HP 12.2 shows as 13 and MP 4.9 shows as 4.
		e["hp"] = Mathf.CeilToInt(now.CurrHP);
		e["maxHp"] = Mathf.RoundToInt(now.GetFinalStat("maxhp"));
		e["mp"] = Mathf.FloorToInt(now.CurrMP);
		e["maxMp"] = Mathf.RoundToInt(now.GetFinalStat("maxmp"));
		e["hpAfter"] = Mathf.CeilToInt(after.CurrHP);
		e["maxHpAfter"] = Mathf.RoundToInt(after.GetFinalStat("maxhp"));
		e["mpAfter"] = Mathf.FloorToInt(after.CurrMP);
		e["maxMpAfter"] = Mathf.RoundToInt(after.GetFinalStat("maxmp"));
	}

	static Table DerivedDelta(Script s, PartyMember after, PartyMember before)
	{
		// Both members are re-derived before their final stats are read.
		after.RecalculateDerivedStats();
		before.RecalculateDerivedStats();
		var t = new Table(s);
		int i = 1;
		// Only stats flagged for the status screen are listed, sorted by long name or else display
		// name.
		foreach (var stat in GameDatabase.Instance.DerivedStatDb.All.Where(x => x.showOnStatusScreen)
			.OrderBy(x => x.longName ?? x.displayName))
		{
			string key = stat.id.ToLowerInvariant();
			float value = after.GetFinalStat(key);
			float old = before.GetFinalStat(key);
			// A value counts as hidden when it is about equal to the stat's hideValue or to zero.
			// A row is skipped only when both the old and new values are hidden, so a stat that
			// appears or vanishes still gets a row.
			bool hidden = Mathf.Approximately(value, stat.hideValue) || Mathf.Approximately(value, 0f);
			bool hiddenOld = Mathf.Approximately(old, stat.hideValue) || Mathf.Approximately(old, 0f);
			if (hidden && hiddenOld) continue;
			var row = StatTable(s, key, stat.shortName ?? stat.displayName,
				stat.longName ?? stat.displayName, old, old);
			// After-values and the changed and up flags are added next to the values StatTable
			// fills in.
			row["after"] = value;
			row["afterText"] = FormatNumber(value);
			row["changed"] = !Mathf.Approximately(value, old);
			row["up"] = value > old;
			// Rows are numbered from 1 with no gaps, even when stats are skipped.
			t[i] = row;
			i++;
		}
		return t;
	}

	// --- Sigil improvement pick --------------------------------

	// The sigil-pick modal: the offered ids for one member. [Pick] learns the sigil,
	// closes, and hands off to the victory flow.
	public static bool OpenSigilPick(PartyMember member, List<string> ids, int jobLevel, Transform owner)
	{
		UiHost host = UiHost.Current;
		// A null member, null list or empty list opens nothing.
		if (host == null || member == null || ids == null || ids.Count == 0) return false;
		CloseSigilPick();
		// The ids are copied, so later changes to the caller's list do not reach the session.
		sigilPick = new SigilPickSession { Member = member, Ids = new List<string>(ids), JobLevel = jobLevel };
		sigilPick.Screen = host.OpenScreen("sigilpick", owner, 500);
		if (sigilPick.Screen == null) { sigilPick = null; return false; }
		var session = sigilPick;
		// Uses the same captured-session guard as the level-up window.
		sigilPick.Screen.Closed += () => { if (sigilPick == session) sigilPick = null; };
		return true;
	}

	static void CloseSigilPick()
	{
		var screen = sigilPick?.Screen;
		// Clears the field before Close, for the same reason as CloseLevelUps.
		sigilPick = null;
		if (screen != null) screen.Close();
	}

	static Table SigilPickApi(Script s)
	{
		return new Table(s)
		{
			["Member"] = (Func<DynValue>)(() =>
			{
				var m = sigilPick?.Member;
				if (m == null) return DynValue.Nil;
				var t = MemberTable(s, m, IndexOf(m));
				// The starting level is clamped at 0. JobLevel 1 gives 0 to 1, and JobLevel 0
				// gives 0 to 0.
				t["jobLevelFrom"] = Mathf.Max(0, sigilPick.JobLevel - 1);
				t["jobLevelTo"] = sigilPick.JobLevel;
				return DynValue.NewTable(t);
			}),
			["Choices"] = (Func<Table>)(() =>
			{
				var session = sigilPick;
				int i = 0;
				// An index is given only to ids for which ChoiceTable returns a table, counting up
				// from 1.
				return Rows(s, session?.Ids ?? new List<string>(), id =>
				{
					var t = ChoiceTable(s, session.Member, id);
					if (t != null) t["index"] = ++i;
					return t;
				});
			}),
			["Preview"] = (Func<int, DynValue>)(i =>
			{
				var session = sigilPick;
				// i is the 1-based position in Ids; anything out of range gives nil.
				if (session == null || i < 1 || i > session.Ids.Count) return DynValue.Nil;
				// Clone the member, learn the passive once (actions change nothing), re-derive, measure.
				var member = session.Member;
				var clone = new PartyMember();
				member.CopyTo(clone);
				string id = session.Ids[i - 1];
				if (GameDatabase.Instance.GetAction(id) == null) clone.LearnPassive(id);
				clone.RecalculateDerivedStats();
				var e = new Table(s);
				// The real member is compared against the clone, the same way StatPreview does it.
				Vitals(s, e, member, clone);
				e["derived"] = DerivedDelta(s, clone, member);
				return DynValue.NewTable(e);
			}),
			["Pick"] = (Func<int, bool>)(i =>
			{
				var session = sigilPick;
				if (session == null || InputHeld || i < 1 || i > session.Ids.Count) return false;
				string id = session.Ids[i - 1];
				// An id known to the action database is learned as an active; any other id is
				// learned as a passive.
				if (GameDatabase.Instance.GetAction(id) != null) session.Member.LearnActive(id); else session.Member.LearnPassive(id);
				UiSounds.Confirm();
				// The session is closed before PostVictoryFlow so that the flow sees no open pick.
				CloseSigilPick();
				BattleController.Instance?.PostVictoryFlow();
				return true;
			}),
			["Rerolls"] = (Func<int>)(() => ExpeditionState.Instance?.GetCounter("sigil_reroll_charges") ?? 0),
			["Reroll"] = (Func<bool>)(() =>
			{
				var session = sigilPick;
				var state = ExpeditionState.Instance;
				// The reroll charge is taken before new sigils are rolled.
				if (session == null || state == null || InputHeld || !state.TryConsumeCounter("sigil_reroll_charges")) { UiSounds.Error(); return false; }
				// A missing job or job header gives an empty list.
				var ids = session.Member.currentJob?.GetHeader()?.GetRandomSigils(session.Member) ?? new List<string>();
				UiSounds.Confirm();
				// When the roll is empty, the charge has already been used and the confirm sound
				// has played, but the offered ids stay the same.
				if (ids.Count == 0) return false;
				session.Ids = ids;
				return true;
			}),
		};
	}

	// One sigil choice for the improvement panel: description with the keyword glossary
	// folded in, the pass/spell/skill fill+text colors, and cost/charge for actions
	// (passives keep the neutral fallbacks).
	static Table ChoiceTable(Script s, PartyMember member, string id)
	{
		// An id that SigilTable cannot resolve yields no row.
		var t = SigilTable(s, id);
		if (t == null) return null;
		var db = GameDatabase.Instance;
		var colors = MasterSettings.Instance?.colorSettings;
		var action = db.GetAction(id);
		// These neutral defaults are what passives keep, because only actions overwrite them.
		t["cost"] = 0;
		t["costType"] = "";
		t["costText"] = "";
		t["charge"] = 0;
		t["chargeText"] = "";
		string raw;
		if (action != null)
		{
			var inst = ActionInstance.FromAbility(action, member);
			// The description comes from the Lua override applied to a live action instance. When
			// no instance can be built, the JSON description is used.
			raw = inst != null ? LuaJsonOverrides.GetDescription(action, new ActionLua(inst)) : action.Json.description;
			if (inst != null)
			{
				float cost = inst.GetCost();
				if (cost > 0f)
				{
					bool hp = inst.CostType() == ResourceType.HP;
					// An HP cost keeps its fraction, while an MP cost is floored. For a cost of
					// 7.6 as MP, the values become 7 and "7 MP".
					t["cost"] = hp ? cost : Mathf.Floor(cost);
					t["costType"] = hp ? "HP" : "MP";
					t["costText"] = (hp ? FormatNumber(cost) : Mathf.FloorToInt(cost).ToString()) + (hp ? " HP" : " MP");
				}
				int charge = LuaCombatRules.GetChargeDisplay(member, inst);
				t["charge"] = charge;
				// A charge of 3 shows as "3s", and a charge of 0 shows as an empty string.
				t["chargeText"] = charge > 0 ? charge + "s" : "";
			}
			// Any action that is not a Skill uses the spell colors.
			bool skill = action.Type == ActionType.Skill;
			if (colors != null)
			{
				t["fill"] = Hex(skill ? colors.skillBarColor : colors.spellBarColor);
				t["color"] = Hex(skill ? colors.skillTextColor : colors.spellTextColor);
			}
		}
		else
		{
			// Passives are described through a new PassiveInstance holding only the id.
			raw = LuaJsonOverrides.GetDescription(db.GetPassive(id), new PassiveLua(new PassiveInstance { passiveId = id }));
			if (colors != null)
			{
				t["fill"] = Hex(colors.passiveFillColor);
				t["color"] = Hex(colors.passiveTextColor);
			}
		}
		t["job"] = JobOf(id) ?? "";
		// Annotate returns the annotated text and fills the keyword list. Each keyword becomes a
		// term table, numbered from 1.
		string annotated = KeywordGlossary.Annotate(raw ?? "", out var keywords);
		t["description"] = annotated ?? "";
		var terms = new Table(s);
		int k = 1;
		foreach (var kw in keywords ?? new List<KeywordGlossary.Keyword>())
		{
			var term = new Table(s);
			term["id"] = kw.id ?? "";
			term["name"] = kw.name ?? "";
			term["text"] = KeywordGlossary.Highlight(kw.Definition ?? "");
			terms[k++] = term;
		}
		t["keywords"] = terms;
		return t;
	}

	// --- Pause menu ------------------------------------------

	static Table PauseApi(Script s)
	{
		// Every command goes through BattlePauseMenu; with no instance, checks return false and
		// Resume does nothing.
		return new Table(s)
		{
			["Commands"] = (Func<Table>)(() => Rows(s, PauseCommands, id => new Table(s)
			{
				["id"] = id,
				["available"] = BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.PackAvailable(id),
			})),
			["Available"] = (Func<string, bool>)(id => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.PackAvailable(id)),
			["Do"] = (Func<string, bool>)(id => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.PackDo(id)),
			["Resume"] = (Action)(() => BattlePauseMenu.Instance?.PackDo("resume")),
			["InBattle"] = (Func<bool>)(() => BattleController.Instance != null && BattleController.Instance.battleInProgress),
		};
	}

	// Copies the screen into a 640x360 sprite that packs can show behind the pause menu.
	public static void KeepPauseSnapshot(RenderTexture screen)
	{
		// Any exception is logged as a warning, and the previous snapshot is kept.
		if (screen == null) return;
		try
		{
			// The temporary 640x360 target has no depth buffer, and Blit scales the full screen
			// into it.
			var tmp = RenderTexture.GetTemporary(640, 360, 0, RenderTextureFormat.ARGB32);
			// Unity render textures store bottom-left first; PNGs/displays use top-left.
			if (SystemInfo.graphicsUVStartsAtTop)
				Graphics.Blit(screen, tmp, new Vector2(1f, -1f), new Vector2(0f, 1f));
			else
				Graphics.Blit(screen, tmp);
			// ReadPixels reads from the active render texture, so the previous active one is saved
			// here and restored afterwards.
			var prev = RenderTexture.active;
			RenderTexture.active = tmp;
			// The texture of the existing sprite is reused; only the first capture creates a
			// texture.
			var tex = pauseSnapshot != null ? pauseSnapshot.texture : null;
			if (tex == null)
			{
				tex = new Texture2D(640, 360, TextureFormat.RGB24, false);
				tex.filterMode = FilterMode.Bilinear;
				tex.wrapMode = TextureWrapMode.Clamp;
				tex.hideFlags = HideFlags.DontSave;
			}
			tex.ReadPixels(new Rect(0, 0, 640, 360), 0, 0);
			// Apply uploads the pixels just read to the GPU copy.
			tex.Apply();
			RenderTexture.active = prev;
			RenderTexture.ReleaseTemporary(tmp);
			// The sprite is created once, and later captures only overwrite its texture.
			if (pauseSnapshot == null)
			{
				pauseSnapshot = Sprite.Create(tex, new Rect(0, 0, 640, 360), new Vector2(0.5f, 0.5f));
				pauseSnapshot.hideFlags = HideFlags.DontSave;
			}
		}
		catch (System.Exception e) { Debug.LogWarning("[UiGame] pause snapshot: " + e.Message); }
	}

	/// <summary>
	/// "pause" is the only id that returns a sprite.
	/// </summary>
	public static Sprite Snapshot(string id) => id == "pause" ? pauseSnapshot : null;

	// --- Combat log component ---------------------------------

	static Table CombatLogApi(Script s)
	{
		// Summary uses the last entry's time as the battle's length, with 0 and empty text when
		// the log is empty.
		return new Table(s)
		{
			["Summary"] = (Func<Table>)(() => new Table(s)
			{
				["events"] = BattleLog.Entries.Count,
				["seconds"] = BattleLog.Entries.Count > 0 ? BattleLog.Entries[BattleLog.Entries.Count - 1].Time : 0f,
				["secondsText"] = BattleLog.Entries.Count > 0 ? BattleLog.Seconds(BattleLog.Entries[BattleLog.Entries.Count - 1].Time) : "",
			}),
			// Combat-log "pages": one entry per turn/battle/time step, each carrying its own lines.
			["Moments"] = (Func<Table>)(() => Moments(s)),
			["Colors"] = (Func<Table>)(() => new Table(s)
			{
				["party"] = LogPartyColor, ["enemy"] = LogEnemyColor, ["action"] = LogActionColor,
				["status"] = LogStatusColor, ["passive"] = LogPassiveColor,
				["damage"] = "#FFFFFF", ["heal"] = "#8FF08F", ["mp"] = "#8FB0FF",
				["heading"] = "#A8A8A0", ["time"] = "#7A7A74",
			}),
			["Close"] = (Action)(() => BattlePauseMenu.Instance?.PackCloseLog()),
		};
	}

	static Table Moments(Script s)
	{
		var t = new Table(s);
		var entries = BattleLog.Entries;
		var names = LogNames();
		Table moment = null, lines = null;
		int n = 0, ln = 0;
		// NaN makes the first non-page entry open a page even at time 0.
		float last = float.NaN;
		// Turn and battle entries open their own page; other entries join the current page
		// unless their time has moved on, which opens a new "time" page.
		void Begin(string kind, string title, float time)
		{
			moment = new Table(s); lines = new Table(s); ln = 0;
			moment["kind"] = kind; moment["title"] = title ?? "";
			// The plain version removes every markup match found by Tags.
			moment["plain"] = Tags.Replace(title ?? "", "");
			moment["time"] = time; moment["seconds"] = BattleLog.Seconds(time);
			moment["side"] = ""; moment["portrait"] = ""; moment["tooltip"] = "";
			// A leading colored name marks the page's combatant: report its side and resolve
			// party members to their portrait and tooltip keys.
			var nm = string.IsNullOrEmpty(title) ? null : ColoredName.Match(title);
			if (nm != null && nm.Success && nm.Index == 0)
			{
				// The captured color is uppercased before it is compared with the log color
				// constants.
				string p = nm.Groups[1].Value.ToUpperInvariant();
				moment["side"] = p == LogPartyColor ? "party" : p == LogEnemyColor ? "enemy" : "";
				if (p == LogPartyColor)
				{
					// Names are matched ordinally, and the first member with that name is used.
					PartyMember mb = Members.FirstOrDefault(o => string.Equals(o.Name, nm.Groups[2].Value, System.StringComparison.Ordinal));
					if (mb != null) { moment["portrait"] = "portrait:" + IndexOf(mb); moment["tooltip"] = "member:" + IndexOf(mb); }
				}
			}
			moment["lines"] = lines;
			// Pages are numbered from 1, and last moves to the time of the new page.
			t[++n] = moment; last = time;
		}
		foreach (var e in entries)
		{
			if (e.Kind == BattleLog.Kind.Turn || e.Kind == BattleLog.Kind.Battle)
			{
				Begin(e.Kind == BattleLog.Kind.Turn ? "turn" : "battle", e.Text, e.Time);
				continue;
			}
			// The 0.001 margin groups near-equal times. Entries at 2.0 and 2.0005 share a page,
			// while 2.01 opens a new one. An entry at a turn page's own time joins that turn page.
			if (moment == null || float.IsNaN(last) || e.Time > last + 0.001f) Begin("time", "", e.Time);
			var line = new Table(s);
			line["text"] = e.Text ?? ""; line["plain"] = Tags.Replace(e.Text ?? "", "");
			// Indent depth is capped at 6.
			line["depth"] = Mathf.Min(e.Depth, 6);
			line["kind"] = e.Kind.ToString().ToLowerInvariant();
			line["tooltip"] = LineTooltip(e.Text, names);
			lines[++ln] = line;
		}
		return t;
	}

	// Hover tooltip for one line, derived from its colored name spans: status names win,
	// then action names, then passive names.
	static string LineTooltip(string text, Dictionary<string, string> names)
	{
		if (string.IsNullOrEmpty(text)) return "";
		string result = null;
		// 9 is a sentinel above every real priority, and lower wins. Because equal priorities are
		// skipped, the first span found at a given priority is kept.
		int pri = 9;
		foreach (Match m in ColoredName.Matches(text))
		{
			string c = m.Groups[1].Value.ToUpperInvariant();
			int p = c == LogStatusColor ? 0 : c == LogActionColor ? 1 : c == LogPassiveColor ? 2 : 9;
			if (p >= pri) continue;
			string prefix = p == 0 ? "status:" : "named:";
			// The name is trimmed, and the lookup ignores case through the dictionary's comparer.
			if (names.TryGetValue(prefix + m.Groups[2].Value.Trim(), out var spec))
			{
				result = spec; pri = p;
			}
		}
		return result ?? "";
	}

	static Dictionary<string, string> LogNames()
	{
		// The cache is set only after a full build. With no database, an empty uncached lookup is
		// returned and the build is tried again on the next call.
		if (logNames != null) return logNames;
		var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
		void Add(string prefix, string name, string spec)
		{
			// The first entry for a key wins. For "named:" keys, action names come before passive
			// names, and passive names before consumable names.
			if (!string.IsNullOrEmpty(name) && !d.ContainsKey(prefix + name)) d[prefix + name] = spec;
		}
		var db = GameDatabase.Instance;
		if (db == null) return d;
		foreach (var h in db.StatusDb.All) Add("status:", h.Json?.displayName, "status:" + h.Id);
		foreach (var h in db.ActionDb.All) Add("named:", h.Json?.displayName, "sigil:" + h.Id);
		foreach (var h in db.PassiveDb.All) Add("named:", h.Json?.displayName, "sigil:" + h.Id);
		foreach (var h in db.ConsumableDb.All) Add("named:", h.Json?.displayName, "item:" + h.Id);
		logNames = d;
		return d;
	}
}
