using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// A member's lifetime epithet record: the ids she's earned, which one she's standing behind, 
/// and a scratchpad of counters.
/// </summary>
[Serializable]
public class MemberEpithets
{
    /// <summary> Ids earned.</summary>
    public List<string> earned = new List<string>();

    /// <summary> The pinned epithet id.</summary>
    public string pinned;

    /// <summary> Counter storage a quest or event can consult. </summary>
    public Dictionary<string, int> counts = new Dictionary<string, int>();

    /// <summary> Ids this member has earned this battle, in order earned.
    /// Runtime only. </summary>
    [NonSerialized][JsonIgnore]
    public List<string> newThisFight = new List<string>();

    /// <summary> Whether 'id' is currently earned.</summary>
    public bool Has(string id) => earned.Contains(id);

    /// <summary> Counter 'key', or 0 if never set. </summary>
    public int Count(string key) => counts != null && counts.TryGetValue(key, out int v) ? v : 0;

    /// <summary> Add 'amount' to counter 'key' and return the new total. </summary>
    public int Add(string key, int amount = 1)
    {
        // The dictionary can be null after deserialization, so it is rebuilt on first write.
        if (counts == null) counts = new Dictionary<string, int>();
        // Adding to an unset key starts from 0, so Add("x", 3) on a new key stores 3; a negative
        // amount can drive the count below zero.
        int v = Count(key) + amount;
        counts[key] = v;
        return v;
    }

    /// <summary> Replace counter 'key' with 'value' outright (for counters that record a
    /// minimum rather than accumulate).</summary>
    public void Set(string key, int value)
    {
        // Unlike Add, this overwrites without reading the old value, so an unset key simply takes
        // 'value'.
        if (counts == null) counts = new Dictionary<string, int>();
        counts[key] = value;
    }

    /// <summary> A copy of this record with its own lists and dictionaries.</summary>
    public MemberEpithets Clone() => new MemberEpithets
    {
        earned = new List<string>(earned ?? new List<string>()),
        pinned = pinned,
        counts = new Dictionary<string, int>(counts ?? new Dictionary<string, int>())
    };
}
