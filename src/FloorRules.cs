/*
 * Loads floor rules from floor_rules.json into a static list and answers which rule covers a given
 * floor number. Initialize must run before GetRulesForFloor; until then, or when loading yields no
 * rules, lookups return null.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public static class FloorRules
{
    public class Rule {
        public int min_floor = 1;
        public int max_floor = int.MaxValue;
        public string room_pool = string.Empty;
        public string fight_pool = string.Empty;
        public string exit_pool = string.Empty;
        public int[] exit_range = new int[2] {1,1};
        public int num_fights;
        public int[] room_range = new int[2] {3,3};
        public string spawn_room = string.Empty;
    }

    private static List<Rule> Rules = new List<Rule>();

    public static void Initialize()
    {
        string path = Path.Combine(Application.dataPath, "StreamingAssets/Data/floor_rules.json");
        if (!File.Exists(path))
        {
            Debug.LogError($"[FloorRules] Missing floor_rules.json at path: {path}");
            // A missing file returns early and leaves any previously loaded rules untouched.
            return;
        }

        string json = File.ReadAllText(path);

        // A null result or a missing "floors" array leaves an empty list, which replaces all
        // earlier rules.
        Rules = JsonConvert.DeserializeObject<RuleWrapper>(json)?.floors ?? new List<Rule>();
    }

    public static Rule GetRulesForFloor(int floorNumber) {
        // The first rule in file order wins, so with ranges 1–5 and 3–10, floor 4 gets the 1–5
        // rule.
        foreach (Rule rule in Rules) {
            if (floorNumber >= rule.min_floor && floorNumber <= rule.max_floor){
                return rule;
            }
        }
        // A floor outside every range falls back to the first rule rather than failing.
        if (Rules.Count > 0){
            return Rules[0];
        }
        return null;
    }

    private class RuleWrapper
    {
        public List<Rule> floors = new List<Rule>();
    }
}
