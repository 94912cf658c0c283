using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The built-in SMASH battle HUD: the party as a row of portrait cards along the bottom of the
/// screen, and every foe read out under its own sprite (its HP number, its name, then its charge
/// ring, or the charge as a chip over its head) instead of in the lower foe panel.
///
/// It is chosen like any HUD (<see cref="HudPacks.Smash"/>) and latched when a fight's HUD is
/// built, so flipping the option mid-fight takes effect at the next fight.
/// </summary>
public static class SmashHud
{
    private const string OverHead = "overhead";
    private const string Ring = "ring";

    // Party cards along the bottom.
    private const float CardWidth = 343.5f;
    private const float CardHeight = 120f;
    private const float CardGap = 12f;
    private const float CardMargin = 24f;
    private const float CardPortrait = 96f;
    private const float CardRow = 27f;
    // The bars lean: each row stands this share of its rise further right than the one below.
    private const float CardLean = 0.5f;
    // The bust is taller than the card, its head over the card's top.
    private const float CardBust = 150f;

    // The NEXT bar along the top, its turn chips, and the info box hung just under it.
    private const float NextHeight = 96f;
    private const float NextChip = 220f;
    private const float InfoGap = 12f;

    // The charge ring under a foe, and the chip over its head, in world units.
    private const float RingRadius = 0.025f;
    // A foe's readout under its sprite: its letters' size, and the small gaps between its pieces.
    private const float FoeEm = 0.04f;
    private const float FoeGap = 0.008f;
    private static readonly Color FoeTabColor = new Color32(0x8C, 0x1E, 0x28, 0xFF);
    private const float ChipWidth = 0.22f;
    private const float ChipHeight = 0.05f;
    private const float ChipLift = 0.06f;

    /// <summary>The HP number under a foe's sprite.</summary>
    public static readonly Color FoeHpColor = new Color32(255, 236, 140, 255);

    private static readonly Color CornerColor = new Color32(0x16, 0x16, 0x1E, 0xE6);

    /// <summary>The SMASH HUD is the chosen one (it shows from the next fight on).</summary>
    public static bool Enabled => HudPacks.Chosen == HudPacks.Smash;

    /// <summary>The SMASH HUD is the one in force in this fight.</summary>
    public static bool On { get; private set; }

    public static void SetEnabled(bool enabled)
    {
        HudPacks.SetChosen(enabled ? HudPacks.Smash : HudPacks.Classic);
    }

    /// <summary>Fixes the HUD in force for the fight being built; the SMASH HUD wins over a pack.</summary>
    public static void Latch()
    {
        HudPacks.Latch();
        On = HudPacks.CurrentId == HudPacks.Smash;
    }

    /// <summary>Foes show their charge as a chip over their heads rather than a ring beside their names.</summary>
    public static bool FoeChargeOverHead => ProfileService.SmashFoeCharge == OverHead;

    public static void SetFoeChargeOverHead(bool overHead)
    {
        ProfileService.SetSmashFoeCharge(overHead ? OverHead : Ring);
    }

    /// <summary>
    /// Restyles the fight's panels: the foe panel stands down (foes read out under their
    /// sprites), the party panel becomes the card row along the bottom, the turn list becomes
    /// the NEXT bar along the top with the info box under it.
    /// </summary>
    public static void Apply(Transform screenUI, Transform lowerEnemy, Transform lowerParty,
        Transform commandMenu, Transform commandList, GameObject[] turnEntries)
    {
        if (screenUI?.Find("Left UI") is RectTransform next && next.Find("TurnsList/TurnEntryContainer") is RectTransform chips)
        {
            next.anchorMin = new Vector2(0f, 1f);
            next.anchorMax = next.pivot = new Vector2(1f, 1f);
            next.sizeDelta = new Vector2(-2f * CardMargin, NextHeight);
            next.anchoredPosition = new Vector2(-CardMargin, -CardMargin);
            foreach (LayoutGroup layout in chips.GetComponents<LayoutGroup>())
                Object.DestroyImmediate(layout);
            var row = chips.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 6f;
            row.childControlWidth = row.childControlHeight = row.childForceExpandWidth = row.childForceExpandHeight = false;
            foreach (RectTransform chip in chips)
            {
                chip.sizeDelta = new Vector2(NextChip, chip.sizeDelta.y);
                if (chip.GetComponent<LayoutElement>() is LayoutElement element) element.preferredWidth = NextChip;
            }
        }
        if (screenUI?.Find("Upper UI") is RectTransform upper && upper.Find("InfoBox") is RectTransform info)
        {
            upper.anchoredPosition = new Vector2(upper.anchoredPosition.x, -(CardMargin + NextHeight + InfoGap));
            info.anchorMin = new Vector2(0f, 1f);
            info.anchorMax = new Vector2(1f, 1f);
            info.pivot = new Vector2(0.5f, 1f);
            info.anchoredPosition = Vector2.zero;
            if (info.GetComponent<SmashInfoFit>() == null) info.gameObject.AddComponent<SmashInfoFit>();
        }
        if (lowerEnemy != null)
        {
            // Kept alive, so its rows still carry their bars, but neither drawn nor clicked.
            if (!lowerEnemy.TryGetComponent(out CanvasGroup group)) group = lowerEnemy.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
        }

        if (lowerParty is RectTransform party)
        {
            // The card row hugs the bottom edge, full width; the cards place themselves.
            foreach (LayoutGroup layout in party.GetComponents<LayoutGroup>())
                Object.DestroyImmediate(layout);
            party.anchorMin = new Vector2(0f, 0f);
            party.anchorMax = new Vector2(1f, 0f);
            party.pivot = new Vector2(0.5f, 0f);
            party.sizeDelta = new Vector2(0f, CardHeight + CardMargin);
            party.anchoredPosition = Vector2.zero;
        }

        // Every turn-order row stands on a plate, and every command on a tile that is lit under
        // the cursor.
        if (turnEntries != null)
            foreach (GameObject row in turnEntries)
                if (row != null && row.transform.Find("ContentWrapper") is Transform content)
                    AddPlate(content, "Plate");
        if (commandMenu != null)
        {
            // The commands stand in the lower-right corner, beside the card row.
            if (commandMenu.GetComponent<SmashCommandDock>() == null)
                commandMenu.gameObject.AddComponent<SmashCommandDock>();
            foreach (CommandButton command in commandMenu.GetComponentsInChildren<CommandButton>(true))
                AddPlate(command.transform, "Tile").gameObject.AddComponent<SmashTile>().Command = command;
        }
    }

    /// <summary>A flat dark plate behind the parent's other children, filling it.</summary>
    private static SlantedPlate AddPlate(Transform parent, string name)
    {
        if (parent.Find(name)?.GetComponent<SlantedPlate>() is SlantedPlate existing) return existing;
        SlantedPlate plate = SlantedPlate.AddBehind(parent, name);
        plate.Slant = 0f;
        plate.color = CornerColor;
        plate.raycastTarget = false;
        return plate;
    }

    /// <summary>The point the cursor navigates a command button by: its middle, not its pivot.</summary>
    public static Vector3 CommandNavPosition(RectTransform rect)
    {
        if (rect == null) return Vector3.zero;
        if (!On) return rect.position;
        return rect.TransformPoint(rect.rect.center);
    }

    /// <summary>A corner button in the SMASH look: a dark plate.</summary>
    public static void StyleCorner(Image image)
    {
        if (image == null) return;
        image.sprite = NesWindow.PlateSprite;
        image.type = Image.Type.Sliced;
        image.color = CornerColor;
    }

    /// <summary>A foe's row in the (hidden) foe panel: it takes no clicks, the sprite does.</summary>
    public static void StyleEnemyEntry(GameObject entry, BattleUnit unit)
    {
        if (entry == null) return;
        if (!entry.TryGetComponent(out CanvasGroup group)) group = entry.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        AddPlate(entry.transform, "Plate");
    }

    /// <summary>
    /// One party member's card: its slot in the bottom row (the row ends at the strip's right end,
    /// so each new card stands there and moves the earlier ones a slot left) and its bust.
    /// </summary>
    public static void StylePartyEntry(GameObject entry, BattleUnit unit, int index)
    {
        if (entry == null || !(entry.transform is RectTransform card)) return;
        foreach (Transform other in card.parent)
            if (other != card && other is RectTransform earlier && other.GetComponent<LowerEntryUI>()?.LinkedUnit is BattlePlayer)
                earlier.anchoredPosition -= new Vector2(CardWidth + CardGap, 0f);
        card.anchorMin = card.anchorMax = new Vector2(1f, 0f);
        card.pivot = new Vector2(1f, 0f);
        card.sizeDelta = new Vector2(CardWidth, CardHeight);
        card.anchoredPosition = new Vector2(0f, CardMargin * 0.5f);
        if (entry.GetComponent<LayoutElement>() is LayoutElement element) element.ignoreLayout = true;

        AddPlate(card, "Plate");
        // The card: the portrait at its left, the name and the HP, MP and RP bars stacked beside it.
        Image portrait = entry.transform.Find("Portrait") is Transform found && found.TryGetComponent(out Image image) ? image
            : CodeUIBuilder.CreatePanel(card, "Portrait", Color.white, false, false);
        portrait.preserveAspect = true;
        portrait.raycastTarget = false;
        CodeUIBuilder.Place(portrait.rectTransform, Vector2.zero, Vector2.zero, new Vector2(6f, 2f), new Vector2(CardPortrait, CardBust));
        float x = CardPortrait + 12f, width = CardWidth - x - 8f - 3f * CardRow * CardLean;
        string[] rows = { "Name", "HP", "MP", "RP" };
        for (int i = 0; i < rows.Length; i++)
        {
            Transform row = entry.transform.Find(rows[i]);
            CodeUIBuilder.Place(row as RectTransform, Vector2.zero, Vector2.zero,
                new Vector2(x + (rows.Length - 1 - i) * CardRow * CardLean, CardHeight - 6f - (i + 1) * CardRow), new Vector2(width, CardRow - 4f));
            // A bar's trough, fill and CP fill stand on its Track.
            if (i > 0 && row != null && row.Find("Track") == null)
            {
                RectTransform track = CodeUIBuilder.CreateRect(row, "Track");
                CodeUIBuilder.Stretch(track);
                track.SetAsFirstSibling();
                foreach (string part in new[] { "Container", "CpFill", "Fill" })
                    row.Find(part)?.SetParent(track, false);
            }
        }
        if (portrait != null && unit is BattlePlayer player)
        {
            Sprite art = PartyPortraits.BustFor(player.partyMember) ?? BattleStage.ViewFor(unit)?.GetPortrait(true);
            if (art != null) portrait.sprite = art;
            portrait.enabled = art != null;
        }
    }

    /// <summary>
    /// A foe's own readout under its sprite: the HP bar carries its name, and the charge bar
    /// becomes a ring right of the name, or a chip over the foe's head.
    /// </summary>
    public static void StyleFoeBars(BattleBarWidget hpBars, BattleBarWidget chargeBars)
    {
        if (hpBars?.Text != null)
        {
            hpBars.Text.alignment = TextAlignmentOptions.Left;
            hpBars.Text.gameObject.SetActive(true);
        }
        if (hpBars?.Value != null) hpBars.Value.color = FoeHpColor;
        // The HP reads as a number only: its bar's trough and fill are put away.
        foreach (Transform part in new[] { hpBars?.Fill, hpBars?.Fill?.parent.Find("Container") })
            if (part != null) part.gameObject.SetActive(false);

        Transform bar = chargeBars?.Fill != null ? chargeBars.Fill.parent : null;
        if (bar == null || bar.GetComponent<RingTimer>() != null) return;
        var sortLike = chargeBars.Fill.GetComponent<SpriteRenderer>();
        var at = new GameObject("Ring").transform;
        at.gameObject.layer = bar.gameObject.layer;
        at.SetParent(bar, false);

        BattleActor actor = bar.GetComponentInParent<BattleActor>();
        if (FoeChargeOverHead && actor != null && actor.spriteRenderer != null && actor.spriteRenderer.sprite != null)
        {
            // Over the head: the chip floats just above the sprite's top.
            Bounds body = actor.spriteRenderer.bounds;
            bar.position = new Vector3(body.center.x, body.max.y + ChipLift, bar.position.z);
            RingTimer.AttachChip(bar, at, ChipWidth, ChipHeight, sortLike);
        }
        else if (hpBars?.Text != null && hpBars.Value != null)
        {
            // Under the sprite, one row on a strip: the HP number, the name, then the ring, which
            // stands a line up, level with the intent tab that names what the foe is charging.
            float unit = 1f / Mathf.Abs(bar.lossyScale.x), size = FoeEm * unit * 10f, gap = FoeGap * unit;
            TMP_Text name = hpBars.Text, hp = hpBars.Value;
            name.fontSize = hp.fontSize = size;
            name.alignment = TextAlignmentOptions.Center;
            name.rectTransform.localPosition = Vector3.zero;
            name.ForceMeshUpdate();
            Bounds nb = name.textBounds;
            hp.alignment = TextAlignmentOptions.Right;
            hp.rectTransform.localPosition = new Vector3(nb.min.x - gap - hp.rectTransform.rect.width * 0.5f, 0f, 0f);
            float hpWidth = hp.GetPreferredValues(Mathf.CeilToInt(actor?.Unit?.MaxHP ?? 0f).ToString()).x;
            float radius = RingRadius * unit / 1.12f, tabHalf = size * 0.8f * 0.1f * 0.575f;
            Vector3 ring = new Vector3(nb.max.x + gap * 0.5f + radius * 1.12f, nb.max.y + gap * 1.5f + tabHalf, 0f);
            bar.position = name.transform.TransformPoint(ring);
            var row = RingTimer.AttachRing(bar, at, radius, sortLike);
            Vector2 plateMin = at.InverseTransformPoint(name.transform.TransformPoint(new Vector3(nb.min.x - 2f * gap - hpWidth, nb.min.y - gap * 0.5f, 0f)));
            Vector2 plateMax = at.InverseTransformPoint(name.transform.TransformPoint(new Vector3(nb.max.x + gap * 0.5f, nb.max.y + gap * 0.5f, 0f)));
            row.Plate = Rect.MinMaxRect(plateMin.x, plateMin.y, plateMax.x, plateMax.y);

            // The intent tab: a white copy of the bar's own caption, which stands down.
            var tab = new GameObject("Intent", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            tab.gameObject.layer = bar.gameObject.layer;
            tab.rectTransform.SetParent(bar, false);
            tab.rectTransform.sizeDelta = new Vector2(0.9f, 0.12f);
            tab.rectTransform.localPosition = new Vector3(-radius * 1.12f - 0.45f, 0f, 0f);
            tab.fontSize = size * 0.8f;
            tab.alignment = TextAlignmentOptions.Right;
            tab.textWrappingMode = TextWrappingModes.NoWrap;
            tab.color = Color.white;
            row.Caption = tab;
            row.TabColor = FoeTabColor;
            if (chargeBars.Text != null) chargeBars.Text.enabled = false;
            if (chargeBars.Value != null) chargeBars.Value.fontSize = size * 0.8f;
            var readout = bar.parent.gameObject.AddComponent<SmashFoeRow>();
            readout.Bind(actor?.Unit, bar.gameObject, chargeBars.Text, tab);

            // The see-through copy of the charge bar carries a copy of the ring, at half strength
            // and over every body.
            Transform copy = bar.parent.Find(bar.name + "Ghost/Bar");
            var copyRenderer = copy?.GetComponentInChildren<Renderer>(true);
            if (copy != null && copy.Find("Ring") == null)
            {
                var ghost = new GameObject("Ring");
                ghost.layer = copy.gameObject.layer;
                ghost.transform.SetParent(copy, false);
                ghost.AddComponent<MeshFilter>().sharedMesh = at.GetComponent<MeshFilter>().sharedMesh;
                var ghostRenderer = ghost.AddComponent<MeshRenderer>();
                ghostRenderer.sharedMaterial = at.GetComponent<MeshRenderer>().sharedMaterial;
                ghostRenderer.sortingLayerID = at.GetComponent<MeshRenderer>().sortingLayerID;
                ghostRenderer.sortingOrder = copyRenderer != null ? copyRenderer.sortingOrder : at.GetComponent<MeshRenderer>().sortingOrder;
                if (ghostRenderer.material != null) ghostRenderer.material.color = new Color(1f, 1f, 1f, UnderBarGhost.Alpha);
            }
        }
        else
            RingTimer.AttachRing(bar, at, RingRadius, sortLike);
        if (chargeBars.Value != null)
        {
            // The countdown stands in the middle of its ring (or chip).
            chargeBars.Value.transform.position = at.position;
            chargeBars.Value.gameObject.SetActive(true);
        }
    }
}
