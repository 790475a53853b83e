/*
 * Reads newline-separated word lists ("bundles") from a resource folder and keeps each result in
 * memory per instance. A bundle name maps to a file path, the file is read once, blank and
 * '#'-prefixed lines are dropped, and later Load calls for that name return the same list. Missing
 * files and read errors produce an empty list and a log line rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ThaiGameTranslator.Ocr.Services;

public sealed class OcrResourceLoader
{
    public const string CommonWordsBundle = "common_words";
    public const string MangaTermsBundle = "manga_terms";
    public const string CommonPhrasesBundle = "common_phrases";
    public const string MangaDialoguePhrasesBundle = "manga_dialogue_phrases";
    public const string NamesAllowlistBundle = "names_allowlist";
    public const string UserGlossaryBundle = "user_glossary";
    public const string TechnicalIdentifiersBundle = "technical_identifiers";

    private readonly string _baseDir;
    private readonly Action<string>? _logger;
    /// <summary>
    /// Empty results are cached too, so a file added after the first Load is not seen by this
    /// instance.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _cache = new();

    public OcrResourceLoader(string? baseDir = null, Action<string>? logger = null)
    {
        // If the default folder cannot be found, _baseDir stays null and every bundle resolves to
        // an empty path, so all loads report missing.
        _baseDir = baseDir ?? DefaultBaseDir();
        _logger = logger;
    }

    public string BaseDir => _baseDir;

    public IReadOnlyList<string> Load(string bundleName)
    {
        if (string.IsNullOrEmpty(bundleName))
        {
            return Array.Empty<string>();
        }

        if (_cache.TryGetValue(bundleName, out var cached))
        {
            return cached;
        }

        var words = LoadFromDisk(bundleName);
        _cache[bundleName] = words;
        return words;
    }

    public IReadOnlyList<string> LoadEnglishCommonWords() => Load(CommonWordsBundle);
    public IReadOnlyList<string> LoadEnglishMangaTerms() => Load(MangaTermsBundle);
    public IReadOnlyList<string> LoadEnglishCommonPhrases() => Load(CommonPhrasesBundle);
    public IReadOnlyList<string> LoadEnglishMangaDialoguePhrases() => Load(MangaDialoguePhrasesBundle);
    public IReadOnlyList<string> LoadNamesAllowlist() => Load(NamesAllowlistBundle);
    public IReadOnlyList<string> LoadUserGlossary() => Load(UserGlossaryBundle);
    public IReadOnlyList<string> LoadTechnicalIdentifiers() => Load(TechnicalIdentifiersBundle);

    public string GetBundlePath(string bundleName)
    {
        if (string.IsNullOrEmpty(_baseDir))
        {
            return string.Empty;
        }

        // Two bundles live in their own subfolders; any other name maps to en/<name>.txt, e.g.
        // "manga_terms" gives <base>/en/manga_terms.txt.
        return bundleName switch
        {
            UserGlossaryBundle => Path.Combine(_baseDir, "user", "custom_glossary.txt"),
            TechnicalIdentifiersBundle => Path.Combine(_baseDir, "technical", "identifiers.txt"),
            _ => Path.Combine(_baseDir, "en", bundleName + ".txt"),
        };
    }

    private IReadOnlyList<string> LoadFromDisk(string bundleName)
    {
        var path = GetBundlePath(bundleName);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            _logger?.Invoke($"OcrResourceLoader: bundle={bundleName} path={path ?? "(none)"} status=missing words=0");
            return Array.Empty<string>();
        }

        try
        {
            // Duplicates are kept and file order is preserved.
            var lines = File.ReadAllLines(path);
            var words = new List<string>(lines.Length);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Trimming comes before the '#' test, so indented comment lines are skipped too.
                var trimmed = line.Trim();
                if (trimmed.StartsWith('#'))
                {
                    continue;
                }

                words.Add(trimmed);
            }

            _logger?.Invoke($"OcrResourceLoader: bundle={bundleName} path={path} words={words.Count}");
            return words;
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"OcrResourceLoader: bundle={bundleName} path={path} threw {ex.GetType().Name}: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    private static string? DefaultBaseDir()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // Resolves to <app base>/Resources/ocr next to the running assembly.
            return Path.Combine(baseDir, "Resources", "ocr");
        }
        catch
        {
            return null;
        }
    }
}
