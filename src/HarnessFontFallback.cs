using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;

/// <summary>
/// The fonts built at run time - the narrator's, the weird look's and each HUD pack's - fall back
/// to one of the game's own fonts for a glyph they lack, and none falls back to itself.
/// </summary>
public static class HarnessFontFallback
{
    static readonly FieldInfo FontFilesField = typeof(HudPack).GetField("fontFiles", BindingFlags.NonPublic | BindingFlags.Instance);

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        if (!ctx.Passed) yield break;

        TMP_FontAsset ui = CodeUIBuilder.DefaultFont;
        TMP_FontAsset sans = HudFonts.Builtin("sans");
        ctx.Check(ui != null && sans != null, "the game's own fonts load");

        var fonts = new List<(string Name, TMP_FontAsset Font, TMP_FontAsset Expected)>
        {
            ("narrator", NarratorStrip.Font, ui),
            ("weird look", WeirdLookKit.Font, ui),
        };
        foreach (HudPack pack in HudPacks.Packs)
            if (FontFilesField?.GetValue(pack) is Dictionary<string, string> files)
                foreach (string name in files.Keys)
                    fonts.Add(($"{pack.Id} {name}", pack.Font(name), sans));

        var wrong = new List<string>();
        foreach (var (name, font, expected) in fonts)
        {
            // A font whose file is missing here isn't built at all; only the ones built are judged.
            if (font == null) { ctx.Log($"{name}: not built"); continue; }
            List<TMP_FontAsset> fallbacks = font.fallbackFontAssetTable ?? new List<TMP_FontAsset>();
            if (font == expected) continue;
            if (fallbacks.Contains(font)) wrong.Add($"{name} falls back to itself");
            else if (!fallbacks.Contains(expected)) wrong.Add($"{name} falls back to {string.Join(", ", fallbacks.Select(f => f?.name ?? "nothing"))}");
        }
        ctx.Check(wrong.Count == 0, "every font built at run time falls back to the game's own",
            wrong.Count == 0 ? string.Join(", ", fonts.Where(f => f.Font != null).Select(f => f.Name)) : string.Join("; ", wrong));
    }
}
