using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The mark of a highlighted event choice (a rare find, a last chance): a glowing band behind
/// the row, the item's icon at either end of it, and a bright burst as the screen lands. After
/// the burst the band keeps a soft steady pulse.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class EventOptionFlash : MonoBehaviour
{
    /// <summary>The crystal blue of highlighted rows.</summary>
    public static Color Crystal => new Color(0.45f, 0.85f, 1f, 1f);

    private const float BurstSeconds = 0.6f;
    private const float RestAlpha = 0.22f;
    private const float PulseAlpha = 0.08f;
    private const float PulsePeriod = 1.6f;
    private const float IconSize = 40f;

    private Image band;
    private readonly List<Image> icons = new List<Image>();
    private float burstElapsed = BurstSeconds;

    /// <summary>How strongly the band glows right now.</summary>
    public float BandAlpha => band != null ? band.color.a : 0f;

    /// <summary>How many item icons flank the row.</summary>
    public int IconCount => icons.Count;

    /// <summary>Marks a row, with the icon of <paramref name="itemId"/> at either end when it has one.</summary>
    public static void Attach(EventOptionEntry row, string itemId)
    {
        if (row == null || row.GetComponent<EventOptionFlash>() != null) return;
        var flash = row.gameObject.AddComponent<EventOptionFlash>();
        flash.Build(itemId);
    }

    private void Build(string itemId)
    {
        band = CodeUIBuilder.CreatePanel(transform, "Glow", WithAlpha(Crystal, RestAlpha), true, false);
        band.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // Drawn first, behind the label.
        band.transform.SetAsFirstSibling();

        ItemJson item = string.IsNullOrEmpty(itemId) || GameDatabase.Instance == null
            ? null : GameDatabase.Instance.Get<ItemJson>(itemId);
        Sprite sprite = item != null ? ItemIconLibrary.GetIcon(item.iconId) : null;
        if (sprite == null) return;
        foreach (float side in new[] { 0f, 1f })
        {
            Image image = CodeUIBuilder.CreatePanel(transform, side == 0f ? "Icon Left" : "Icon Right", Color.white, false, false);
            image.sprite = sprite;
            image.preserveAspect = true;
            image.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            CodeUIBuilder.Place(image.rectTransform, new Vector2(side, 0.5f), new Vector2(side, 0.5f),
                new Vector2(side == 0f ? 6f : -6f, 0f), new Vector2(IconSize, IconSize));
            icons.Add(image);
        }
    }

    /// <summary>The reveal: the band flares and fades back to its steady glow.</summary>
    public void Burst()
    {
        burstElapsed = 0f;
    }

    private void Update()
    {
        if (band == null) return;
        float alpha;
        if (burstElapsed < BurstSeconds)
        {
            burstElapsed += Wait.UnscaledDelta;
            float t = Mathf.Clamp01(burstElapsed / BurstSeconds);
            alpha = Mathf.Lerp(0.9f, RestAlpha, t * t);
        }
        else
        {
            alpha = RestAlpha + PulseAlpha * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / PulsePeriod);
        }
        band.color = WithAlpha(Crystal, alpha);
    }

    private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
}
