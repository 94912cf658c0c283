/*
 * Renders one member's row in a field menu: name, job, levels, personality, HP/MP and a portrait.
 * SetMember stores the member and calls UpdateUI, which recomputes stats and fills every assigned
 * text field. Non-party members get "-" placeholders. UpdateUI then refreshes vitals, places the
 * portrait by row and picks a sprite. The HP/MP text colours are captured the first time UpdateUI
 * runs with a member, and both the vitals readout and the preview setters colour relative to them.
 * Subclasses can override UpdateUI, the vitals and preview methods, row placement and
 * RefreshSprite.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FieldMenuBaseMemberEntry : MonoBehaviour
{
    [Header("References")]
    [SerializeField] protected Transform portraitButtonTransform;
    [SerializeField] protected Transform spriteTransform;
    [SerializeField] protected TextMeshProUGUI nameText;
    [SerializeField] protected TextMeshProUGUI jobText;
    [SerializeField] protected TextMeshProUGUI hpText;
    [SerializeField] protected TextMeshProUGUI mpText;
    [SerializeField] protected TextMeshProUGUI levelText;
    [SerializeField] protected TextMeshProUGUI jobLevelText;
    [SerializeField] protected TextMeshProUGUI personalityText;

    protected BaseMember member;

    protected Color originalHPColor;
    protected Color originalMPColor;

    public BaseMember Member => member;

    /// <summary>
    /// Set only through ConfigureSpritePresentation and applied to the Image in ShowSprite; it is
    /// false until configured.
    /// </summary>
    bool preserveSpriteAspect;

    // Relabel the level bracket as "LV" and keep a fixed gap between each
    // prefix label and its number.
    bool levelLabelsStyled;

    const float LevelLabelGap = 14f; // px between the "Lv" / "JL" prefix and its level

    /// <summary>
    /// Runs once per instance, and the flag is set before the search, so missing header objects are
    /// not searched for again. The search includes inactive children. If several children share a
    /// header name, the last one found wins.
    /// </summary>
    void StyleLevelLabels()
    {
        if (levelLabelsStyled) return;
        levelLabelsStyled = true;

        TMP_Text lvLabel = null, jlLabel = null;
        foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>(true))
        {
            if (t.name == "Lvl Header") lvLabel = t;
            else if (t.name == "JL Header") jlLabel = t;
        }

        if (lvLabel != null) lvLabel.text = "LV";
        KeepGap(lvLabel, levelText);
        KeepGap(jlLabel, jobLevelText);
    }

    /// <summary>
    /// Adds to the label's right margin only when the label's text would end closer than
    /// LevelLabelGap to the number's text; it never shrinks a margin. Because the existing right
    /// margin is already subtracted, calling it again after a correction computes a pull of zero.
    /// </summary>
    static void KeepGap(TMP_Text label, TMP_Text number)
    {
        if (label == null || number == null) return;

        // Only correct a label and number that share the same parent.
        if (label.transform.parent != number.transform.parent) return;

        RectTransform labelRect = label.rectTransform;
        RectTransform numberRect = number.rectTransform;

        // Label's right edge, and the number's left edge, in one parent's space.
        float labelRight = labelRect.localPosition.x
                         + labelRect.rect.xMax * labelRect.localScale.x
                         - label.margin.z;
        float numberLeft = numberRect.localPosition.x
                         + numberRect.rect.xMin * numberRect.localScale.x
                         + number.margin.x;

        // Example: label at x 100 with rect.xMax 40, scale 1 and no margins gives labelRight 140.
        // Number at x 150 with xMin 0 gives numberLeft 150. Pull = 140 − (150 − 14) = 4, so the
        // right margin grows by 4 and the label text now ends at 136, exactly 14 px before the
        // number.
        float pull = labelRight - (numberLeft - LevelLabelGap);
        if (pull > 0f)
        {
            label.margin += new Vector4(0f, 0f, pull, 0f);
        }
    }
    

    /// <summary>
    /// Set the member & update the UI.
    /// </summary>
    public virtual void SetMember(BaseMember newMember)
    {
        // Passing null is allowed: UpdateUI then only clears the progress bars and leaves the
        // previous texts in place.
        member = newMember;
        UpdateUI();
    }

    public TextMeshProUGUI NameLabel => nameText;

    public void RefreshName()
    {
        if (nameText != null && member != null) nameText.text = member.Name;
    }

    protected virtual void UpdateUI()
    {
        if (member == null)
        {
            ClearProgressBars();
            return;
        }

        // Captures the colour only while the field still holds default(Color), so later preview
        // colours (green, red, yellow) are never stored as the original. This must happen before
        // RefreshVitals, which writes these colours back.
        if (hpText != null && originalHPColor == default)
            originalHPColor = hpText.color;
            
        if (mpText != null && originalMPColor == default)
            originalMPColor = mpText.color;

        StyleLevelLabels();

        // For party members in the subscreen, we want the TRUE battle stats
        // (which include the current job's passive).

        member.InitializeStats();

        if (nameText != null) nameText.text = member.Name;

        // The null-conditional skips Show when EpithetTag.For returns no tag for these fields.
        EpithetTag.For(nameText, personalityText)?.Show(member);

        // Only party members have job, level and personality data to show; anything else gets
        // placeholders and no progress bars.
        PartyMember partyMember = member as PartyMember;
        if (partyMember != null)
        {
            if (jobText != null) jobText.text = partyMember.currentJob.GetDisplayName();
            if (levelText != null) levelText.text = partyMember.Level.ToString();
            if (jobLevelText != null) jobLevelText.text = partyMember.currentJob.jobLevel.ToString();
            
            if (personalityText != null)
            {
                personalityText.text = partyMember.Personality.GetHeader().Json.displayName;
                personalityText.color = MasterSettings.Instance.colorSettings.passiveTextColor;
            }

            RefreshProgressBars(partyMember);
        }
        else
        {
            // An EnemyMember is labelled "Enemy"; any other non-party member gets "-".
            if (jobText != null)
                jobText.text = (member is EnemyMember) ? "Enemy" : "-";

            if (levelText != null) levelText.text = "-";
            if (jobLevelText != null) jobLevelText.text = "-";
            if (personalityText != null) personalityText.text = "-";
            ClearProgressBars();
        }

        // Vitals run after the colour capture above so the reset colour is the captured one.
        RefreshVitals();
        // Members without a Position are placed as row 0.
        SetSpriteRowPositionInstant((member.Position != null) ? member.Position.Row : 0);
        RefreshSprite();
    }

    protected void RefreshProgressBars(PartyMember partyMember)
    {
        // Each bar is bound only when AttachTo returns one for that text field.
        InlineProgressBar.AttachTo(levelText, InlineProgressBar.Track.Experience)?.BindExperience(partyMember);
        InlineProgressBar.AttachTo(jobLevelText, InlineProgressBar.Track.JobPoints)?.BindJob(partyMember);
    }

    protected void ClearProgressBars()
    {
        // The pattern always matches; the null-conditional is what limits Clear to a bar that is
        // actually present.
        if (levelText != null && levelText.GetComponent<InlineProgressBar>() is var exp) exp?.Clear();
        if (jobLevelText != null && jobLevelText.GetComponent<InlineProgressBar>() is var job) job?.Clear();
    }

    /// <summary>
    /// The live HP/MP readout.
    /// </summary>
    public virtual void RefreshVitals()
    {
        // Uses the live battle unit's current and max values when BattleController returns one.
        // Otherwise it uses the member's stored current value and its final max stat. Both numbers
        // are floored, e.g. 45.7 of 120.0 shows "45 / 120". Both colours are reset to the captured
        // originals, which undoes any preview colouring.
        if (member == null) return;

        // Prefer the volatile arena unit (shows current HP/MP accurately)
        BattleUnit liveUnit = BattleController.LiveUnitFor(member);

        if (hpText != null)
        {
            float curr = (liveUnit != null) ? liveUnit.CurrHP : member.CurrHP;
            float max  = (liveUnit != null) ? liveUnit.MaxHP  : member.GetFinalStat("maxhp");
            hpText.text = string.Format("{0} / {1}", Mathf.FloorToInt(curr), Mathf.FloorToInt(max));
            hpText.color = originalHPColor;
        }

        if (mpText != null)
        {
            float curr = (liveUnit != null) ? liveUnit.CurrMP : member.CurrMP;
            float max  = (liveUnit != null) ? liveUnit.MaxMP  : member.GetFinalStat("maxmp");
            mpText.text = string.Format("{0} / {1}", Mathf.FloorToInt(curr), Mathf.FloorToInt(max));
            mpText.color = originalMPColor;
        }
    }

    /// <summary>
    /// Active passive preview of Max/Curr HP
    /// </summary>
    public virtual void SetHPDisplay(float newMaxHP, float currHP)
    {
        // Colours the preview against the member's current final max HP: green when higher, red
        // when lower, original when approximately equal. Example: a current max of 100 and a
        // preview of 120 shows "curr / 120" in green.
        if (member == null || hpText == null) return;

        float maxHp = member.GetFinalStat("maxhp");
        Color textColor = originalHPColor;

        if (!Mathf.Approximately(newMaxHP, maxHp))
        {
            if (newMaxHP > maxHp) textColor = Color.green;
            else textColor = Color.red;
        }

        hpText.text = string.Format("{0} / {1}", Mathf.FloorToInt(currHP), Mathf.FloorToInt(newMaxHP));
        hpText.color = textColor;
    }

    /// <summary>
    /// Active passive preview of Max/Curr MP
    /// </summary>
    public virtual void SetMPDisplay(float newMaxMP, float currMP)
    {
        // Same rule as SetHPDisplay, compared against the final max MP.
        if (member == null || mpText == null) return;

        float maxMp = member.GetFinalStat("maxmp");
        Color textColor = originalMPColor;

        if (!Mathf.Approximately(newMaxMP, maxMp))
        {
            if (newMaxMP > maxMp) textColor = Color.green;
            else textColor = Color.red;
        }

        mpText.text = string.Format("{0} / {1}", Mathf.FloorToInt(currMP), Mathf.FloorToInt(newMaxMP));
        mpText.color = textColor;
    }

    /// <summary>
    /// The yellow stays until RefreshVitals or SetHPDisplay rewrites the colour.
    /// </summary>
    public void SetHPPassivePreview()
    {
        if (hpText != null) hpText.color = Color.yellow;
    }
    public void SetMPPassivePreview()
    {
        if (mpText != null) mpText.color = Color.yellow;
    }

    /// <summary>
    /// Defaults to true, so rows move the portrait unless ConfigureSpritePresentation turns it off.
    /// </summary>
    bool movePortraitByRow = true;
    public void ConfigureSpritePresentation(bool moveByRow, bool preserveAspect)
    { movePortraitByRow = moveByRow; preserveSpriteAspect = preserveAspect; }

    protected virtual void SetSpriteRowPositionInstant(int row)
    {
        if (!movePortraitByRow) return;
        if (!(portraitButtonTransform is RectTransform rect)) return;

        // Row 0 sits at x 132 and any other row at x 264; only x is changed and y is kept. The
        // portrait jumps there with no animation.
        float xPos = (row == 0) ? 132f : 264f;
        rect.anchoredPosition = new Vector2(xPos, rect.anchoredPosition.y);
    }

    /// <summary>
    /// Resolves the first Image under spriteTransform on each access, or null when no sprite
    /// transform is assigned.
    /// </summary>
    protected Image SpriteImage => spriteTransform != null
        ? spriteTransform.GetComponentInChildren<Image>() : null;

    /// <summary>
    /// Apply the player's chosen portrait for whatever this entry shows: a roster
    /// crew follows their current job, an enemy keeps their battle pose.
    /// </summary>
    public virtual void RefreshSprite()
    {
        // For a party member with a job, a chosen portrait takes precedence; only when Show
        // returns false is the battle sheet used. An enemy with a non-empty ID uses its battle
        // sprites. Any other member leaves the image unchanged.
        if (member is PartyMember pm && pm.currentJob != null)
        {
            if (PartyPortraits.Show(SpriteImage, pm, true)) return;
            ShowSprite(PartyArt.BattleSheet(pm));
        }
        else if (member is EnemyMember em && !string.IsNullOrEmpty(em.EnemyID))
        {
            ShowSprite(SpriteSheetLibrary.GetBattleSpritesForEnemy(em.EnemyID));
        }
    }

    void ShowSprite(Sprite[] sprites)
    {
        if (spriteTransform == null || sprites == null || sprites.Length == 0) return;

        // The first frame of the shared "idle" clip picks which sprite from the sheet is shown. If
        // there is no idle clip or it has no frames, nothing is shown.
        SpriteAnimationClip idleClip = SpriteSheetLibrary.GetSharedBattleClips().Find(c => c.name == "idle");
        if (idleClip == null || idleClip.frames.Count == 0) return;

        int firstIndex = idleClip.frames[0];
        // An out-of-range frame index falls back to the first sprite. For example, frame 3 on a
        // two-sprite sheet shows sprites[0].
        Sprite first = firstIndex >= 0 && firstIndex < sprites.Length ? sprites[firstIndex] : sprites[0];

        Image img = spriteTransform.GetComponentInChildren<Image>();
        if (img != null)
        {
            img.sprite = first;
            img.preserveAspect = preserveSpriteAspect;

            // Show the battle sprite without a portrait frame.
            PartyPortraits.SetFramed(img, false);
        }
    }
}
