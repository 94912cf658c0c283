using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// look_at: what do my options do, tried for real on copies of the fight?
/// Every pair (action+target, or an item) is played out on its own copy of the battle from the same state,
/// and the result reports what each one does.
/// </summary>
public static class AgentLookahead
{
    /// <summary>
    /// Each pair is played on its own battle copy, so this caps how many copies one request can
    /// build.
    /// </summary>
    public const int MaxChoices = 32;   // pairs in one look
    public const int MaxSamples = 16;
    public const int MaxDepth = 8;

    public static System.Collections.IEnumerator Run(AgentDecision decision, JObject request, Action<JObject> done)
    {
        var battle = BattleController.Instance;
        if (battle == null)
        {
            done(Error("no fight under way"));
            yield break;
        }
        var choices = new List<BattleLookahead.Choice>();
        // Returns an error message or null; on an error the callback still fires once, then the
        // coroutine ends.
        string bad = ParseChoices(decision, request, choices);
        if (bad != null)
        {
            done(Error(bad));
            yield break;
        }
        var settings = new BattleLookahead.Settings
        {
            Samples = Mathf.Clamp(Int(request["samples"]) ?? 1, 1, MaxSamples),
            TrueSeed = request["true_seed"]?.Type == JTokenType.Boolean && (bool)request["true_seed"],
            Depth = Mathf.Clamp(Int(request["depth"]) ?? 0, 0, MaxDepth),
            Verify = request["verify"]?.Type == JTokenType.Boolean && (bool)request["verify"],
        };
        // Only a positive max_frames replaces the default in Settings; zero, negative or
        // unparsable values leave it alone.
        if (Int(request["max_frames"]) is int f && f > 0) settings.MaxFrames = f;
        JObject result = null;
        // Result stays null if the lookahead never calls back, which the next line turns into an
        // error.
        yield return BattleLookahead.Run(battle, choices, settings, r => result = r);
        done(result ?? Error("the lookahead gave no result"));
    }

    /// pairs: [option, target] pairs, or {"option", "target"} objects. options is the shorthand: each
    /// option plays on its own with no target. option (with target) names a single one.
    static string ParseChoices(AgentDecision d, JObject request, List<BattleLookahead.Choice> choices)
    {
        var options = new List<(string opt, int? targetId)>();
        // Precedence is pairs, then options, then option; only the first present key is read.
        if (request["pairs"] is JArray pairs)
        {
            foreach (var p in pairs)
            {
                // A one-element array is an option with no target; elements beyond the second are
                // ignored.
                if (p is JArray a && a.Count >= 1)
                    options.Add((a[0].ToString(), a.Count > 1 ? Int(a[1]) : null));
                else if (p is JObject o && o["option"] != null)
                    options.Add((o["option"].ToString(), Int(o["target"])));
                else
                    return "each pair is [option, target] or {\"option\": ..., \"target\": ...}";
            }
        }
        else if (request["options"] is JArray os)
            foreach (var o in os) options.Add((o.ToString(), null));
        else if (request["option"] != null)
            options.Add((request["option"].ToString(), Int(request["target"])));
        if (options.Count == 0)
            return "lookahead needs \"pairs\" ([[option, target], ...]) or \"options\"";
        // Checked before option lookup, so an oversized request fails without resolving any
        // option.
        if (options.Count > MaxChoices)
            return "at most " + MaxChoices + " pairs per lookahead";
        foreach (var (opt, targetId) in options)
        {
            AgentOption o = d.Find(opt);
            if (o == null) return "no option '" + opt + "' at this battle decision";
            if (o.Disabled) return "option " + o.Id + " (" + o.Label + ") is unavailable: " + o.Reason;
            var c = new BattleLookahead.Choice { Id = o.Id, TargetId = targetId };
            // Only actions and inventory items can be replayed on a copy; any other payload kind
            // is refused.
            if (o.Payload is ActionInstance ai) c.Action = ai;
            else if (o.Payload is InventorySlot i) c.Item = i;
            else return "option " + o.Id + " (" + o.Label + ") can't be tried ahead";
            choices.Add(c);
        }
        return null;
    }

    static int? Int(JToken t)
    {
        if (t == null) return null;
        if (t.Type == JTokenType.Integer) return (int)t;
        // Floats truncate toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
        if (t.Type == JTokenType.Float) return (int)(double)t;
        // Numeric strings are accepted too, so "3" and 3 both give 3; anything else counts as
        // absent.
        if (t.Type == JTokenType.String && int.TryParse((string)t, out int i)) return i;
        return null;
    }

    static JObject Error(string error) => new JObject { ["ok"] = false, ["error"] = error };
}
