namespace ThaiGameTranslator.App.Services.GamePatch;

/// <summary>
/// Loads the embedded RPG Maker Thai font plugin template and renders it
/// with the caller's chosen font family and size. The template ships inside
/// the assembly as an embedded resource, so published builds have access to
/// it at runtime without a separate file on disk.
///
/// <para>JavaScript braces collide with C# format strings, so the template
/// uses <c>{{...}}</c> placeholders that are substituted by plain string
/// replacement.</para>
/// </summary>
public static class RpgMakerFontPluginTemplate
{
    // Manifest resource name of the embedded template.
    private const string LogicalName =
        "tgt.rpgmaker.tgt_thai_font_patch.template.js";

    /// <summary>
    /// These markers must match the template text exactly, including both braces, or substitution
    /// silently does nothing.
    /// </summary>
    private const string PlaceholderFontFamily = "{{FONT_FAMILY}}";
    private const string PlaceholderFontSize = "{{FONT_SIZE}}";

    // Legibility range for the rendered font size.
    private const int FontSizeMin = 14;
    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private const int FontSizeMax = 28;

    /// <summary>
    /// Cheap availability probe. Returns <c>true</c> when the embedded
    /// resource is present and non-empty; any exception during the probe
    /// yields <c>false</c>.
    /// </summary>
    public static bool IsAvailable()
    {
        // Any failure is treated as absence so callers can probe without their own exception
        // handling.
        try
        {
            using var stream = System.Reflection.Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream(LogicalName);
            // A zero-length resource counts as unavailable even though it exists.
            return stream is not null && stream.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Return the raw embedded-resource contents as a string. Useful if
    /// a caller wants to cache or transform the template before rendering.
    /// Throws <see cref="System.InvalidOperationException"/> if the resource
    /// is missing.
    /// </summary>
    public static string ReadTemplate()
    {
        using var stream = System.Reflection.Assembly
            .GetExecutingAssembly()
            .GetManifestResourceStream(LogicalName)
            ?? throw new System.InvalidOperationException(
                $"Embedded resource '{LogicalName}' is missing. " +
                "Check the csproj EmbeddedResource entry for the Thai font plugin template.");
        // The reader owns nothing beyond the stream already disposed by the outer using, and
        // detects encoding from a byte order mark if present.
        using var reader = new System.IO.StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Substitute the <c>{{FONT_FAMILY}}</c> and <c>{{FONT_SIZE}}</c>
    /// placeholders, then return the resulting JS.
    ///
    /// <para>Backslashes, double quotes, and common control characters
    /// (<c>\n</c>, <c>\r</c>, <c>\t</c>) in <paramref name="fontFamily"/>
    /// are escaped before substitution so the name cannot break out of a
    /// double-quoted JavaScript string literal.</para>
    /// </summary>
    public static string Render(string fontFamily, int fontSize = 0, System.Action<string>? logger = null)
    {
        // Whitespace-only names are rejected too, since they would render an empty-looking family
        // into the plugin.
        if (string.IsNullOrWhiteSpace(fontFamily))
            throw new System.ArgumentException(
                "fontFamily must not be empty.", nameof(fontFamily));

        // Minimal JS string-literal escape — backslash first, then quote
        // and control chars.
        var escaped = fontFamily
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t");

        // 0 or less means "use the JS-side default"; otherwise the size is
        // clamped to the legibility range.
        var safeFontSize = fontSize <= 0
            ? 0
            : System.Math.Max(FontSizeMin, System.Math.Min(FontSizeMax, fontSize));
        // Invariant culture keeps the number as plain ASCII digits so the emitted JavaScript
        // parses the same on every system locale.
        var fontSizeInvariant = safeFontSize.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

        // The raw name is logged rather than the escaped one. "clamped" is true only when a
        // positive request was moved into range, e.g. 40 renders as 28 and 10 as 14.
        logger?.Invoke(
            $"[rpgmaker-font-patch] plugin_render fontFamily=\"{fontFamily}\" " +
            $"escaped=True fontSize={fontSizeInvariant} " +
            $"fontSizeRequested={fontSize} " +
            $"clamped={fontSize > 0 && safeFontSize != fontSize}");

        // The family placeholder is replaced first, so a font name containing the size placeholder
        // text would also be rewritten by the second replacement.
        return ReadTemplate()
            .Replace(PlaceholderFontFamily, escaped)
            .Replace(PlaceholderFontSize, fontSizeInvariant);
    }
}
