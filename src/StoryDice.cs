/*
 * Derives repeatable choices from strings instead of a shared generator. Hash mixes the parts into
 * 32 bits, Roll and Index turn that into a fraction or an index, and Weighted uses both. The same
 * parts always give the same result.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// Stable run-seeded choices that do not consume gameplay's shared RNG.
public static class StoryDice
{
    public static uint Hash(params string[] parts)
    {
        uint hash = 2166136261u;
        foreach (var part in parts)
        {
            foreach (byte b in Encoding.UTF8.GetBytes(part ?? string.Empty))
            {
                hash ^= b;
                hash *= 16777619u;
            }
            // Mixing in a separator after each part makes the split between parts count, not only
            // the joined bytes.
            hash ^= 31u;
            hash *= 16777619u;
        }
        return hash;
    }

    public static float Roll(params string[] parts)
    {
        return (Hash(parts) & 0x00ffffff) / 16777216f;
    }

    public static int Index(int count, params string[] parts)
    {
        return count <= 1 ? 0 : (int)(Hash(parts) % (uint)count);
    }

    public static T Weighted<T>(IReadOnlyList<T> items, Func<T, float> weight, params string[] parts)
        where T : class
    {
        if (items == null || items.Count == 0) return null;
        float total = 0f;
        foreach (var item in items) total += Math.Max(0f, weight(item));
        if (total <= 0f) return items[Index(items.Count, parts)];
        // Weights 1 and 3 with a roll of 0.5 give a point of 2, which drops to 1 and then to -2,
        // choosing the second item.
        float point = Roll(parts) * total;
        foreach (var item in items)
        {
            point -= Math.Max(0f, weight(item));
            if (point < 0f) return item;
        }
        return items[items.Count - 1];
    }
}
