using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One party member's row on the victory screen: name (with the epithet worn), job, level and
/// job level, and the EXP and JP bars that fill with the fight's gains.
/// </summary>
public class VictoryPartyEntry : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI jobText;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private TextMeshProUGUI jobLevelText;
    [SerializeField] private Image expFill;
    [SerializeField] private Image jpFill;
    [SerializeField] private TextMeshProUGUI expText;
    [SerializeField] private TextMeshProUGUI jpText;

    private string memberName;
    private Epithets.Def epithet;
    private int level;
    private int jobLevel;

    /// <summary>The name line as shown: the name, then the worn epithet in its colour.</summary>
    public string NameLine => nameText != null ? nameText.text : Epithets.NameLine(memberName, epithet);

    /// <summary>Redraws the whole row.</summary>
    public void Initialize(string name, string job, int level, int jobLevel, int xp, int xpToNext, int jp, int jpToNext)
    {
        memberName = name;
        this.level = level;
        this.jobLevel = jobLevel;
        if (nameText != null) nameText.text = Epithets.NameLine(name, epithet);
        if (jobText != null) jobText.text = job;
        if (levelText != null) levelText.text = "LV " + level;
        if (jobLevelText != null) jobLevelText.text = "JL " + jobLevel;
        ShowExp(xp, xpToNext);
        ShowJp(jp, jpToNext);
    }

    /// <summary>Redraws the row after a level up, keeping the job level it shows.</summary>
    public void InitializeWithLV(string name, string job, int level, int xp, int xpToNext, int jp, int jpToNext)
    {
        Initialize(name, job, level, jobLevel, xp, xpToNext, jp, jpToNext);
        UiWobble.Press(levelText != null ? (Component)levelText : this);
    }

    /// <summary>Redraws the row after a job level up, keeping the level it shows.</summary>
    public void InitializeWithJL(string name, string job, int jobLevel, int xp, int xpToNext, int jp, int jpToNext)
    {
        Initialize(name, job, level, jobLevel, xp, xpToNext, jp, jpToNext);
        UiWobble.Press(jobLevelText != null ? (Component)jobLevelText : this);
    }

    /// <summary>The epithet worn before the fight, shown from the start.</summary>
    public void SetEpithet(Epithets.Def def)
    {
        epithet = def;
        if (nameText != null) nameText.text = Epithets.NameLine(memberName, epithet);
    }

    /// <summary>An epithet earned in this fight, revealed once the bars have filled.</summary>
    public void RevealEpithet(Epithets.Def def)
    {
        SetEpithet(def);
        if (nameText != null) UiWobble.Press(nameText);
    }

    /// <summary>Fills the EXP bar from one value to another over the given seconds.</summary>
    public IEnumerator AnimateXpGains(int from, int to, int max, float duration)
    {
        yield return Animate(from, to, duration, v => ShowExp(v, max));
    }

    /// <summary>Fills the JP bar from one value to another over the given seconds.</summary>
    public IEnumerator AnimateJpGains(int from, int to, int max, float duration)
    {
        yield return Animate(from, to, duration, v => ShowJp(v, max));
    }

    private static IEnumerator Animate(int from, int to, float duration, System.Action<int> show)
    {
        float seconds = Wait.Duration(duration);
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            show(Mathf.RoundToInt(Mathf.Lerp(from, to, t / seconds)));
            yield return null;
        }
        show(to);
    }

    private void ShowExp(int xp, int xpToNext)
    {
        CodeUIBuilder.SetBarFill(expFill, xpToNext > 0 ? (float)xp / xpToNext : 1f);
        if (expText != null) expText.text = xpToNext > 0 ? $"{xp}/{xpToNext}" : "MAX";
    }

    private void ShowJp(int jp, int jpToNext)
    {
        CodeUIBuilder.SetBarFill(jpFill, jpToNext > 0 ? (float)jp / jpToNext : 1f);
        if (jpText != null) jpText.text = jpToNext > 0 ? $"{jp}/{jpToNext}" : "MAX";
    }
}
