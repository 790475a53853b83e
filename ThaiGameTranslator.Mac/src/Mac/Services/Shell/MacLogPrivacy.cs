using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>
/// Keeps the diagnostics log from carrying e-mail addresses, the home folder path or the
/// computer name into a file someone is asked to paste in an issue. Addresses become a short
/// hash, the home folder becomes <c>~</c>, and a computer name of at least
/// <see cref="MinNameLength"/> characters is replaced where it stands as a whole word.
/// </summary>
public static class MacLogPrivacy
{
    /// <summary>Shorter computer names are left alone; they would match ordinary words in the log.</summary>
    public const int MinNameLength = 4;

    private static readonly Regex EmailPattern = new(
        "[A-Za-z0-9._%+\\-]+@[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The trailing slash is trimmed, so Home + "/" below matches just once.
    /// </summary>
    private static readonly string Home =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/');

    /// <summary>null when the computer name is unknown or too short to redact.</summary>
    private static readonly Lazy<NameMatcher?> SystemName = new(
        () => NameMatcher.For(Account.MacSystemInfo.ComputerName), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary><see langword="true"/> once a name is pinned with
    /// <see cref="ComputerName"/>; the system value then stops being consulted.</summary>
    private static bool _overridden;
    private static NameMatcher? _override;

    private static NameMatcher? Current => _overridden ? _override : SystemName.Value;

    /// <summary>
    /// The name being scrubbed. Assigning pins it, for the life of the process.
    /// </summary>
    public static string? ComputerName
    {
        get => Current?.Name;
        set
        {
            _override = NameMatcher.For(value);
            _overridden = true;
        }
    }

    /// <summary>Forces the system-name read now, so later <see cref="Scrub"/> calls
    /// don't pay for it.</summary>
    public static void WarmUp() => _ = SystemName.Value;

    /// <summary>Return to the unpinned state without prejudice to the cache.</summary>
    internal static void UseSystemName()
    {
        _overridden = false;
        _override = null;
    }

    public static string User(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "-";
        var digest = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
        // Four bytes of hash give eight hex digits: the same address maps to the same tag every
        // time, and the address itself is not written out.
        return "user#" + Convert.ToHexString(digest, 0, 4).ToLowerInvariant();
    }

    /// <summary>Replaces e-mail addresses, the home folder and the computer name in one log line.</summary>
    public static string Scrub(string line)
    {
        if (string.IsNullOrEmpty(line)) return line ?? string.Empty;

        // Addresses are replaced before paths, so an address inside a path is hashed and not split
        // up.
        var scrubbed = EmailPattern.Replace(line, m => User(m.Value));

        // Skipped for an empty or root home path, which would match nearly every path.
        if (Home.Length > 1)
        {
            scrubbed = scrubbed.Replace(Home + "/", "~/", StringComparison.Ordinal);
            // The home folder at the very end of the line, or followed by a quote or a space, is
            // replaced; a longer name that only starts with it, such as the home path plus "x", is
            // left alone.
            if (scrubbed.EndsWith(Home, StringComparison.Ordinal))
                scrubbed = scrubbed[..^Home.Length] + "~";
            scrubbed = scrubbed
                .Replace(Home + "\"", "~\"", StringComparison.Ordinal)
                .Replace(Home + " ", "~ ", StringComparison.Ordinal);
        }

        var name = Current;
        if (name != null) scrubbed = name.Pattern.Replace(scrubbed, "<computer-name>");
        return scrubbed;
    }

    private sealed record NameMatcher(string Name, Regex Pattern)
    {
        public static NameMatcher? For(string? name)
        {
            var trimmed = name?.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.Length < MinNameLength) return null;
            // The lookbehind also stops on '.', '/' and '@', so the name inside a host, a path or
            // an address is not replaced; the lookahead still allows a name followed by a period.
            return new NameMatcher(trimmed, new Regex(
                "(?<![\\p{L}\\p{N}\\p{M}_\\-./\\\\@#])" + Regex.Escape(trimmed) +
                "(?![\\p{L}\\p{N}\\p{M}_\\-/\\\\@]|\\.[\\p{L}\\p{N}])",
                RegexOptions.CultureInvariant));
        }
    }
}
