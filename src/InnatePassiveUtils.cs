using System.Linq;

/// <summary>
/// Passives whose data marks them innate belong to every party member: a new member, and the
/// leader of a new run, carry each of them, known and active but not counted as learned. One a rule
/// grants (ruleGranted, as Ascension's Wounded) comes only from its rule.
/// </summary>
public static class InnatePassiveUtils
{
    public static void GrantInnatePassives(PartyMember member)
    {
        if (member == null || GameDatabase.Instance == null) return;
        foreach (PassiveJson passive in GameDatabase.Instance.GetAll<PassiveJson>().Where(p => p.innate && !p.ruleGranted).ToList())
        {
            member.LearnPassive(passive.id);
            member.AllKnownPassives[passive.id].learned = false;
        }
    }
}
