using System;
using Avalonia;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// The window or region a capture session runs against, with the screen it
/// sits on and whether the session runs only once.
/// </summary>
public sealed record CaptureRunSpec(
    CaptureTarget Target,
    long WindowId,
    Rect? WindowRegion,
    Rect? ScreenRegion,
    MacScreenInfo Screen,
    bool OneShot,
    int TargetPid = 0,
    string? DisplayName = null);

/// <summary>
/// Everything a session reads mid-run: the live pipeline and the translate
/// controls. Delegates rather than values so a running session reads the
/// current choices.
/// </summary>
public sealed record CaptureRunSettings(
    Func<StyleProfile> Style,
    Func<string> TargetLang,
    Func<string> FontFamily,
    Func<int> FontSize,
    Func<TranslationMode> Mode,
    Func<bool>? UseCopiedText = null,
    Func<bool>? UseAppText = null);
