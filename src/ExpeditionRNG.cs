using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The run's seeded random streams. Each stream draws its own sequence from the run seed, so a
/// draw on one stream never shifts another: adding a visual flourish cannot change the loot.
/// A draw is a pure function of (seed, stream, call index), so the whole state of every stream is
/// its call count. That is what a save stores (GetCallIndices / RestoreCallIndices) and what
/// BattleFork snapshots through the static fields below.
/// </summary>
public static class ExpeditionRNG
{
    public enum RNGType
    {
        General,
        Combat,
        CombatHit,
        CombatCrit,
        Loot,
        Map,
        Room,
        Formation,
        Event,
        Job,
        Recruit,
        Name,
        Personality,
        Backstory,
        Sigil,
        Visual,
    }

    /// <summary>Raised after every stream draw with the stream and the call index it used.
    /// Keyed draws (KeyedInt, DeriveSeed) belong to no stream and raise nothing.</summary>
    public static event Action<RNGType, long> Drawn;

    static readonly int StreamCount = Enum.GetValues(typeof(RNGType)).Length;

    static string seed = string.Empty;
    // Per stream: how many draws it has made since Initialize.
    static readonly long[] callIndices = new long[StreamCount];
    // Per stream: the hash of the seed and the stream's name, the base every draw is mixed from.
    static readonly ulong[] streamKeys = StreamKeys(string.Empty);

    public static string Seed => seed;

    /// <summary>Seeds every stream and rewinds them all to their first draw.</summary>
    public static void Initialize(string newSeed)
    {
        SetSeedKeepingCounts(newSeed);
        Array.Clear(callIndices, 0, callIndices.Length);
    }

    /// <summary>Reseeds the streams but leaves each stream's call count where it is, so draws
    /// continue from the same positions of the new seed's sequences.</summary>
    public static void SetSeedKeepingCounts(string newSeed)
    {
        seed = newSeed ?? string.Empty;
        var keys = StreamKeys(seed);
        Array.Copy(keys, streamKeys, keys.Length);
    }

    /// <summary>A copy of every stream's call count, keyed by stream name.</summary>
    public static Dictionary<string, long> GetCallIndices()
    {
        var indices = new Dictionary<string, long>();
        for (int i = 0; i < StreamCount; i++)
            indices[((RNGType)i).ToString()] = callIndices[i];
        return indices;
    }

    /// <summary>Puts the streams back at saved call counts. Streams missing from the saved set
    /// start from their first draw; names that are no longer streams are ignored.</summary>
    public static void RestoreCallIndices(Dictionary<string, long> indices)
    {
        Array.Clear(callIndices, 0, callIndices.Length);
        foreach (var pair in indices)
            if (Enum.TryParse(pair.Key, out RNGType type))
                callIndices[(int)type] = pair.Value;
    }

    /// <summary>An int in [min, max), max exclusive. An empty range returns min, still
    /// spending the draw.</summary>
    public static int NextInt(RNGType type, int min, int max)
    {
        ulong bits = Draw(type);
        if (max <= min) return min;
        return (int)(min + (long)(bits % (ulong)((long)max - min)));
    }

    /// <summary>A float in [0, 1).</summary>
    public static float NextFloat(RNGType type)
    {
        return ToUnit(Draw(type));
    }

    /// <summary>A float in [0, 1) from the General stream.</summary>
    public static float NextFloat()
    {
        return NextFloat(RNGType.General);
    }

    /// <summary>True with the given probability. Always spends one draw, even for a certain or
    /// impossible chance, so the stream's later draws do not depend on the odds.</summary>
    public static bool Chance(RNGType type, float probability)
    {
        return NextFloat(type) < probability;
    }

    /// <summary>Chance on the General stream.</summary>
    public static bool Chance(float probability)
    {
        return Chance(RNGType.General, probability);
    }

    /// <summary>An int in [min, max) fixed by the seed and the key alone: no stream moves, so the
    /// same key gives the same number however much else has been drawn.</summary>
    public static int KeyedInt(string keySeed, string key, int min, int max)
    {
        if (max <= min) return min;
        ulong bits = Mix(Hash((keySeed ?? string.Empty) + "|" + key));
        return (int)(min + (long)(bits % (ulong)((long)max - min)));
    }

    /// <summary>A 32-bit seed for a System.Random or Unity's Random, derived from the run seed and
    /// a key, without moving any stream.</summary>
    public static int DeriveSeed(string keySeed, string key)
    {
        return unchecked((int)Mix(Hash((keySeed ?? string.Empty) + "|" + key)));
    }

    static ulong Draw(RNGType type)
    {
        int stream = (int)type;
        long index = callIndices[stream]++;
        ulong bits = Mix(unchecked(streamKeys[stream] + (ulong)index * 0x9E3779B97F4A7C15UL));
        Drawn?.Invoke(type, index);
        return bits;
    }

    static ulong[] StreamKeys(string forSeed)
    {
        var keys = new ulong[StreamCount];
        for (int i = 0; i < StreamCount; i++)
            keys[i] = Hash(forSeed + "|" + ((RNGType)i).ToString());
        return keys;
    }

    /// <summary>FNV-1a over the UTF-8 bytes: stable across runs and platforms, unlike
    /// string.GetHashCode.</summary>
    static ulong Hash(string text)
    {
        ulong hash = 14695981039346656037UL;
        foreach (byte b in Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            hash = unchecked(hash * 1099511628211UL);
        }
        return hash;
    }

    /// <summary>SplitMix64's finalizer: spreads neighbouring inputs over the whole range.</summary>
    static ulong Mix(ulong z)
    {
        unchecked
        {
            z += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    // The top 24 bits, so every value is exactly representable and 1 is never reached.
    static float ToUnit(ulong bits) => (bits >> 40) * (1f / (1 << 24));
}
