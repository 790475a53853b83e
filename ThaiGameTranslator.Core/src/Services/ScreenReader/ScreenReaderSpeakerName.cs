using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>
/// Finds the speaker's name plate in a dialogue box read: "Name: line", "Name「line」", or a short
/// first row above the line itself.
/// </summary>
public static class ScreenReaderSpeakerName
{
    /// <summary>Longest text (after <see cref="Normalize"/>) that still counts as a name.</summary>
    public const int MaxNameLength = 16;

    private static readonly Regex InlineName = new(
        @"^(?<name>[^:：「『\n]{1,24}?)\s*(?:[:：]\s*|(?=[「『]))(?<body>.+)$", RegexOptions.Compiled);

    private static readonly char[] Decorations = "【】「」『』[]()（）<>《》:：-—_ \t".ToCharArray();

    /// <summary>The name without brackets, colons and surrounding spaces; "" when nothing is left.</summary>
    public static string Normalize(string? raw) => (raw ?? string.Empty).Trim().Trim(Decorations).Trim();

    /// <summary>The name (null when the read has none) and the dialogue without it, one row a line.</summary>
    public static (string? Name, string Body) SplitNameAndBody(string? text)
    {
        var rows = (text ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (rows.Count == 0) return (null, string.Empty);

        var inline = InlineName.Match(rows[0]);
        if (inline.Success && LooksLikeName(inline.Groups["name"].Value))
            return (Normalize(inline.Groups["name"].Value),
                string.Join("\n", new[] { inline.Groups["body"].Value.Trim() }.Concat(rows.Skip(1))));
        if (rows.Count >= 2 && LooksLikeName(rows[0]))
            return (Normalize(rows[0]), string.Join("\n", rows.Skip(1)));
        return (null, string.Join("\n", rows));
    }

    /// <summary>Short, no sentence punctuation, not a number, at most three words.</summary>
    private static bool LooksLikeName(string candidate)
    {
        var name = Normalize(candidate);
        return name.Length is > 0 and <= MaxNameLength
            && name.IndexOfAny(".!?。！？…、,".ToCharArray()) < 0
            && !name.All(c => char.IsDigit(c) || char.IsWhiteSpace(c))
            && name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3;
    }
}
