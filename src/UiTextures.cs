using UnityEngine;

// How a lua frame shows an image. A bare name tries the pack's images/ folder; a prefixed spec
// reuses what the game already ships for that purpose, so no pack has to duplicate party art.

public static class UiTextures
{
    public static Sprite Resolve(string spec, UiHost host)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        int colon = spec.IndexOf(':');
        // With no colon the whole spec is a pack image name; no host or pack gives null.
        if (colon < 0) return host?.Pack?.LoadSprite(spec, default, false);
        // Only the prefix is case-insensitive; the key after the first colon passes through
        // unchanged and may itself contain colons.
        string kind = spec.Substring(0, colon).ToLowerInvariant();
        string key = spec.Substring(colon + 1);
        switch (kind)
        {
            case "item": return ItemIconLibrary.GetIcon(key);
            // The passive icon is tried first and the active sigil icon is the fallback.
            case "sigil": return SigilIconLibrary.GetPassiveIcon(key) ?? UiGame.ActiveSigilIcon(key);
            case "status": return SigilIconLibrary.GetStatusIcon(key);
            case "portrait":
            {
                var m = UiGame.Member(key);
                // An unknown member gives null rather than falling through to the pack lookup.
                return m == null ? null : PartyPortraits.For(m) ?? PartyArt.IdleSprite(m);
            }
            // The TALL art, not the menu one. A portrait slot is scaled to its own height to keep
            // the body square, and on a menu portrait - which is the landscape card - the narrow
            // sides fell outside the window and the white tuck went through the middle of the mage.
            case "bust":
            {
                var m = UiGame.Member(key);
                return m == null ? null
                    : PartyPortraits.BustFor(m) ?? PartyPortraits.For(m) ?? PartyArt.IdleSprite(m);
            }
            case "idle":
            {
                var m = UiGame.Member(key);
                return m == null ? null : PartyArt.IdleSprite(m);
            }
            // Dismissed characters are enemies in the party spawner, so the idle sprite and both
            // portrait tables have nothing for them. $PlayerSpirits/<Body>.png is the sprite the
            // Spirit Board shows for the same spirit - reusing it means a custom spirit needs no
            // asset of its own, only the file literally named after it.
            case "body": return PartyPortraits.BustForBody(key) ?? PartyPortraits.ForBody(key);
            // Shipped again specially: the chapter's key items name them as "event:<id>".
            case "event": return EventArtLibrary.GetArt(key);
            // The rebound key, as a prompt for instructions that mention one. What the player
            // actually has, on whichever device they used last - a gamepad user is shown the button.
            case "key":
                // The action name is matched case-insensitively; an unknown name gives null.
                return System.Enum.TryParse(key, true, out KeyBindingManager.GameAction act)
                    ? InputIconLibrary.GetIconForAction(act) : null;
            case "pack": return host?.Pack?.LoadSprite(key, default, false);
            // Job hats: one strip per job, one frame per member slot, drawn at the top of the card
            // portrait.
            case "hat": return UiGame.JobHat(key);
            // The enemy itself rather than a picture of it.
            case "enemy": return CollectionLogScreen.GetEnemyIdleSprite(key);
            case "doc": return ArchiveIcons.For(key);
            case "snapshot": return UiGame.Snapshot(key);
            // A map marker by type - what the saves list pulls from when a slot holds no screenshot.
            case "mapicon": return System.Enum.TryParse<Map.NodeType>(key, true, out var mt)
                ? Map.MapIconLibrary.GetIconForType(mt) : null;
        }
        // An unrecognised prefix is treated as a pack image path using the whole spec, colon
        // included.
        return host?.Pack?.LoadSprite(spec, default, false);
    }
}
