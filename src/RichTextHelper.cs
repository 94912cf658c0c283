/*
 * Strips tags into plainText and cuts the raw tagged text after a given number of visible
 * characters, not counting tags.
 */
using System;
using System.Text.RegularExpressions;

public class RichTextHelper
{
    private string rawText;
    public string plainText;

    public RichTextHelper(string input)
    {
        rawText = input;
        plainText = StripRichTextTags(input);
    }

    private string StripRichTextTags(string input)
    {
        return Regex.Replace(input, "<.*?>", string.Empty);
    }

    public string GetVisibleTextUpTo(int charCount)
    {
        int visibleCount = 0;
        int rawIndex = 0;

        while (visibleCount < charCount && rawIndex < rawText.Length)
        {
            // For "<b>Hi</b>" and charCount 1, "<b>" is skipped and 'H' counted, giving "<b>H".
            // Tags after the last counted character are dropped.
            if (rawText[rawIndex] == '<') {
                // Skip until end of tag
                while (rawIndex < rawText.Length && rawText[rawIndex] != '>') rawIndex++;
                rawIndex++; // skip '>'
            } else {
                visibleCount++;
                rawIndex++;
            }
        }

        // An unclosed '<' leaves rawIndex one past the end, hence the Min.
        return rawText.Substring(0, Math.Min(rawIndex, rawText.Length));
    }
}
