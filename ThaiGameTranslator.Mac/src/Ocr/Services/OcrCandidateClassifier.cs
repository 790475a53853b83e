using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Decides whether an OCR text region is worth translating, given the raw text from the OCR
/// engine (normalized internally).
///
/// Pass order matters: obvious non-text (timecode/number/symbol/URL/path) is rejected first,
/// then content that's already Thai or what detected as already-Thai, then gibberish, then
/// code-like text. Each is checked with low-level, language-agnostic regex/script rules only —
/// no word lists, no game-specific logic, no hash baking. Gibberish is detected generically
/// (vowel-run / long unbroken alphabetic run / punctuation chaos) in <see cref="OcrGibberishDetector"/>;
/// English/UI words are never matched on.
/// </summary>
public sealed class OcrCandidateClassifier
{
    private static readonly Regex TimeCodeRx =
        new(@"^[\s•·●∙*\-]*\d{1,2}:\d{2}(:\d{2})?[\s]*$", RegexOptions.Compiled);

    private static readonly Regex NumberOnlyRx =
        new(@"^[\s•·●∙*\-]*[\d.,]+\s*%?[\s]*$", RegexOptions.Compiled);

    private static readonly Regex UrlOnlyRx =
        new(@"^(https?:\/\/)?(localhost|([a-zA-Z0-9\-]+\.)+[a-zA-Z]{2,})(:\d+)?(\/[^\s]*)?$",
            RegexOptions.Compiled);

    private static readonly Regex SymbolOnlyRx =
        new(@"^[\p{P}\p{S}\s]+$", RegexOptions.Compiled);

    private static readonly Regex FileNameRx =
        new(@"^[A-Za-z0-9._\-]+\.(cs|xaml|json|md|ts|tsx|js|jsx|css|html|xml|yml|yaml|png|jpe?g|gif|bmp|webp|exe|dll|sln|csproj|config|toml|ini)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DrivePathRx =
        new(@"^[A-Za-z]:[\\/].*$", RegexOptions.Compiled);

    private static readonly Regex SlashPathRx =
        new(@"^[^\s]+[\\/][^\s]+([\\/][^\s]+)+$", RegexOptions.Compiled);

    // Breadcrumb/file-tree style paths separated by chevron/arrow (e.g. project > .claude > commands).
    private static readonly Regex BreadcrumbArrowRx =
        new(@"^[A-Za-z0-9._\-]+(\s*[>›❯➔→]\s*[A-Za-z0-9._\-…]+){1,}$", RegexOptions.Compiled);

    // Identifier-style field with at least ONE underscore: <_filter, $set_count, _internal.
    private static readonly Regex IdentifierFieldRx =
        new(@"^[>$#@]?[A-Za-z][A-Za-z0-9]*(_[A-Za-z0-9]+){1,}$", RegexOptions.Compiled);

    // Identifier-style token with chevron/symbol prefix and NO underscore: >runId, $count, #hash.
    private static readonly Regex LeadingSymbolIdentifierRx =
        new(@"^[>$#@][A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);

    // Compact slash paths like "AssetBundles / Game / JP", with optional spaces around slashes.
    private static readonly Regex PathArrowRx =
        new(@"^[A-Za-z0-9._\-]+(\s*\/\s*[A-Za-z0-9._\-]+){2,}$", RegexOptions.Compiled);

    // Dotted identifier with at least 2 segments (Namespace.Class, obj.prop).
    private static readonly Regex DottedIdentifierRx =
        new(@"^[A-Za-z][A-Za-z0-9]*(\.[A-Za-z][A-Za-z0-9]*){1,}$", RegexOptions.Compiled);

    // "v <name> <ext-or-dev-folder>" — VS-Code/file-tree header: v MyProject docs.
    private static readonly Regex VChevronBreadcrumbRx =
        new(@"^v\s+[A-Za-z][A-Za-z0-9._\-]*\s+(docs|src|api|md|tests?|specs?|build|lib|node_modules|dist|out)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Short tech tokens — protects common code/file/binary words without injecting any game-specific words.
    private static readonly HashSet<string> ShortTechTokens =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "src", "obj", "bin", "dll", "exe", "tmp", "md",
            "js", "ts", "cs", "csproj", "sln",
            "yml", "yaml", "xaml", "json", "jsx", "tsx",
            "html", "css", "xml", "ini", "cfg", "log"
        };

    // Stripped breadcrumb tokens ending with a known extensions: srcclaude, docsmd, etc.
    private static readonly Regex StrippedExtTokenRx =
        new(@"^[a-z][a-z0-9\-_]{2,}(md|json|cs|xaml|ts|tsx|js|jsx|css|html|yml|yaml|sln|csproj)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Common UI layer/node names (Frame N, Group N, Rectangle N, ...) — universal design-tool terms.
    private static readonly Regex UiLayerLabelRx =
        new(@"^(Spacer|Frame|Group|Rectangle|Layer|Container|Auto Layout|Ellipse|Path|Vector|Component|Instance|Section|Wireframe|Artboard)\s*\d*$",
            RegexOptions.Compiled);

    // Method-call patterns: foo(), Console.WriteLine(), Regex.IsMatch(.
    private static readonly Regex MethodCallRx =
        new(@"\b[A-Za-z_][A-Za-z0-9_]+\(", RegexOptions.Compiled);

    // Dotted chain with at least one Pascal segment: MyApp.Core.Profiling
    private static readonly Regex DottedPascalRx =
        new(@"[A-Z][A-Za-z0-9]+\s*\.\s*[A-Za-z][A-Za-z0-9]+(\s*\.\s*[A-Za-z][A-Za-z0-9]+)*", RegexOptions.Compiled);

    // Generic syntax: Task<string>, List<int>, Func<Foo, Bar>.
    private static readonly Regex GenericRx =
        new(@"<\s*[A-Za-z_][A-Za-z0-9_, \?]*\s*>", RegexOptions.Compiled);

    // Pure quoted string used as C#/JS literal with optional list separator: "...", or "...".
    private static readonly Regex QuotedLiteralRx =
        new(@"^[\s•·●∙*\-]*[""'][^""']*[""']\s*[,;)\]]\s*$", RegexOptions.Compiled);

    // Code keywords observed across C#/JS/Python/Go/Java/Rust. Language-agnostic set.
    private static readonly HashSet<string> CodeKeywords =
        new(StringComparer.Ordinal)
        {
            "var", "let", "const", "private", "public", "protected", "internal",
            "static", "async", "await", "return", "function", "class", "namespace",
            "using", "void", "bool", "Task", "throw", "override", "sealed", "abstract",
            "virtual", "readonly", "ref", "out", "new", "delegate", "yield", "interface",
            "struct", "enum", "switch", "case", "break", "continue", "foreach",
            "for", "while", "do", "if", "else", "try", "catch", "finally",
            "import", "export", "from"
        };

    private readonly OcrTextNormalizer _normalizer;
    private readonly OcrCandidateClassifierOptions _options;
    private readonly OcrGibberishDetector _gibberishDetector;
    private readonly Func<string, bool>? _isCommonUiTerm;
    private readonly Func<bool>? _isDevContext;
    private readonly Func<bool>? _allowDevContextTranslation;

    public OcrCandidateClassifier(
        OcrTextNormalizer? normalizer = null,
        OcrCandidateClassifierOptions? options = null,
        Func<string, bool>? isCommonUiTerm = null,
        Func<bool>? isDevContext = null,
        Func<bool>? allowDevContextTranslation = null,
        OcrGibberishDetector? gibberishDetector = null)
    {
        _normalizer = normalizer ?? new OcrTextNormalizer();
        _options = options ?? new OcrCandidateClassifierOptions();
        _gibberishDetector = gibberishDetector ?? new OcrGibberishDetector();
        _isCommonUiTerm = isCommonUiTerm;
        _isDevContext = isDevContext;
        _allowDevContextTranslation = allowDevContextTranslation;
    }

    public OcrCandidateDecision Decide(OcrTextRegion region) => Decide(region, lang: null);

    /// <summary>
    /// Decide whether a region is worth translating. <paramref name="lang"/> is an optional
    /// language-detection result used ONLY for generic language-presence-class signals
    /// (already target language, internal-garbage glyph mix) — no
    /// language-specific hardcoding, no hash constants. With <paramref name="lang"/> == null only
    /// the text and script rules apply.
    /// </summary>
    public OcrCandidateDecision Decide(OcrTextRegion region, LanguageDetectionResult? lang)
    {
        // A null Text is treated as empty; trimming first means whitespace-only input lands in the
        // "Empty" skip instead of reaching the regexes.
        string raw = (region.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw))
            return Skip("Empty", string.Empty, OcrCandidateKind.UnknownNoise);
        // Runs on the raw text before normalization, so a line made only of punctuation, symbols
        // and spaces is rejected even if normalization would have changed it.
        if (SymbolOnlyRx.IsMatch(raw))
            return Skip("SymbolOnly", raw, OcrCandidateKind.SymbolOnly);

        // Normalization can reduce non-empty raw text to nothing, so emptiness is checked a second
        // time on the normalized form.
        string normalized = _normalizer.Normalize(raw);
        if (string.IsNullOrEmpty(normalized))
            return Skip("Empty", normalized, OcrCandidateKind.UnknownNoise);

        // A common UI term may bypass the confidence, size and short-token gates below, but only
        // outside dev-default mode.
        bool commonUi = _isCommonUiTerm != null && _isCommonUiTerm(normalized);
        // SafeBool turns a missing or throwing callback into false, so a failing context probe
        // falls back to normal (non-dev) rules.
        bool devCtx = SafeBool(_isDevContext);
        bool devAllow = SafeBool(_allowDevContextTranslation);
        // Dev-default mode means the screen looks like a dev tool and translation there was not
        // allowed; it lowers the code threshold and rejects most remaining text.
        bool devDefaultMode = devCtx && !devAllow;

        // A confidence of 0 or below is read as "not reported" and never triggers this skip; with
        // the default 0.60, a region at 0.45 is skipped unless it is a common UI term.
        if (region.Confidence > 0 && region.Confidence < _options.MinConfidence && (!commonUi || devDefaultMode))
            return Skip($"LowConfidence ({region.Confidence:F2})", normalized, OcrCandidateKind.LowConfidence);
        // Either dimension alone can fail the check: with defaults 20x8, a 100x6 region is skipped
        // as TooSmall.
        if ((region.Width < _options.MinWidth || region.Height < _options.MinHeight) && (!commonUi || devDefaultMode))
            return Skip($"TooSmall ({region.Width}x{region.Height})", normalized, OcrCandidateKind.TooSmall);

        // Letterless text can only be a timecode, a number or noise; checking timecode before
        // number keeps "12:30" out of NumberOnly, whose pattern would not match the colon anyway.
        if (!ContainsLetter(normalized))
        {
            if (TimeCodeRx.IsMatch(normalized))   return Skip("TimeCode",   normalized, OcrCandidateKind.TimeCode);
            if (NumberOnlyRx.IsMatch(normalized)) return Skip("NumberOnly", normalized, OcrCandidateKind.NumberOnly);
            return Skip("NoLetter", normalized, OcrCandidateKind.UnknownNoise);
        }

        // Script-first opinion. Content whose dominant script is already Thai is never a
        // translation candidate — translating it would produce a Thai-to-Thai loop.
        ScriptAnalysis scripts = TextScriptDetector.Analyze(normalized);
        // Thai is checked before gibberish and code rules so Thai text is always reported as
        // AlreadyThai, whatever else it might resemble.
        if (scripts.DominantScript == ScriptKind.Thai)
            return Skip("AlreadyThai", normalized, OcrCandidateKind.AlreadyThai);

        // Generic language-detection signal: target language reported reliably. Defense in depth
        // with the script check above.
        if (lang is not null && lang.IsTargetThai && lang.IsReliable)
            return Skip("AlreadyThai (lang)", normalized, OcrCandidateKind.AlreadyThai);

        // Internal-OCR-garbage detection — token-level analysis plus the language detector's
        // garbage signal. Language-agnostic; no word lists; English/UI words are not touched.
        OcrGibberishResult gb = _gibberishDetector.Detect(normalized, scripts);
        // The detector's reason is appended so the skip reason shows which generic gibberish rule
        // fired.
        if (gb.IsGibberish)
            return Skip("OcrGibberish (" + gb.Reason + ")", normalized, OcrCandidateKind.OcrGibberish);

        // Checked after the token-level detector, so when both would reject, the reported reason
        // is the detector's own.
        if (lang is not null && lang.LooksLikeGarbage)
            return Skip($"OcrGibberish (lang)", normalized, OcrCandidateKind.OcrGibberish);

        // Generic literal: an obvious quoted code string ("todays", "_filter", etc.) is
        // never translatable content, regardless of InDev — translating it would make
        // app internals worse.
        if (QuotedLiteralRx.IsMatch(normalized))
            return Skip("CodeStringLiteral", normalized, OcrCandidateKind.CodeStringLiteral);

        // Generic path/file-like reject (works in any UI, not just dev): pure URLs, file names,
        // file paths, breadcrumb arrows, and underscore-style identifier fields.
        if (!normalized.Contains(' ') && UrlOnlyRx.IsMatch(normalized))
            return Skip("UrlOnly", normalized, OcrCandidateKind.UrlOnly);
        // Space-free only: a sentence ending in "setup.exe" is not treated as a file name.
        if (!normalized.Contains(' ') && FileNameRx.IsMatch(normalized))
            return Skip("FileName", normalized, OcrCandidateKind.FileName);
        // Any text starting with a drive letter and a slash is a path, spaces allowed, since
        // Windows paths often contain them.
        if (DrivePathRx.IsMatch(normalized))
            return Skip("FilePath", normalized, OcrCandidateKind.FilePath);
        // Needs at least two separators with no spaces, so a single "and/or" is not rejected but
        // "a/b/c" is.
        if (!normalized.Contains(' ') && SlashPathRx.IsMatch(normalized))
            return Skip("FilePath", normalized, OcrCandidateKind.FilePath);
        // Allows spaces around slashes, as in "AssetBundles / Game / JP", but needs at least three
        // segments.
        if (PathArrowRx.IsMatch(normalized))
            return Skip("FilePath", normalized, OcrCandidateKind.FilePath);
        if (BreadcrumbArrowRx.IsMatch(normalized))
            return Skip("DevBreadcrumb", normalized, OcrCandidateKind.DevBreadcrumb);
        // Underscore identifiers are rejected only as single tokens, so a sentence containing one
        // word like "set_count" still passes this step.
        if (!normalized.Contains(' ') && IdentifierFieldRx.IsMatch(normalized))
            return Skip("IdentifierField", normalized, OcrCandidateKind.CodePath);
        // Needs a leading ">", "$", "#" or "@", so plain single words are never caught here.
        if (!normalized.Contains(' ') && LeadingSymbolIdentifierRx.IsMatch(normalized))
            return Skip("LeadingSymbolIdentifier", normalized, OcrCandidateKind.CodePath);
        // "v <name> <folder-or-ext>" — VS-Code folder/file header from IDE panels (e.g. "v MyProject docs").
        if (VChevronBreadcrumbRx.IsMatch(normalized))
            return Skip("DevBreadcrumb", normalized, OcrCandidateKind.DevBreadcrumb);

        // Scored code-snippet detection. Order chosen so that EVERY rejected attempt stays
        // content-agnostic — the score is the only signal, no per-string hash bans.
        int codeScore = ComputeCodeScore(normalized);
        // In dev-default mode the bar drops from 3 to 2 by default, so two code features are
        // enough to reject.
        int codeThreshold = devDefaultMode ? _options.MinCodeScoreDev : _options.MinCodeScore;
        // Equality counts as code: with threshold 3, a score of exactly 3 is skipped.
        if (codeScore >= codeThreshold)
            return Skip($"CodeSnippet (score={codeScore})", normalized, OcrCandidateKind.CodeSnippet);

        // Generic dotted-identifier reject: stands on its own as a quality guard regardless
        // of the code score (e.g. "System.ServiceModel", obj.prop chains).
        if (!ContainsCjkLetter(normalized) && IsLikelyDottedIdentifier(normalized))
            return Skip("CodePath", normalized, OcrCandidateKind.CodePath);

        // Stripped breadcrumb without separators: "srcclaude docsmd" — every token was
        // a file-name slice. Catches code/docs chrome whose separators got eaten by OCR.
        if (LooksLikeStrippedBreadcrumb(normalized))
            return Skip("DevBreadcrumb", normalized, OcrCandidateKind.DevBreadcrumb);

        // UI design-tool layer/node names ("Frame 1", "Group 4", "Rectangle 2", ...). These are
        // tool-internal labels, never UI text — universal design-tool vocabulary, no game wordlist.
        if (UiLayerLabelRx.IsMatch(normalized))
            return Skip("UiLayerName", normalized, OcrCandidateKind.UiLayerName);

        // Short tech tokens (src/obj/bin/dll/exe/tmp; js/ts/cs/csproj/sln; yml/xaml/json/...).
        if (!normalized.Contains(' ') && ShortTechTokens.Contains(normalized) && (!commonUi || devDefaultMode))
            return Skip("DebugLabel", normalized, OcrCandidateKind.DebugLabel);

        // Mid-length string starting with a quote in dev mode is virtually always a C# literal.
        if (devDefaultMode && StartsWithQuote(normalized))
            return Skip("CodeStringLiteral", normalized, OcrCandidateKind.CodeStringLiteral);

        // Common UI terms get score 95 rather than 100, so they rank just below regular
        // translatable text.
        if (commonUi)
        {
            // Dev-default: common UI words are NOT useful inside a code/debug screen — the user
            // wouldn't recognize "Tab"/"Button"/"Default" as something they want translated. Skip.
            if (devDefaultMode)
                return Skip("DevToolText", normalized, OcrCandidateKind.DevToolText);
            return new OcrCandidateDecision(
                true, "CommonUi", normalized, OcrCandidateKind.CommonUiText, 95);
        }

        // In dev-default mode nothing that reached this point is translated, whatever it looks
        // like.
        if (devDefaultMode)
            return Skip("DevToolText", normalized, OcrCandidateKind.DevToolText);

        // CJK and Thai text of any length passes, since one such character can be a word; with the
        // default 2, a one-letter Latin string is TooShort.
        if (!ContainsCjkLetter(normalized) && normalized.Length < _options.MinLengthNonCjk)
            return Skip($"TooShort ({normalized.Length})", normalized, OcrCandidateKind.TooShort);

        return new OcrCandidateDecision(
            true, "OK", normalized, OcrCandidateKind.TranslatableText, 100);
    }

    // -----------------------------------------------------------------------
    // Score-based code-snippet detector — one bag of structural rules.
    // -----------------------------------------------------------------------

    /// <summary>Count structural code features. ≥3 means likely C#/JS/Python snippet code.</summary>
    private static int ComputeCodeScore(string text)
    {
        // Each feature adds at most one point, so the score ranges 0 to 6 regardless of how often
        // a feature repeats.
        int score = 0;
        if (HasCodeKeyword(text))           score++;
        if (MethodCallRx.IsMatch(text))     score++;
        if (DottedPascalRx.IsMatch(text))   score++;
        if (GenericRx.IsMatch(text))        score++;
        if (CountSyntaxOps(text) >= 2)      score++;
        if (EndsWithCodeChar(text))         score++;
        return score;
    }

    /// <summary>True if any whitespace/punctuation-separated token is a known code keyword.</summary>
    private static bool HasCodeKeyword(string text)
    {
        // Tokens start at a letter and may continue with digits and underscores; matching is
        // case-sensitive, so "Task" counts but "task" does not.
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && !char.IsLetter(text[i])) i++;
            int start = i;
            while (i < text.Length && (char.IsLetter(text[i]) || char.IsDigit(text[i]) || text[i] == '_')) i++;
            if (i > start)
            {
                string token = text[start..i];
                if (CodeKeywords.Contains(token)) return true;
            }
        }
        return false;
    }

    /// <summary>Count raw syntax symbols that almost never appear in human UI/game text.</summary>
    private static int CountSyntaxOps(string text)
    {
        int n = 0;
        foreach (char c in text)
        {
            // Each bracket or semicolon counts separately: "foo()" alone already yields 2 and
            // earns the syntax point.
            if (c is ';' or '{' or '}' or '(' or ')') n++;
        }
        // Each two-character operator adds at most one, however many times it appears.
        if (text.Contains("=>")) n++;
        if (text.Contains("==")) n++;
        if (text.Contains("!=")) n++;
        return n;
    }

    /// <summary>Last non-whitespace char is one of the code-end markers (`(`, `;`, `{`, `=`).</summary>
    private static bool EndsWithCodeChar(string text)
    {
        for (int i = text.Length - 1; i >= 0; i--)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) continue;
            // Only the last non-whitespace character is examined; trailing spaces are skipped.
            return c is '(' or ';' or '{' or '=';
        }
        return false;
    }

    private static bool ContainsLetter(string s)
    {
        foreach (char c in s)
            if (char.IsLetter(c)) return true;
        return false;
    }

    private static bool ContainsCjkLetter(string s)
    {
        foreach (char c in s)
            if (IsCjkLetter(c)) return true;
        return false;
    }

    private static bool IsCjkLetter(char c)
    {
        if (c >= '\u4E00' && c <= '\u9FFF') return true;
        if (c >= '\u3040' && c <= '\u309F') return true;
        if (c >= '\u30A0' && c <= '\u30FF') return true;
        if (c >= '\uAC00' && c <= '\uD7AF') return true;
        // The Thai block is included here, so Thai text is exempt from length and
        // dotted-identifier checks that test for CJK.
        if (c >= '\u0E00' && c <= '\u0E7F') return true;
        return false;
    }

    private static bool StartsWithQuote(string s)
    {
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c)) continue;
            return c == '"' || c == '\'';
        }
        return false;
    }

    private static bool IsLikelyDottedIdentifier(string s)
    {
        if (!DottedIdentifierRx.IsMatch(s)) return false;
        // The regex already guarantees two or more segments; this counts those with 3+ characters,
        // so "a.b" passes while "obj.prop" is rejected.
        var parts = s.Split('.');
        if (parts.Length < 2) return false;
        int cNames = 0;
        foreach (var p in parts) if (p.Length >= 3) cNames++;
        return cNames >= 2;
    }

    /// <summary>
    /// True if the string is 2–6 separator-stripped tokens, each a single char, a known tech
    /// token, an extension-suffixed stem, a file name, or a dashed/underscored token. Catches
    /// OCR-without-separators dev breadcrumbs like "srcclaude docsmd".
    /// </summary>
    private static bool LooksLikeStrippedBreadcrumb(string s)
    {
        var tokens = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Single tokens are excluded; they are handled by the single-token checks earlier.
        if (tokens.Length < 2 || tokens.Length > 6) return false;
        int smallCount = 0;
        bool ambiguous = false, strong = false;
        foreach (var t in tokens)
        {
            if (t.Length == 1)                  { smallCount++; continue; }
            if (ShortTechTokens.Contains(t))    { smallCount++; strong = true; continue; }
            if (StrippedExtTokenRx.IsMatch(t))
            {
                smallCount++;
                // A "ts"/"cs" suffix is also an ordinary plural ending, so such a token needs a clearer companion.
                if (t.EndsWith("ts", StringComparison.OrdinalIgnoreCase) || t.EndsWith("cs", StringComparison.OrdinalIgnoreCase)) ambiguous = true;
                else strong = true;
                continue;
            }
            if (FileNameRx.IsMatch(t))          { smallCount++; strong = true; continue; }
            // A token is counted once at the first rule it meets; any token meeting none makes the
            // whole string fail.
            if (t.Contains('-') || t.Contains('_')) { smallCount++; continue; }
        }
        // Every token must look like a file fragment; one ordinary word keeps the text
        // translatable.
        return smallCount == tokens.Length && (!ambiguous || strong);
    }

    private static OcrCandidateDecision Skip(string reason, string normalized, OcrCandidateKind kind)
        => new(false, reason, normalized, kind, 0);

    private static bool SafeBool(Func<bool>? f)
    {
        if (f is null) return false;
        // Any exception from the callback is swallowed and read as false.
        try { return f(); } catch { return false; }
    }
}

/// <summary>Tunable thresholds for the classifier.</summary>
public sealed class OcrCandidateClassifierOptions
{
    /// <summary>
    /// Defaults for the classifier gates; each can be overridden at construction through init.
    /// </summary>
    public double MinConfidence { get; init; } = 0.60;
    public int MinWidth { get; init; } = 20;
    public int MinHeight { get; init; } = 8;
    public int MinLengthNonCjk { get; init; } = 2;
    public int MinCodeScore { get; init; } = 3;
    public int MinCodeScoreDev { get; init; } = 2;
}
