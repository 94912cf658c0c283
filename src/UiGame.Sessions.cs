/*
 * Holds the plain data that screens and scripts share: an Info card that copies itself into a
 * MoonSharp table, and several session and spoils records that only store fields. A separate
 * component calls UiGame.PollInspect on a timer of about 0.15 seconds of unscaled time.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

public static partial class UiGame
{
    /// <summary>
    /// One screen card as plain data the interpreter can show: the host fills it in and the screen only paints it.
    /// </summary>
    public sealed partial class Info
    {
        public string Title = "";
        public string Subtitle = "";
        public string Icon = "";
        public readonly List<string> Lines = new List<string>();
        public string Text = "";
        /// <summary>A fine-print footer under whatever else the screen showed.</summary>
        public string Note = "";

        /// <summary>
        /// Builds a new table on every call, so later edits to this Info do not reach a table
        /// already handed out.
        /// </summary>
        public Table ToTable(Script s)
        {
            Table t = new Table(s);
            t["title"] = Title;
            t["subtitle"] = Subtitle;
            t["icon"] = Icon;
            // With no color set, the key holds an empty string; otherwise it holds "#" plus six
            // hex digits (RRGGBB), since ToHtmlStringRGB drops alpha.
            t["color"] = TitleColor.HasValue ? "#" + ColorUtility.ToHtmlStringRGB(TitleColor.Value) : "";
            Table lines = new Table(s);
            // Lua sequences start at 1, so Lines[0] goes to lines[1], and so on, which lets # and
            // ipairs see every entry.
            for (int i = 0; i < Lines.Count; i++) lines[i + 1] = Lines[i];
            t["lines"] = lines;
            t["text"] = Text;
            t["note"] = Note;
            return t;
        }
    }

    sealed class LevelUpSession
    {
        public int Current;
        public UiScreen Screen;

        public PartyMember Shown
        {
            get
            {
                // Out-of-range indexes such as -1, or Current equal to Members.Count, give null
                // instead of throwing.
                if (Current < 0 || Current >= Members.Count) return null;
                return Members[Current];
            }
        }

        public readonly List<PartyMember> Members = new List<PartyMember>();
    }

    sealed class SigilPickSession
    {
        public PartyMember Member;
        public int JobLevel;
        public UiScreen Screen;
        public List<string> Ids = new List<string>();
    }

    sealed class RunEndSession
    {
        public RunSummaryReport Report;
        public Action OnRetrySeed;
        public Action OnNewRun;
        public Action OnMainMenu;
        public Transform Owner;
        public UiScreen Screen;
        public UiScreen Reveal;
        public float OpenedAt;
        public bool ActionTaken;
        public bool RevealShown;
    }

    sealed class PagesRunner : MonoBehaviour
    {
    }

    sealed class InspectSession
    {
        public BattleUnit Unit;
        public UiScreen Screen;
        public string Key;
        public bool SawFight;
    }

    public sealed class Spoils
    {
        public int Exp;
        public int Jp;
        public int Gold;
        public readonly List<(PartyMember, int, int, int, ProgressMath.LevelProgress, int, ProgressMath.LevelProgress, string)> Members =
            new List<(PartyMember, int, int, int, ProgressMath.LevelProgress, int, ProgressMath.LevelProgress, string)>();
        public readonly List<(string, string, bool, bool)> Loot = new List<(string, string, bool, bool)>();
        public readonly HashSet<int> Taken = new HashSet<int>();
    }
}

public sealed class UiInspectWatch : MonoBehaviour
{
    float next;
    void Update()
    {
        // Unscaled time keeps polling running while Time.timeScale is 0. Because next starts at 0,
        // the first Update polls at once.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.15f;
        UiGame.PollInspect();
    }
}
