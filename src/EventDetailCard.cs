/*
 * Builds a dark detail panel and fills it to describe a focused event choice: a party member, one
 * of their jobs, a sigil, a list of items, or plain text. Create assembles the panel once and
 * returns it inactive: a masked window, a hidden top edge, and a padded content column whose
 * height comes from a vertical layout and a size fitter. Show picks a composer from the entry's
 * fields. Each composer calls Begin, which destroys the old rows and activates the card, and then
 * appends rows through the Add helpers. Text added through AddText passes through the keyword
 * glossary, which gathers terms into cardKeywords; Show then hands at most five of them to a
 * keyword box stack attached beside the card. FitToContent and ContentHeight let callers size the
 * card after it is composed.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EventDetailCard : MonoBehaviour
{
    /// <summary>
    /// Inset of the content column from the card's sides and top; ContentHeight and the grid width
    /// sums also count it twice.
    /// </summary>
    private const float Padding = 30f;
    private const float Spacing = 8f;
    /// <summary>
    /// Starting height of the top edge. AddSigilGrid subtracts this value from the free height even
    /// after UsePlainTopEdge thins the edge to RimWidth.
    /// </summary>
    private const float AccentHeight = 4f;
    private const float RimWidth = 2f;
    /// <summary>
    /// Default grid row height, and the ceiling for named sigil rows; MinNamedRowHeight is the
    /// floor below which AddSigilGrid drops the names.
    /// </summary>
    private const float GridRowHeight = 34f;
    private const float MinNamedRowHeight = 27f;
    /// <summary>
    /// Range searched for icon-only sigil cells, stepping down one unit at a time from the maximum.
    /// </summary>
    private const float MinIconCell = 18f;
    private const float MaxIconCell = 44f;

    /// <summary>
    /// Translucent white used for the top edge at creation and again by UsePlainTopEdge.
    /// </summary>
    private static readonly Color Rim = new Color(1f, 1f, 1f, 0.16f);
    private static readonly Color DimText = new Color(0.72f, 0.72f, 0.76f, 1);
    private static readonly Color BodyText = new Color(0.90f, 0.90f, 0.92f, 1);
    /// <summary>
    /// Orange used for personality names, and for passive names when no ColorSettings are loaded.
    /// </summary>
    private static readonly Color PassiveName = new Color(1f, 0.647f, 0f, 1);
    private RectTransform rect;
    private RectTransform content;
    private Image accent;
    /// <summary>
    /// Set by UsePlainTopEdge; while true, Begin leaves the edge colour alone.
    /// </summary>
    private bool plainTopEdge;
    private TMP_FontAsset font;
    private KeywordBoxStack keywordBoxes;
    /// <summary>
    /// Kept so that a keyword stack created after AvoidForKeywords was called still gets the
    /// sibling registered.
    /// </summary>
    private System.Func<RectTransform> avoidRect;

    /// <summary>
    /// Null when MasterSettings has no instance; every colour helper below falls back to a fixed
    /// colour in that case.
    /// </summary>
    private static ColorSettings Colors => MasterSettings.Instance != null ? MasterSettings.Instance.colorSettings : null;

    public static EventDetailCard Create(Transform parent, TMP_FontAsset font)
    {
        ColorSettings colors = Colors;
        // The backdrop alpha is forced to 0.97 even when the colour comes from settings.
        Color backdrop = colors != null ? colors.bottomMenuColor : new Color(0.08f, 0.08f, 0.10f, 1f);
        backdrop.a = 0.97f;

        Image window = CodeUIBuilder.CreatePanel(parent, "Detail Card", backdrop, false, true);
        EventDetailCard card = window.gameObject.AddComponent<EventDetailCard>();
        card.rect = window.rectTransform;
        card.font = font != null ? font : CodeUIBuilder.DefaultFont;
        // Clips rows that run past the window, for example a capped height from FitToContent or an
        // icon grid that could not fit.
        window.gameObject.AddComponent<RectMask2D>();
        NesWindow.Restyle(window, 0f);
        // The edge stretches across the top with its pivot on the top edge and is 4 units tall. It
        // stays disabled here and nothing in this class enables it, so callers turn it on through
        // TopEdge.
        card.accent = AddEdge(card.rect, "Accent", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
            new Vector2(0, AccentHeight), Rim);
        card.accent.enabled = false;

        card.content = CodeUIBuilder.CreateRect(card.rect, "Content");
        card.content.anchorMin = new Vector2(0, 1);
        card.content.anchorMax = new Vector2(1, 1);
        card.content.pivot = new Vector2(0.5f, 1);
        // The content hangs from the card's top, Padding down and Padding in from each side
        // (sizeDelta -60 wide); its height is left to the fitter.
        card.content.anchoredPosition = new Vector2(0, -Padding);
        card.content.sizeDelta = new Vector2(-Padding * 2f, 0);

        // Children fill the width and keep their own preferred heights, 8 apart. The fitter then
        // sets the content height to that total, which ContentHeight reads.
        VerticalLayoutGroup layout = card.content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = Spacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fitter = card.content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Starts hidden; Begin is what activates it.
        window.gameObject.SetActive(false);
        return card;
    }

    public RectTransform Rect => rect;

    /// <summary>Top border image, for callers that retint it to the focused name's elemental colour.</summary>
    public Image TopEdge => accent;

    /// <summary>Use the plain rim instead of tinting the edge by whatever is being shown.</summary>
    public void UsePlainTopEdge()
    {
        plainTopEdge = true;
        accent.color = Rim;
        // Shrinks the edge to RimWidth (2) so it reads as a thin border rather than an accent bar.
        accent.rectTransform.sizeDelta = new Vector2(0, RimWidth);
    }

    /// <summary>
    /// Glossary terms gathered while composing, in first-seen order without duplicates; Show clears
    /// the list before each compose.
    /// </summary>
    private readonly List<KeywordGlossary.Keyword> cardKeywords = new List<KeywordGlossary.Keyword>();

    public void Show(EventScreenController.ChoiceEntryData entry)
    {
        // A null entry or one without detail hides the card instead of composing it.
        if (entry == null || !entry.HasDetail) { Hide(); return; }
        cardKeywords.Clear();
        // Dispatch order: a unit with a job id shows the job, a unit alone shows the unit, then a
        // sigil id, then a non-empty item list, and anything else becomes plain text.
        if (entry.Unit != null && !string.IsNullOrEmpty(entry.JobId)) ShowJob(entry.Unit, entry.JobId);
        else if (entry.Unit != null) ShowUnit(entry.Unit);
        else if (!string.IsNullOrEmpty(entry.SigilId)) ShowSigil(entry.SigilId, entry.SigilLearner, entry.Description);
        else if (entry.ItemIds != null && entry.ItemIds.Count > 0) ShowItems(entry.ItemIds, entry.Description);
        else ShowText(entry.Description);
        // Runs after the composer so the stack sees every keyword the AddText calls gathered.
        ShowKeywordBoxes();
    }

    /// <summary>Draws the boxes once — Show re-runs on every focus change, and each new set would stack again.</summary>
    private void ShowKeywordBoxes()
    {
        if (keywordBoxes == null)
        {
            // Created lazily on the first Show, attached to the card's rect with its sides listed
            // in the order shown. The null-conditional covers Attach returning no stack.
            keywordBoxes = KeywordBoxStack.Attach(rect, null, 0f, 24f,
                KeywordBoxStack.Side.Below, KeywordBoxStack.Side.Left, KeywordBoxStack.Side.Above)?.WithFont(font);
            // Uses the key "options", the same key as AvoidForKeywords, so a later call replaces
            // this entry rather than adding a second one.
            if (keywordBoxes != null && avoidRect != null) keywordBoxes.SetAvoid("options", avoidRect);
        }
        // Only the first five collected terms are passed on.
        keywordBoxes?.Show(cardKeywords.Take(5).ToList());
    }

    /// <summary>Let the stack around this card keep clear of a sibling card, rather than popping underneath it.</summary>
    public void AvoidForKeywords(System.Func<RectTransform> rect)
    {
        avoidRect = rect;
        // Applied at once when the stack already exists; otherwise the stored delegate is picked
        // up when ShowKeywordBoxes creates the stack.
        keywordBoxes?.SetAvoid("options", rect);
    }

    /// <summary>Rewrites a card line to style its glossary terms, collecting the terms into the card's keyword stack.</summary>
    private string WithKeywords(string text)
    {
        // Annotate returns the styled text and the terms it found. The Contains check keeps a term
        // found on several lines to one entry.
        string styled = KeywordGlossary.Annotate(text, out List<KeywordGlossary.Keyword> found);
        foreach (KeywordGlossary.Keyword keyword in found)
            if (!cardKeywords.Contains(keyword)) cardKeywords.Add(keyword);
        return styled;
    }

    /// <summary>Shrinks the card to its content height around the current anchor.</summary>
    public void FitToContent()
    {
        // Taking the minimum means this only ever shrinks the card. Example: card 800 tall,
        // content preferred 400, so 400 + 60 = 460 and the card becomes 460 tall.
        float height = Mathf.Min(rect.rect.height, ContentHeight());
        // Collapses the vertical anchors onto the top anchor so the card hangs from that line at a
        // fixed height. With sizeDelta.x at 0, the width equals whatever the horizontal anchors
        // span.
        rect.anchorMin = new Vector2(rect.anchorMin.x, rect.anchorMax.y);
        rect.pivot = new Vector2(0.5f, 1);
        rect.sizeDelta = new Vector2(0, height);
        rect.anchoredPosition = Vector2.zero;
    }

    /// <summary>Height the content asks for, including the padding above and below it.</summary>
    public float ContentHeight()
    {
        // A forced rebuild makes the preferred height include rows added this frame, before the
        // normal layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        // Adds the top inset plus an equal margin below.
        return LayoutUtility.GetPreferredHeight(content) + Padding * 2f;
    }

    public void Hide()
    {
        // Hides the keyword stack, destroys the rows and deactivates the card, so the next Begin
        // starts empty.
        keywordBoxes?.Hide();
        Clear();
        gameObject.SetActive(false);
    }

    // --- composers -------------------------------------------------------

    public void ShowUnit(PartyMember member)
    {
        Begin(Gold());
        ColorSettings colors = Colors;

        // A 116-tall header holding a 110 square portrait on the left, centred vertically;
        // AddImage disables it when there is no sprite.
        RectTransform head = AddFixedRow(116);
        Image portraitImage = AddImage(head, "Portrait", Portrait(member), Color.white,
            new Vector2(0, 0.5f), Vector2.zero, new Vector2(110, 110));
        portraitImage.preserveAspect = true;
        // Portrait falls back to the idle sprite, so only a real portrait counts as art and gets
        // the frame.
        bool hasArt = portraitImage.enabled && PartyPortraits.For(member) != null;
        PartyPortraits.SetFramed(portraitImage, hasArt);
        // Text starts at 140 after a real portrait, 126 after an idle sprite, and at 0 when
        // nothing is drawn.
        float textLeft = portraitImage.enabled ? (hasArt ? 110f + Padding : 96f + Padding) : 0f;

        // The three header lines sit at tops 0, 50 and 84; the last one is 28 tall and ends at
        // 112, inside the 116 row.
        AddAnchoredText(head, "Name", member.Name, 40, Color.white, textLeft, 0, 46);
        JobInstance job = member.currentJob;
        string progress = $"Lv {member.Level}";
        // The job name follows the level, and the job level is added in the dim colour as a
        // rich-text tag.
        if (job != null) progress += $"  {job.GetDisplayName()}  <color=#{Hex(DimText)}>Job Lv {job.jobLevel}</color>";
        if (!member.isAlive) progress += "  <color=#FF5555>KO</color>";
        AddAnchoredText(head, "Job", progress, 26, BodyText, textLeft, 50, 32);

        // Personality directly under Level and Job, so you can see how the character reads.
        string personalityName = member.Personality?.GetHeader()?.Json.displayName;
        if (!string.IsNullOrEmpty(personalityName))
            AddAnchoredText(head, "Personality", personalityName, 22, PassiveName, textLeft, 84, 28);

        // Current HP against the final maxhp stat. Settings colours are used when present,
        // otherwise the fixed fallbacks.
        AddBar("HP", member.CurrHP, member.GetFinalStat("maxhp"),
            colors != null ? colors.hpBarColor : new Color(0.3f, 0.8f, 0.3f),
            colors != null ? colors.hpTextColor : Color.white);
        AddBar("MP", member.CurrMP, member.GetFinalStat("maxmp"),
            colors != null ? colors.mpBarColor : new Color(0.3f, 0.5f, 1f),
            colors != null ? colors.mpTextColor : Color.white);

        string statsTitle = "STATS";
        // The suffix appears only while unassigned points remain.
        if (member.UnspentStatPoints > 0)
            statsTitle += $"  <color=#66FF66>+{member.UnspentStatPoints} to assign</color>";
        AddSection(statsTitle);
        RectTransform stats = AddGrid(3);
        // One cell per core stat in database order, three per row. The id is lowercased to query
        // GetFinalStat, the value is rounded, and shortName is preferred over displayName.
        foreach (CoreStatJson stat in GameDatabase.Instance.CoreStatDb.All)
        {
            int value = Mathf.RoundToInt(member.GetFinalStat(stat.id.ToLowerInvariant()));
            AddGridText(stats, $"<color=#{Hex(DimText)}>{stat.shortName ?? stat.displayName}</color>  {value}",
                Color.white);
        }

        // The six slots in fixed order. Empty ids and ids that resolve to no item are dropped, so
        // the grid lists only real items.
        List<ItemJson> gear = new[] { member.Mainhand, member.Offhand, member.Chest, member.Helmet, member.RelicA, member.RelicB }
            .Where(id => !string.IsNullOrEmpty(id)).Select(id => GameDatabase.Instance.Get<ItemJson>(id)).Where(item => item != null).ToList();
        AddSection("EQUIPMENT");
        if (gear.Count == 0) AddText("Nothing equipped", 22, DimText);
        else
        {
            RectTransform equipment = AddGrid(2);
            foreach (ItemJson item in gear)
                AddGridIconText(equipment, ItemIconLibrary.GetIcon(item.iconId), Color.white, item.displayName, Color.white);
        }

        List<(Sprite Icon, Color IconColor, string Name, Color NameColor)> learned = new List<(Sprite, Color, string, Color)>();
        foreach (ActionMember action in member.GetAllLearnedActions())
        {
            // Skips temporary actions, actions whose source is not an ActionHeader, and actions
            // hidden from the action screen.
            if (action.isTemporary) continue;
            ActionHeader header = action.Source as ActionHeader;
            if (header == null || header.Json.hideFromActionScreen) continue;
            learned.Add((SigilIcon(action.actionId, header), SigilIconColor(header),
                header.Json.displayName, SigilNameColor(header)));
        }
        foreach (PassiveInstance passive in member.GetAllLearnedPassives())
        {
            PassiveHeader header = passive.GetHeader();
            // Only active passives with a header that is not hidden are listed, after all the
            // actions.
            if (!passive.isActive || header == null || header.Json.hidden) continue;
            learned.Add((SigilIconLibrary.GetPassiveIcon(passive.passiveId),
                PassiveIconColor(), header.Json.displayName, PassiveTextColor()));
        }

        AddSection("SIGILS");
        if (learned.Count == 0) AddText("No sigils learned", 22, DimText);
        else AddSigilGrid(learned, 3);
    }

    public void ShowJob(PartyMember member, string jobId)
    {
        // The id is lowercased before lookup; an unknown job falls back to the plain unit card.
        JobJson job = GameDatabase.Instance.GetJob(jobId?.ToLowerInvariant());
        if (job == null) { ShowUnit(member); return; }

        Begin(Gold());

        RectTransform head = AddFixedRow(140);
        bool hasPortrait = PartyPortraits.For(member) != null;
        // Without a portrait, the member's idle sprite for this job is drawn instead.
        Sprite image = hasPortrait ? PartyPortraits.For(member) : PartyArt.IdleSprite(member, job.id);
        Image picture = AddImage(head, "Portrait", image, Color.white, new Vector2(0, 0.5f), Vector2.zero, new Vector2(136, 136));
        picture.preserveAspect = true;
        PartyPortraits.SetFramed(picture, picture.enabled && hasPortrait);
        // 136 for the picture plus a 16 gap.
        float textLeft = picture.enabled ? 152f : 0;

        AddAnchoredText(head, "Name", job.displayName, 44, Gold(), textLeft, 14, 50);
        AddAnchoredText(head, "Who", $"{member.Name}, Lv {member.Level}", 26, BodyText, textLeft, 70, 32);

        AddDivider();
        if (!string.IsNullOrEmpty(job.description)) AddText(job.description, 28, BodyText);

        var gear = new List<string>();
        // Allowed weapon subtypes first, then tags, each capitalised and joined with commas.
        if (job.allowedSubTypes != null) gear.AddRange(job.allowedSubTypes.Select(Capitalize));
        if (job.allowedTags != null) gear.AddRange(job.allowedTags.Select(Capitalize));
        if (gear.Count > 0)
        {
            AddSection("EQUIPMENT");
            AddText(string.Join(", ", gear), 24, BodyText);
        }

        // The job's actives then passives, lowercased, filtered to sigils available this run, and
        // deduplicated.
        List<string> required = (job.actives ?? new List<string>()).Concat(job.passives ?? new List<string>())
            .Select(id => id.ToLowerInvariant())
            .Where(MetaProgression.IsSigilAvailableThisRun)
            .Distinct()
            .ToList();
        // Because && binds tighter than ||, a sigil counts as known if it is a learned,
        // non-temporary action, or else a learned passive.
        bool known(string id) => member.AllKnownActions.TryGetValue(id, out ActionMember action) && action.learned && !action.isTemporary
            || member.AllKnownPassives.TryGetValue(id, out PassiveInstance passive) && passive.learned;
        int have = required.Count(known);
        // Example: 6 required sigils, 4 of them known, gives "4 known, 2 to learn".
        AddSection($"SIGILS  <color=#{Hex(DimText)}>{have} known, {required.Count - have} to learn</color>");

        var sigils = new List<(Sprite Icon, Color IconColor, string Name, Color NameColor)>();
        // true sorts above false, so known sigils come first; LINQ ordering is stable, so each
        // group keeps the job's order.
        foreach (string id in required.OrderByDescending(known))
        {
            ActionHeader action = GameDatabase.Instance.GetAction(id);
            PassiveHeader passive = action == null ? GameDatabase.Instance.GetPassive(id) : null;
            // Ids found as neither an action nor a passive get no cell.
            if (action == null && passive == null) continue;
            bool learned = known(id);
            Color sigilColor = action != null ? SigilIconColor(action) : PassiveIconColor();
            Color sigilName = action != null ? SigilNameColor(action) : PassiveTextColor();
            if (!learned)
            {
                // Unlearned sigils get their icon alpha scaled to 0.35 and a name in DimText at
                // 70% alpha.
                sigilColor *= new Color(1, 1, 1, 0.35f);
                sigilName = DimText * new Color(1, 1, 1, 0.7f);
            }
            sigils.Add((action != null ? SigilIcon(id, action) : SigilIconLibrary.GetPassiveIcon(id),
                sigilColor, action != null ? action.Json.displayName : passive.Json.displayName, sigilName));
        }
        AddSigilGrid(sigils, 2);
    }

    /// <summary>Tries the preferred column count, then one more, with named rows no shorter than the minimum;
    /// if neither fits the space left on the card, falls back to icon-only cells as large as will fit.</summary>
    private void AddSigilGrid(List<(Sprite Icon, Color IconColor, string Name, Color NameColor)> sigils, int columns)
    {
        // The content is measured now so the grid can be sized to the space left under the rows
        // already added.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        // Adds the spacing the layout will put before the grid.
        float taken = LayoutUtility.GetPreferredHeight(content) + Spacing;
        // Free height is the card's current height minus the top and bottom padding, the edge and
        // the rows so far. The card must therefore already have its final height when a composer
        // runs.
        float available = rect.rect.height - Padding * 2 - AccentHeight - taken;
        float maxRowHeight = GridRowHeight;
        float width = rect.rect.width - Padding * 2;
        int count = sigils.Count;

        for (int columnCount = columns; columnCount <= columns + 1; columnCount++)
        {
            // Example: 10 sigils, 2 columns and 150 free gives 5 rows of min(34, 30) = 30, scale
            // 0.88, 25-unit icons and 19-point text. With 120 free, 24 is under 27, so 3 columns
            // are tried: 4 rows of 30.
            int rows = Mathf.CeilToInt(count / (float)columnCount);
            // Max(1, rows) avoids dividing by zero when there are no sigils; that case yields a
            // full-height empty grid.
            float rowHeight = Mathf.Min(maxRowHeight, Mathf.Floor(available / Mathf.Max(1, rows)));
            if (rowHeight < MinNamedRowHeight) continue;
            float scale = rowHeight / maxRowHeight;
            RectTransform grid = AddGrid(columnCount, rowHeight);
            foreach ((Sprite icon, Color iconColor, string name, Color nameColor) in sigils)
                AddGridIconText(grid, icon, iconColor, name, nameColor, scale);
            return;
        }

        // Named rows didn't fit; drop the names and take the largest icon cell whose rows fit, down to the minimum.
        float bestCellSize = MinIconCell;
        // Scans from 44 down to 18 and keeps the first size whose rows fit. Example: width 540, 40
        // sigils, 100 free: 34 gives 15 columns and 3 rows = 102, which is too tall, and 33 gives
        // 16 columns and 3 rows = 99, so 33 is chosen.
        for (float candidate = MaxIconCell; candidate >= MinIconCell; candidate -= 1f)
        {
            int fits = Mathf.Max(1, Mathf.FloorToInt(width / candidate));
            if (Mathf.CeilToInt(count / (float)fits) * candidate > available) continue;
            // If no candidate fits, the size stays at the minimum and the mask clips the extra
            // rows.
            bestCellSize = candidate;
            break;
        }
        int iconOnlyColumns = Mathf.Max(1, Mathf.FloorToInt(width / bestCellSize));
        // Passing the cell size as the width makes the icon-only cells square.
        RectTransform iconGrid = AddGrid(iconOnlyColumns, bestCellSize, bestCellSize);
        foreach ((Sprite icon, Color iconColor, string _, Color _) in sigils)
            AddGridIcon(iconGrid, icon, iconColor, bestCellSize);
    }

    public void ShowSigil(string sigilId, PartyMember learner, string extra = null)
    {
        // Sigil ids are unique across skills, spells and passives.
        ActionHeader action = GameDatabase.Instance.GetAction(sigilId);
        PassiveHeader passive = action == null ? GameDatabase.Instance.GetPassive(sigilId) : null;
        if (action == null && passive == null) { ShowText(extra); return; }
        Color themeColor = action != null ? SigilNameColor(action) : PassiveTextColor();
        Begin(themeColor);

        string name = action != null ? action.Json.displayName : passive.Json.displayName;
        string type = action == null ? "Passive" : action.Type == ActionType.Skill ? "Skill" : "Spell";
        string sigilJob = JobOf(sigilId);
        string heading = sigilJob != null ? type + "  <color=#" + Hex(DimText) + ">" + sigilJob + " sigil</color>" : type;

        RectTransform head = AddFixedRow(100);
        Image tile = AddImage(head, "IconBack", null, new Color(0, 0, 0, 0.45f),
            new Vector2(0, 0.5f), Vector2.zero, new Vector2(96, 96));
        AddImage(tile.rectTransform, "Icon",
            action != null ? SigilIcon(sigilId, action) : SigilIconLibrary.GetPassiveIcon(sigilId),
            action != null ? SigilIconColor(action) : PassiveIconColor(),
            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(80, 80)).preserveAspect = true;
        AddAnchoredText(head, "Name", name, 40, themeColor, 96 + 18, 6, 46);
        AddAnchoredText(head, "Type", heading, 26, themeColor, 96 + 18, 56, 32);

        string description;
        if (action != null)
        {
            // An instance is built for the learner when one is given, otherwise a description-only
            // instance. If neither can be built, the raw JSON description is used.
            ActionInstance format = learner != null ? ActionInstance.FromAbility(action, learner) : ActionInstance.FromAbilityForDescription(action);
            description = format != null ? LuaJsonOverrides.GetDescription(action, new ActionLua(format)) : action.Json.description;

            // Cost and cast time, so the detail card answers "what does this cost to use" on its own.
            List<string> specs = new List<string>();
            if (format != null)
            {
                float cost = format.GetCost();
                if (cost > 0)
                {
                    bool hp = format.CostType() == ResourceType.HP;
                    ColorSettings colors = Colors;
                    Color costColor = colors != null ? (hp ? colors.hpTextColor : colors.mpTextColor) : Color.white;
                    // HP costs print the float as it is, while MP costs are floored to a whole
                    // number.
                    string amount = hp ? cost.ToString() : Mathf.FloorToInt(cost).ToString();
                    specs.Add("Cost  <color=#" + Hex(costColor) + ">" + amount + " " + (hp ? "HP" : "MP") + "</color>");
                }

                // The charge is looked up only with a learner. With no learner there is no charge
                // line at all, and "Instant" appears only for a learner whose charge is zero.
                int charge = learner != null ? LuaCombatRules.GetChargeDisplay(learner, format) : 0;
                Color chargeColor = Colors != null ? Colors.rpTextColorOpaque : Color.white;
                if (charge > 0)
                    specs.Add($"Charge  <color=#{Hex(chargeColor)}>{charge} second{(charge == 1 ? "" : "s")}</color>");
                else if (learner != null)
                    specs.Add("Charge  <color=#" + Hex(chargeColor) + ">Instant</color>");
            }
            // Cost and charge share one line, five spaces apart, above the divider and the
            // description.
            if (specs.Count > 0) AddText(string.Join("     ", specs), 26, BodyText);
        }
        else
        {
            // A bare instance carrying only the id, used just to format the passive's description.
            PassiveInstance format = new PassiveInstance { passiveId = sigilId };
            description = LuaJsonOverrides.GetDescription(passive, new PassiveLua(format));
        }

        AddDivider();
        AddText(description, 28, BodyText);
        if (!string.IsNullOrEmpty(extra)) AddText(extra, 24, DimText);
    }

    public void ShowItems(IList<string> itemIds, string extra = null)
    {
        // Ids that resolve to no item become nulls, which the other overload skips.
        ShowItems(itemIds.Select(id => GameDatabase.Instance.Get<ItemJson>(id)).ToList(), extra);
    }

    public void ShowItems(IList<ItemJson> items, string extra = null)
    {
        Begin(ItemColor());
        // Dividers go between items and never before the first; skipped nulls do not count as the
        // first item.
        bool first = true;
        foreach (ItemJson item in items)
        {
            if (item == null) continue;
            if (!first) AddDivider();
            first = false;

            RectTransform head = AddFixedRow(72);
            Image tile = AddImage(head, "IconBack", null, new Color(0, 0, 0, 0.45f),
                new Vector2(0, 0.5f), Vector2.zero, new Vector2(68, 68));
            AddImage(tile.rectTransform, "Icon", ItemIconLibrary.GetIcon(item.iconId), Color.white,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56, 56)).preserveAspect = true;
            AddAnchoredText(head, "Name", item.displayName, 34, Color.white, 68 + 16, 2, 40);
            // Null for items that are neither weapons nor equipment, in which case no kind line is
            // drawn.
            string kind = ItemKind(item);
            if (kind != null)
                AddAnchoredText(head, "Kind", kind, 22, DimText, 68 + 16, 42, 28);
            string modifiers = ShopItemTooltipHelper.BuildModifierText(item);
            if (!string.IsNullOrWhiteSpace(modifiers))
                AddText(modifiers, 24, BodyText);
        }
        // The extra note goes after a divider, below all the items.
        if (!string.IsNullOrEmpty(extra)) { AddDivider(); AddText(extra, 24, DimText); }
    }

    public void ShowText(string description)
    {
        // Blank or whitespace-only text hides the card instead of showing an empty one.
        if (string.IsNullOrWhiteSpace(description)) { Hide(); return; }
        Begin(Gold());
        AddText(description, 28, BodyText);
    }

    // --- layout building ---------------------------------------------------

    private void Begin(Color accentColor)
    {
        // Clears the old rows before activating, so Begin is the single entry point every composer
        // relies on.
        Clear();
        gameObject.SetActive(true);
        if (accent != null && !plainTopEdge) accent.color = accentColor;
    }

    private void Clear()
    {
        if (content == null) return;
        // Walks backwards because each child's index is read while the list is being emptied.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            GameObject child = content.GetChild(i).gameObject;
            // Destroy waits until the end of the frame, and layout groups skip inactive children,
            // so deactivating first keeps old rows out of a ContentHeight or AddSigilGrid measure
            // in the same frame.
            child.SetActive(false);
            Destroy(child);
        }
    }

    private TextMeshProUGUI NewText(Transform parent, string name, string text, float size, Color color)
    {
        // Null text becomes empty. Wrapping is on by default; the single-line helpers switch it
        // off afterwards.
        TextMeshProUGUI value = CodeUIBuilder.CreateText(parent, name, text ?? string.Empty, size, color, TextAlignmentOptions.TopLeft);
        if (font != null) value.font = font;
        value.richText = true;
        value.textWrappingMode = TextWrappingModes.Normal;
        return value;
    }

    private TextMeshProUGUI AddText(string text, float size, Color color)
    {
        // The only path that runs text through the glossary; titles, header lines and grid cells
        // are not annotated.
        return NewText(content, "Text", WithKeywords(text), size, color);
    }

    private void AddSection(string title)
    {
        TextMeshProUGUI label = NewText(content, "Section", title, 22, Gold());
        label.characterSpacing = 4;
    }

    private void AddDivider()
    {
        Image line = CodeUIBuilder.CreatePanel(content, "Divider", new Color(1, 1, 1, 0.12f));
        // The layout gives the divider its full width, and the LayoutElement fixes its height at
        // 2.
        line.gameObject.AddComponent<LayoutElement>().preferredHeight = 2;
    }

    private RectTransform AddFixedRow(float height)
    {
        RectTransform row = CodeUIBuilder.CreateRect(content, "Row");
        // The preferred height fixes the row's size in the column; its children are positioned by
        // hand inside it.
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        return row;
    }

    private void AddAnchoredText(RectTransform row, string name, string text, float size, Color color,
        float left, float top, float height)
    {
        TextMeshProUGUI label = NewText(row, name, text, size, color);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        RectTransform rt = label.rectTransform;
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0, 1);
        // Each line stretches from left to the row's right edge and spans top to top + height
        // below the row's top. Example: top 50, height 32 gives y from -50 to -82.
        rt.offsetMin = new Vector2(left, -top - height);
        rt.offsetMax = new Vector2(0, -top);
    }

    private static Image AddImage(RectTransform parent, string name, Sprite sprite, Color color,
        Vector2 anchor, Vector2 position, Vector2 size)
    {
        Image image = CodeUIBuilder.CreatePanel(parent, name, color);
        CodeUIBuilder.Place(image.rectTransform, anchor, anchor, position, size);
        if (sprite != null) image.sprite = sprite;
        else if (name == "Portrait" || name == "Icon") image.enabled = false;
        return image;
    }

    private void AddBar(string label, float current, float max, Color barColor, Color textColor)
    {
        RectTransform row = AddFixedRow(30);
        TextMeshProUGUI nameText = NewText(row, "Label", label, 24, textColor);
        CodeUIBuilder.Place(nameText.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(54, 30));
        nameText.alignment = TextAlignmentOptions.Left;

        // Example: 37.2 of 120 shows "38/120" with a fill of 0.31, because current is rounded up
        // and max to the nearest whole number.
        TextMeshProUGUI value = NewText(row, "Value", $"{Mathf.CeilToInt(current)}/{Mathf.RoundToInt(max)}", 24, Color.white);
        value.alignment = TextAlignmentOptions.Right;
        value.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(value.rectTransform, new Vector2(1, 0.5f), new Vector2(1, 0.5f), Vector2.zero, new Vector2(130, 30));

        Image fill;
        RectTransform bar = CodeUIBuilder.CreateBar(row, "Bar", Vector2.zero, new Color(0, 0, 0, 0.55f), barColor, out fill);
        bar.anchorMin = new Vector2(0, 0.5f);
        bar.anchorMax = new Vector2(1, 0.5f);
        bar.pivot = new Vector2(0.5f, 0.5f);
        bar.offsetMin = new Vector2(60, -7);
        // The bar fills the gap between the 60-wide label area and the 142-wide value area and is
        // 14 tall.
        bar.offsetMax = new Vector2(-142, 7);
        // The fill is 0 when max is zero or negative, which avoids dividing by it.
        CodeUIBuilder.SetBarFill(fill, max > 0 ? current / max : 0);
    }

    private RectTransform AddGrid(int columns, float rowHeight = GridRowHeight, float cellWidth = 0f)
    {
        RectTransform grid = CodeUIBuilder.CreateRect(content, "Grid");
        GridLayoutGroup layout = grid.gameObject.AddComponent<GridLayoutGroup>();
        float contentWidth = rect.rect.width - Padding * 2f;
        // Without an explicit width, cells split the content width, less 2 each. Example: a
        // 600-wide card gives 540 of content, so 3 columns are 178 wide.
        layout.cellSize = new Vector2(cellWidth > 0 ? cellWidth : Mathf.Floor(contentWidth / columns) - 2, rowHeight);
        layout.spacing = Vector2.zero;
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = columns;
        layout.childAlignment = TextAnchor.UpperLeft;
        return grid;
    }

    private void AddGridText(RectTransform grid, string text, Color color)
    {
        RectTransform cell = CodeUIBuilder.CreateRect(grid, "Cell");
        TextMeshProUGUI value = NewText(cell, "Text", text, 24, color);
        value.textWrappingMode = TextWrappingModes.NoWrap;
        value.overflowMode = TextOverflowModes.Ellipsis;
        value.alignment = TextAlignmentOptions.Left;
        CodeUIBuilder.Stretch(value.rectTransform);
    }

    private void AddGridIcon(RectTransform grid, Sprite icon, Color iconColor, float cellSize)
    {
        RectTransform cell = CodeUIBuilder.CreateRect(grid, "Cell");
        // The empty cell is still created for a null icon so the icons after it keep their grid
        // positions.
        if (icon == null) return;
        Image image = CodeUIBuilder.CreatePanel(cell, "Icon", iconColor);
        image.sprite = icon;
        image.preserveAspect = true;
        // The icon takes 86% of the cell, floored: a 33 cell gets a 28 icon.
        float size = Mathf.Floor(cellSize * 0.86f);
        CodeUIBuilder.Place(image.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(size, size));
    }

    private void AddGridIconText(RectTransform grid, Sprite icon, Color iconColor, string text,
        Color textColor, float scale = 1f)
    {
        RectTransform cell = CodeUIBuilder.CreateRect(grid, "Cell");
        // At scale 1 the icon is 28 and the text 22; AddSigilGrid shrinks both when rows are
        // short.
        float iconSize = Mathf.Round(28 * scale);
        if (icon != null)
        {
            Image image = CodeUIBuilder.CreatePanel(cell, "Icon", iconColor);
            image.sprite = icon;
            image.preserveAspect = true;
            CodeUIBuilder.Place(image.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(iconSize, iconSize));
        }
        TextMeshProUGUI value = NewText(cell, "Text", text, Mathf.Round(22 * scale), textColor);
        value.textWrappingMode = TextWrappingModes.NoWrap;
        value.overflowMode = TextOverflowModes.Ellipsis;
        value.alignment = TextAlignmentOptions.Left;
        CodeUIBuilder.Stretch(value.rectTransform);
        // The text always starts iconSize + 8 from the left, even when no icon was drawn, so names
        // line up down a column.
        value.rectTransform.offsetMin = new Vector2(iconSize + 8, 0);
        value.rectTransform.offsetMax = new Vector2(-6, 0);
    }

    private static Image AddEdge(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
        Vector2 pivot, Vector2 size, Color color)
    {
        Image image = CodeUIBuilder.CreatePanel(parent, name, color);
        RectTransform rt = image.rectTransform;
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = size;
        return image;
    }

    // --- static helpers ------------------------------------------------------

    /// <summary>The unit's portrait, or its idle sprite when it has none.</summary>
    public static Sprite Portrait(PartyMember member) => PartyPortraits.For(member) ?? PartyArt.IdleSprite(member);

    /// <summary>The icon drawn for a sigil: the passive icon without an action, otherwise the active icon for its type.</summary>
    public static Sprite SigilIcon(string sigilId, ActionHeader action)
    {
        return action == null ? SigilIconLibrary.GetPassiveIcon(sigilId) : SigilIconLibrary.GetActiveIcon(sigilId, action.Type);
    }

    /// <summary>ColorSettings.skillSigilIconColor / spellSigilIconColor, the colours ActionHeaderUI draws the icon in.</summary>
    public static Color SigilIconColor(ActionHeader action)
    {
        ColorSettings colors = Colors;
        if (colors == null) return Color.white;
        // A null action gets the passive icon colour; without settings every sigil icon is white.
        if (action == null) return colors.passiveSigilIconColor;
        return action.Type == ActionType.Skill ? colors.skillSigilIconColor : colors.spellSigilIconColor;
    }

    /// <summary>ColorSettings.skillTextColor / spellTextColor, the colours ActionHeaderUI draws the name in.</summary>
    public static Color SigilNameColor(ActionHeader action)
    {
        ColorSettings colors = Colors;
        if (colors == null) return Color.white;
        // A null action gets the passive text colour; without settings every name is white.
        if (action == null) return colors.passiveTextColor;
        return action.Type == ActionType.Skill ? colors.skillTextColor : colors.spellTextColor;
    }

    public static Color PassiveIconColor()
    {
        ColorSettings colors = Colors;
        return colors == null ? Color.white : colors.passiveSigilIconColor;
    }

    public static Color PassiveTextColor()
    {
        ColorSettings colors = Colors;
        // Falls back to the PassiveName orange rather than white.
        return colors == null ? PassiveName : colors.passiveTextColor;
    }

    /// <summary>The same ColorSettings.pendingSelectionColor gold the rest of the game already uses for sigils and items.</summary>
    public static Color Gold()
    {
        // Fallback gold for when no ColorSettings are loaded.
        return Colors == null ? new Color(1f, 0.82f, 0.2f, 1) : Colors.pendingSelectionColor;
    }

    /// <summary>ColorSettings.itemTextColor, or white when it is missing or fully transparent.</summary>
    private static Color ItemColor()
    {
        ColorSettings colors = Colors;
        return colors != null && colors.itemTextColor.a > 0 ? colors.itemTextColor : Color.white;
    }

    private static string JobOf(string sigilId)
    {
        // Compares case-insensitively and returns the first job in database order that lists the
        // id; null means no job lists it.
        foreach (JobJson job in GameDatabase.Instance.JobDb.All)
            if ((job.actives != null && job.actives.Any(id => string.Equals(id, sigilId, System.StringComparison.OrdinalIgnoreCase)))
                || (job.passives != null && job.passives.Any(id => string.Equals(id, sigilId, System.StringComparison.OrdinalIgnoreCase))))
                return job.displayName;
        return null;
    }

    private static string ItemKind(ItemJson item)
    {
        // A subtype is appended after two spaces, for example "Weapon  Sword".
        if (item is WeaponJson weapon) return string.IsNullOrEmpty(weapon.subType) ? "Weapon" : "Weapon  " + Capitalize(weapon.subType);
        if (item is EquipmentJson equipment)
        {
            // Relic is checked before armor, so an item tagged with both reads as Relic; the tag
            // match is case-sensitive.
            if (equipment.tags != null && equipment.tags.Contains("relic")) return "Relic";
            if (equipment.tags != null && equipment.tags.Contains("armor")) return "Armor";
            return "Equipment";
        }
        return null;
    }

    /// <summary>
    /// Only the first character is changed; null and empty strings are returned as they are.
    /// </summary>
    private static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    /// <summary>
    /// Drops alpha, so dimming applied to a colour's alpha is lost when it goes into a rich-text
    /// colour tag.
    /// </summary>
    private static string Hex(Color color) => ColorUtility.ToHtmlStringRGB(color);
}
