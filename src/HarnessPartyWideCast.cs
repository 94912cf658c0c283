/// <summary>
/// Shares the seed of HarnessPartyWeapons, so both start from the same run.
/// </summary>
public static class HarnessPartyWideCast
{
    private const string Seed = "harness-seed-1";
}
