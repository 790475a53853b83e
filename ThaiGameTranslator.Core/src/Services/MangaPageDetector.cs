/*
 * Guesses whether a window or page shows manga-style comics from any mix of window title, URL,
 * hostname and path, all of which may be null. Each input is lower-cased once, and then a series
 * of checks runs from most specific to least specific. The first hit returns true. The checks are:
 * listed site names anywhere in host, URL or title; genre words as whole tokens in the host; genre
 * folders in the path; scanlation names in the title; and genre words as whole tokens in the
 * title.
 */
using System;

namespace ThaiGameTranslator.Core.Services;

public static class MangaPageDetector
{
    private static readonly string[] KnownMangaHosts =
    {
        "asurascans", "mangaclash", "mangadex", "mangakakalot", "mangapark",
        "webtoons", "mangahub", "mangabuddy", "mangafire", "mangafox",
        "mangareader", "mangaowl", "manhuaplus", "manhuabox", "manhwaclan",
        "flamescans", "reaperscans", "cosmicscans", "leviatanscans",
    };

    public static bool IsMangaPage(
        string? windowTitle = null,
        string? url = null,
        string? hostname = null,
        string? path = null)
    {
        // Null inputs become empty strings, so every later check can run without null guards and
        // simply finds no match.
        var titleLower = (windowTitle ?? string.Empty).ToLowerInvariant();
        var urlLower = (url ?? string.Empty).ToLowerInvariant();
        var hostLower = (hostname ?? string.Empty).ToLowerInvariant();
        var pathLower = (path ?? string.Empty).ToLowerInvariant();

        foreach (var host in KnownMangaHosts)
        {
            if (hostLower.Contains(host, StringComparison.Ordinal)) return true;
            if (urlLower.Contains(host, StringComparison.Ordinal)) return true;
            if (titleLower.Contains(host, StringComparison.Ordinal)) return true;
        }

        // The host test uses token matching, so the word must stand alone. "manga.example.com"
        // matches, but "romangame.com" does not, because letters sit on both sides of "manga".
        if (ContainsToken(hostLower, "manga") ||
            ContainsToken(hostLower, "manhwa") ||
            ContainsToken(hostLower, "manhua") ||
            ContainsToken(hostLower, "comic") ||
            ContainsToken(hostLower, "scanlation"))
        {
            return true;
        }

        // The slashes on both sides make these folder-name checks. For example, "/manga/123"
        // matches, while "/mangaka/" does not.
        if (pathLower.Contains("/comics/") ||
            pathLower.Contains("/comic/") ||
            pathLower.Contains("/manga/") ||
            pathLower.Contains("/manhwa/") ||
            pathLower.Contains("/manhua/") ||
            pathLower.Contains("/webtoons/") ||
            pathLower.Contains("/webtoon/"))
        {
            return true;
        }

        if (titleLower.Contains("asura scans") ||
            titleLower.Contains("reaper scans") ||
            titleLower.Contains("flame scans") ||
            titleLower.Contains("cosmic scans") ||
            titleLower.Contains("leviatan scans") ||
            titleLower.Contains("asurascans") ||
            titleLower.Contains("scanlation"))
        {
            return true;
        }

        // The title uses "comics" rather than "comic", so a title with only "comic" does not match
        // here.
        if (ContainsToken(titleLower, "manga") ||
            ContainsToken(titleLower, "manhwa") ||
            ContainsToken(titleLower, "manhua") ||
            ContainsToken(titleLower, "comics") ||
            ContainsToken(titleLower, "webtoon") ||
            ContainsToken(titleLower, "webtoons"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans every occurrence of the token and accepts one only if the characters on both sides are
    /// not letters or digits, or are the ends of the string. For example, "my-manga" matches at
    /// index 3, because '-' comes before it and the string ends after it. In "mangas", the first
    /// hit fails on the trailing 's'; the search then resumes at the next index and finds nothing
    /// more.
    /// </summary>
    private static bool ContainsToken(string haystack, string token)
    {
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(token)) return false;
        var idx = haystack.IndexOf(token, StringComparison.Ordinal);
        while (idx >= 0)
        {
            var leftOk = idx == 0 || !char.IsLetterOrDigit(haystack[idx - 1]);
            var rightPos = idx + token.Length;
            var rightOk = rightPos >= haystack.Length || !char.IsLetterOrDigit(haystack[rightPos]);
            if (leftOk && rightOk) return true;
            idx = haystack.IndexOf(token, idx + 1, StringComparison.Ordinal);
        }
        return false;
    }
}
