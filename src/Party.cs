/*
 * Serializable wrapper holding the party's member list.
 */
using System.Collections.Generic;

[System.Serializable]
public class Party
{
    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public List<PartyMember> PartyMembers;
}
