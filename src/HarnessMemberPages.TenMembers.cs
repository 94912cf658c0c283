/*
 * Runs the member-page walk on a ten-member party where only the first four fight. It opens the
 * leader's Equipment, steps round the fighters with the member keys and the strip, and opens a
 * benched member's card. It then adds the Round Table and checks that the strip grows to five. The
 * local OpenOnLeader assigns the shared menu and entries that Step and the lambdas read, so it
 * runs before any Step. Most stages stop on the first failed check, and the finally block puts
 * back the party and the key item.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The ten-member pass: four of the ten fight, so the strip shows four. A benched member's page has
/// no strip, and the Round Table makes the strip show five.</summary>
public static partial class HarnessMemberPages
{
    /// <summary>Restores the party it was handed, and takes back the Round Table if it added it.</summary>
    static IEnumerator TenMembers(HarnessContext ctx)
    {
        // These are captured before any change, so the finally block can restore the party and
        // remove the Round Table only when this pass added it.
        var expedition = ExpeditionState.Instance;
        var oldParty = expedition.party;
        var hadTable = expedition.HasKeyItem("round_table");
        try
        {
            // The check that follows requires ten members with four fielded, and ends the pass if
            // it gets anything else.
            expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 10);
            // This is the party order that all later checks compare against; indexes are 0-based,
            // while labels and details show index + 1.
            var members = expedition.party.PartyMembers.ToList();
            if (!ctx.Check(members.Count == 10 && expedition.FieldedPartySize == 4,
                "a ten-member party, four of whom fight", $"{members.Count} members, {expedition.FieldedPartySize} fight"))
            {
                yield break;
            }

            // These stay null until OpenOnLeader assigns them. Step and the WaitUntil lambdas
            // capture these variables, so they always read the menu opened most recently.
            FieldMenu menu = null;
            List<FieldMenuPartyEntry> entries = null;
            yield return OpenOnLeader();
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return Step(0, 4, "ten members, the leader");
            if (!ctx.Passed)
            {
                yield break;
            }

            // The strip is only measured on the leader's page. Its result is not gated here and
            // waits for the next ctx.Passed test.
            CheckStripClear(ctx, menu, "ten members, the leader's Equipment");
            yield return ctx.Screenshot("ten_leader");

            // Next Member round the four who fight, back onto the leader.
            var targets = new[] { 1, 2, 3, 0 };
            // Each Next Member press starts where the previous one landed: from 0 they reach 1, 2,
            // 3 and then 0. The last press shows the key wraps within the four who fight and never
            // reaches member 5.
            foreach (var to in targets)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
                yield return Step(to, 4, $"ten members, Next Member to member {to + 1}");
                if (!ctx.Passed)
                {
                    yield break;
                }
            }

            // And the other way from the leader.
            yield return ctx.Press(KeyBindingManager.GameAction.PreviousMember);
            // From index 0, the expected result is index 3, the last fighter, and not index 9, the
            // last of the ten.
            yield return Step(3, 4, "ten members, Previous Member from the leader wraps to the fourth");
            if (!ctx.Passed)
            {
                yield break;
            }

            // This is clicked while index 3 is shown. Expecting index 0 checks that the strip's
            // end wraps the same way as the key.
            HarnessFlows.Click(menu.MemberSwitcher.NextEnd);
            yield return Step(0, 4, "ten members, the strip's next end from the fourth wraps to the leader");
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return BackToMain(ctx, menu);
            if (!ctx.Passed)
            {
                yield break;
            }

            // A benched member's card opens their Equipment, with no strip.
            HarnessFlows.Click(entries[6].gameObject);
            // entries[6] is the seventh card, beyond the four who fight. That makes it a benched
            // member, and entries is known to follow party order.
            yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment
                && menu.selectedEntry == entries[6], 3f, "ten members: member 7's card, on the bench, opens their Equipment");
            if (!ctx.Passed)
            {
                yield break;
            }

            // The wait gives a strip time to appear before its absence is checked.
            yield return ctx.Wait(0.6f);
            ctx.Check(menu.MemberSwitcher == null, "ten members: a benched member's pages have no party strip");
            yield return ctx.Screenshot("ten_bench");

            // And the key leaves the page on the member it showed.
            yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
            // With no strip, the key should change nothing. After the wait, the page and the
            // selected card must both still be on member 7.
            yield return ctx.Wait(0.6f);
            ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Equipment
                && menu.selectedEntry == entries[6], "ten members: Next Member leaves a benched member's page as it is",
                $"{menu.currentState}, member {entries.IndexOf(menu.selectedEntry) + 1}");

            yield return BackToMain(ctx, menu);
            if (!ctx.Passed)
            {
                yield break;
            }

            // The menu is closed before the key item changes. OpenOnLeader then reads menu and
            // entries again from the reopened menu.
            yield return CloseMenu(ctx);
            if (!ctx.Passed)
            {
                yield break;
            }

            // ---- the Round Table seats a fifth ---------------------------------------------------
            ctx.Check(expedition.AddKeyItem("round_table") && expedition.FieldedPartySize == 5,
                "the Round Table seats five", $"{expedition.FieldedPartySize}");
            // Because of the &&, a false return from AddKeyItem fails the check without reading
            // the fielded size.
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return OpenOnLeader();
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return Step(0, 5, "the Round Table, the leader");
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return ctx.Press(KeyBindingManager.GameAction.PreviousMember);
            // With five fielded, Previous Member from index 0 now lands on index 4.
            yield return Step(4, 5, "the Round Table, Previous Member from the leader wraps to the fifth");
            if (!ctx.Passed)
            {
                yield break;
            }

            CheckStripClear(ctx, menu, "the Round Table, the fifth's Equipment");
            yield return ctx.Screenshot("round_table_fifth");

            yield return BackToMain(ctx, menu);
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return CloseMenu(ctx);

            // Each member's place in the party, 1-based.
            string Positions(IEnumerable<PartyMember> shown) =>
                string.Join(", ", shown.Select(m => members.IndexOf(m) + 1));

            // Opens the menu, checks it lists the whole party, and opens the leader's Equipment.
            IEnumerator OpenOnLeader()
            {
                yield return OpenMenu(ctx);
                if (!ctx.Passed)
                {
                    yield break;
                }

                menu = FieldMenu.Instance;
                entries = menu.partyList.GetEntries().ToList();
                // SequenceEqual also compares order, so the cards must follow the party. The
                // failure detail gives each card's 1-based place, and a member not in the party
                // shows as 0 because IndexOf returns -1.
                if (!ctx.Check(entries.Select(e => e.partyMember).SequenceEqual(members), "the menu lists all ten",
                    Positions(entries.Select(e => e.partyMember))))
                {
                    yield break;
                }

                yield return HarnessFlows.OpenMemberPage(ctx, menu, members[0], "Equip", FieldMenu.FieldMenuState.Equipment);
            }

            // One step onto a member, read off the screen it lands on: the page, and the strip's members
            // and lit one.
            IEnumerator Step(int member, int fighters, string label)
            {
                // member indexes both entries and members; this works because OpenOnLeader checked
                // that they line up.
                yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment
                    && menu.selectedEntry == entries[member], 3f, $"{label}: member {member + 1}'s Equipment");
                if (!ctx.Passed)
                {
                    yield break;
                }

                yield return ctx.Wait(0.6f);
                var strip = menu.MemberSwitcher;
                // fighters is how many leading party members the strip must list, in order: 4
                // lists members 1-4, and 5 lists members 1-5.
                ctx.Check(strip != null && strip.Members.SequenceEqual(members.Take(fighters)) && strip.Current == members[member],
                    $"{label}: the strip shows members 1-{fighters}, member {member + 1} lit",
                    strip == null ? "no strip" : $"shows {Positions(strip.Members)}; lit {members.IndexOf(strip.Current) + 1}");
            }
        }
        finally
        {
            // This runs when the coroutine ends normally and also on every yield break above.
            expedition.party = oldParty;
            if (!hadTable && expedition.HasKeyItem("round_table"))
            {
                expedition.RemoveKeyItem("round_table");
            }
        }
    }
}
