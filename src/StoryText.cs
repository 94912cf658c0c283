using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The story's words and how a line is put together: numbers spelled out, lists joined the
/// way a person says them, and <c>{token}</c>s filled from what the moment knows. A line
/// always starts with a capital, and a line with a token the moment cannot fill is not said.
/// </summary>
public static class StoryText
{
    private static readonly Regex Token = new Regex(@"\{([A-Za-z0-9_.]+)\}", RegexOptions.Compiled);

    private static readonly string[] Ones =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    };

    private static readonly string[] Tens =
    {
        "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety",
    };

    /// <summary>The token names a text uses, without their braces.</summary>
    public static IEnumerable<string> Tokens(string text)
    {
        if (string.IsNullOrEmpty(text)) return Enumerable.Empty<string>();
        return Token.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value);
    }

    /// <summary>
    /// The text with every token filled, starting with a capital; null when a token has no
    /// value (or the text is null), so the line is not said.
    /// </summary>
    public static string Fill(string text, Dictionary<string, string> values)
    {
        if (text == null) return null;
        bool missing = false;
        string filled = Token.Replace(text, m =>
        {
            if (values != null && values.TryGetValue(m.Groups[1].Value, out string value) && !string.IsNullOrEmpty(value))
                return value;
            missing = true;
            return m.Value;
        });
        return missing ? null : Capitalise(filled);
    }

    /// <summary>The text with its first letter upper-cased.</summary>
    public static string Capitalise(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>"A", "A and B", "A, B and C".</summary>
    public static string List(IEnumerable<string> parts)
    {
        List<string> items = (parts ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (items.Count == 0) return string.Empty;
        if (items.Count == 1) return items[0];
        return string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
    }

    /// <summary>A number in words: 42 is "forty-two", 101 is "one hundred and one".</summary>
    public static string Cardinal(int number)
    {
        if (number < 0) return "minus " + Cardinal(-number);
        if (number < 20) return Ones[number];
        if (number < 100)
        {
            string tens = Tens[number / 10];
            return number % 10 == 0 ? tens : tens + "-" + Ones[number % 10];
        }
        if (number < 1000) return Scale(number, 100, "hundred");
        if (number < 1000000) return Scale(number, 1000, "thousand");
        return Scale(number, 1000000, "million");
    }

    /// <summary>A place in words: 1 is "first", 43 is "forty-third", 1000 is "one thousandth".</summary>
    public static string Ordinal(int number)
    {
        string words = Cardinal(number);
        // Only the last word turns into its ordinal form.
        int split = System.Math.Max(words.LastIndexOf(' '), words.LastIndexOf('-')) + 1;
        string head = words.Substring(0, split);
        string last = words.Substring(split);
        return head + OrdinalWord(last);
    }

    private static string Scale(int number, int unit, string name)
    {
        string head = Cardinal(number / unit) + " " + name;
        int rest = number % unit;
        if (rest == 0) return head;
        // British usage: "one hundred and one", "one thousand and five".
        return rest < 100 ? head + " and " + Cardinal(rest) : head + " " + Cardinal(rest);
    }

    private static string OrdinalWord(string word)
    {
        switch (word)
        {
            case "one": return "first";
            case "two": return "second";
            case "three": return "third";
            case "five": return "fifth";
            case "eight": return "eighth";
            case "nine": return "ninth";
            case "twelve": return "twelfth";
        }
        if (word.EndsWith("y")) return word.Substring(0, word.Length - 1) + "ieth";
        return word + "th";
    }
}
