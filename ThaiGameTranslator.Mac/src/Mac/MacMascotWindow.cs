using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Linq;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac;

/// <summary>
/// The mascot window: a status bubble above the retro mascot char-sprite, or the bundled
/// logo when no sprite frames are loaded. Compact mode swaps in a smaller mascot with a
/// status pill. Hit-passive overlay.
/// </summary>
public sealed partial class MacMascotWindow : OverlayWindowBase
{
    private static readonly string[] LoadingPrefixes = ["กำลังทำงาน", "กำลังแปล"];
    private readonly DispatcherTimer _dots = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private string _compactBase = string.Empty;
    private int _dotFrame;

    public MacMascotWindow() : this(null) { }

    public MacMascotWindow(Action<string>? log)
        : base(MacOverlayStyle.PassiveOverlay, log, "CyvoVik mascot")
    {
        InitializeComponent();
        // Sprite and logo are exclusive, chosen by whether frames are loaded. SetCompact keeps the
        // same rule for both layouts.
        Sprite.IsVisible = Sprite.HasFrames;
        LogoMascot.IsVisible = !Sprite.HasFrames;
        CompactSprite.IsVisible = false; // shown only when compact with sprite frames
        _dots.Tick += (_, _) => StepDots();
        PropertyChanged += (_, e) =>
        {
            // Only run the dots timer while the window can be seen.
            if (e.Property == IsVisibleProperty) UpdateDots();
        };
    }

    /// <summary>True while the char-sprite is shown and has frames loaded.</summary>
    internal bool ShowsSprite => Sprite.IsVisible && Sprite.HasFrames;

    internal MascotSprite SpriteForTest => Sprite;

    internal bool IsCompact => CompactRoot.IsVisible;

    /// <summary>The current compact status line while the pill is visible ('' otherwise).</summary>
    internal string CompactLine => CompactPill.IsVisible ? CompactText.Text ?? string.Empty : string.Empty;

    public void SetBubble(string text, string? detail = null)
    {
        BubbleText.Text = text;
        BubbleSub.Text = detail ?? string.Empty;
        BubbleSub.IsVisible = !string.IsNullOrWhiteSpace(detail);
        // The compact pill mirrors the bubble's headline but not the detail line.
        SetCompactStatus(text);
    }

    public void SetCompact(bool compact)
    {
        MascotRoot.IsVisible = !compact;
        CompactRoot.IsVisible = compact;
        var spriteLoaded = Sprite.HasFrames;
        Sprite.IsVisible = !compact && spriteLoaded;
        LogoMascot.IsVisible = !compact && !spriteLoaded;
        CompactSprite.IsVisible = compact && spriteLoaded;
        CompactLogo.IsVisible = compact && !spriteLoaded;
        // Switching layouts can start or stop the dots, since they run only in compact mode.
        UpdateDots();
    }

    /// <summary>Sets the compact pill's status text. A loading status gets its trailing
    /// dots animated by the pill itself, so dots never stack.</summary>
    public void SetCompactStatus(string text)
    {
        var value = (text ?? string.Empty).Trim();
        var loading = LoadingPrefixes.Any(p => value.StartsWith(p, StringComparison.Ordinal));
        // A loading status loses its trailing dots so the animator can add its own;
        // any other status keeps its text as given.
        _compactBase = loading ? value.TrimEnd('.', '…', ' ') : value;
        _dotFrame = 0;
        // Shows the full given text until the first StepDots call replaces it. A null or blank
        // status hides the pill.
        CompactText.Text = value;
        CompactPill.IsVisible = value.Length > 0;
        UpdateDots();
    }

    // Animate the compact pill's trailing dots ("กำลังทำงาน.", "..", "...")
    // ONLY while it's actually visible and carries a loading status; otherwise stop
    // the timer entirely.
    private void UpdateDots()
    {
        // The timer runs only when the window, the compact root and the pill are all visible and
        // the base text starts with a loading prefix. Checking _dots.IsEnabled keeps repeated
        // calls from restarting the cycle.
        var active = IsVisible && CompactRoot.IsVisible && CompactPill.IsVisible
            && LoadingPrefixes.Any(p => _compactBase.StartsWith(p, StringComparison.Ordinal));
        if (active && !_dots.IsEnabled)
        {
            // Steps once at once so the dots change right away instead of after the first 500 ms
            // tick.
            StepDots();
            _dots.Start();
        }
        else if (!active && _dots.IsEnabled)
        {
            _dots.Stop();
        }
    }

    private void StepDots()
    {
        // Cycles 1, 2, 3, 1... dots. The frame is reset to 0 on each new status, so the first step
        // shows one dot.
        _dotFrame = (_dotFrame % 3) + 1;
        CompactText.Text = _compactBase + new string('.', _dotFrame);
    }

    public void SetScale(double scale)
    {
        ScaleHost.LayoutTransform = new ScaleTransform(scale, scale);
    }

    internal string BubbleLine => BubbleText.Text ?? string.Empty;
    /// <summary>
    /// Stops the timer so no tick touches the closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e) { _dots.Stop(); base.OnClosed(e); }
}
