using System.Globalization;
using System.Text;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Optional window/DPI/debug fields attached to browser extract transport (Task 18P-2B).</summary>
public sealed record BrowserExtractContext
{
    /// <summary>Outer window rect in virtual screen pixels or client pixels — interpretation is caller/bridge defined.</summary>
    public BrowserWindowRect? BrowserWindowScreenRect { get; init; }

    /// <summary>Monitor / Chrome DevTools scale factor (1.0 when unknown).</summary>
    public double DpiScale { get; init; } = 1.0;

    /// <summary>Selected engine id or label for diagnostics only.</summary>
    public string? TargetBrowser { get; init; } = string.Empty;

    /// <summary>Opaque HWND or handle string for logging — not used for capture placement unless bridge interprets.</summary>
    public string? TargetHwnd { get; init; } = string.Empty;

    /// <summary>Unix ms when UI triggered flush — never substitutes for observed snapshot time.</summary>
    public long TimestampMs { get; init; }

    /// <summary>
    /// Builds a one-line diagnostic summary of only the fields that carry information; returns "(no
    /// context)" when every field is absent or default.
    /// </summary>
    public string Format()
    {
        StringBuilder sb = new();
        if (BrowserWindowScreenRect is not null)
        {
            // Example output: "win=10,20 1280x720".
            sb.Append("win=").Append(BrowserWindowScreenRect.X).Append(',').Append(BrowserWindowScreenRect.Y)
                .Append(' ').Append(BrowserWindowScreenRect.Width).Append('x').Append(BrowserWindowScreenRect.Height);
        }

        // A scale of exactly 1.0 is the default, so it is left out; any other value prints with
        // two decimals and invariant culture, e.g. 1.25 gives "dpi=1.25".
        if (DpiScale != 1.0)
        {
            // Separator only between parts, so the output never starts with a space.
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append("dpi=").Append(DpiScale.ToString("F2", CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrEmpty(TargetBrowser))
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append("browser=").Append(TargetBrowser);
        }

        if (!string.IsNullOrEmpty(TargetHwnd))
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append("hwnd=").Append(TargetHwnd);
        }

        return sb.Length > 0 ? sb.ToString() : "(no context)";
    }
}
