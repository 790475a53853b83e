namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

/// <summary>
/// Adds or removes the Thai font plugin's entry in js/plugins.js (<c>var $plugins = [ ... ];</c>)
/// as text, leaving every other byte of the file as it was.
/// </summary>
public static class PluginsJsEditor
{
    public const string PluginName = "TGTThaiFontPatch";

    private const string Entry =
        "{\"name\":\"" + PluginName + "\",\"status\":true,\"description\":\"Thai font\",\"parameters\":{}}";

    /// <param name="Reason">"added", "already_present", "no_plugins_array", "no_array_closer";
    /// for removal "removed_existing" or "not_present".</param>
    public sealed record EditResult(bool Added, string PatchedText, string Reason);

    public static EditResult InsertPluginEntry(string text)
    {
        if (FindArray(text) is not { } array) return new EditResult(false, text, "no_plugins_array");
        if (array.Close < 0) return new EditResult(false, text, "no_array_closer");
        if (FindEntry(text, array) is not null) return new EditResult(false, text, "already_present");
        var inner = text[(array.Open + 1)..array.Close];
        var separator = inner.Trim().Length > 0 ? "," : string.Empty;
        // The new entry goes right after the last one, before the array's closing bracket.
        var last = array.Open + 1 + inner.TrimEnd().Length;
        return new EditResult(true, text[..last] + separator + "\n" + Entry + text[last..], "added");
    }

    public static EditResult RemovePluginEntry(string text)
    {
        if (FindArray(text) is not { Close: >= 0 } array || FindEntry(text, array) is not { } entry)
            return new EditResult(false, text, "not_present");
        var (start, end) = entry;
        // Take one neighbouring comma with the entry so the array stays valid JavaScript.
        var after = end;
        while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
        if (after < text.Length && text[after] == ',') end = after + 1;
        else
        {
            var before = start - 1;
            while (before > array.Open && char.IsWhiteSpace(text[before])) before--;
            if (text[before] == ',') start = before;
        }
        return new EditResult(false, text[..start] + text[end..], "removed_existing");
    }

    private static (int Open, int Close)? FindArray(string text)
    {
        var m = System.Text.RegularExpressions.Regex.Match(text, @"\$plugins\s*=\s*\[");
        if (!m.Success) return null;
        var open = m.Index + m.Length - 1;
        return (open, MatchingClose(text, open));
    }

    /// <summary>Start and end (exclusive) of our entry's object inside the array.</summary>
    private static (int Start, int End)? FindEntry(string text, (int Open, int Close) array)
    {
        for (var i = array.Open + 1; i < array.Close; i++)
        {
            if (text[i] != '{') continue;
            var close = MatchingClose(text, i);
            if (close < 0) return null;
            if (System.Text.RegularExpressions.Regex.IsMatch(text[i..(close + 1)], "^\\{\\s*\"name\"\\s*:\\s*\"" + PluginName + "\""))
                return (i, close + 1);
            i = close;
        }
        return null;
    }

    /// <summary>Index of the bracket closing the one at <paramref name="open"/>, skipping strings; -1 when none.</summary>
    private static int MatchingClose(string text, int open)
    {
        var depth = 0;
        char? quote = null;
        for (var i = open; i < text.Length; i++)
        {
            var c = text[i];
            if (quote is not null)
            {
                if (c == '\\') i++;
                else if (c == quote) quote = null;
                continue;
            }
            if (c is '"' or '\'') quote = c;
            else if (c is '[' or '{') depth++;
            else if (c is ']' or '}' && --depth == 0) return i;
        }
        return -1;
    }
}
