/*
 * Overlay types for macOS: a subtitle surface anchored to the game's global bounds, window
 * collection-behaviour flags, full-screen strategies and window levels.
 */
using System;
using Avalonia;
using ThaiGameTranslator.Overlay.Models;

namespace ThaiGameTranslator.Mac.Services.Overlay;

public interface IMacGameSubtitleSurface
{
    bool SubtitleVisible { get; }

    void UpdateSubtitleAnchor(Rect gameBoundsGlobal);

    void ShowAndUpdate(SpeechSubtitleOverlayState state);

    void Update(SpeechSubtitleOverlayState state);

    void HideSubtitle();

    void HideSubtitleImmediate();
}

/// <summary>
/// The flags are powers of two stored in a ulong; Overlay combines 1|16|64|256 = 337, so it joins
/// all spaces, stays stationary, is left out of window cycling and acts as a full-screen auxiliary.
/// </summary>
[Flags]
public enum MacCollectionBehavior : ulong
{
    Default = 0,
    CanJoinAllSpaces = 1,
    MoveToActiveSpace = 2,
    Managed = 4,
    Transient = 8,
    Stationary = 16,
    ParticipatesInCycle = 32,
    IgnoresCycle = 64,
    FullScreenPrimary = 128,
    FullScreenAuxiliary = 256,
    FullScreenNone = 512,
    FullScreenAllowsTiling = 2048,
    FullScreenDisallowsTiling = 4096,
    Primary = 65536,
    Auxiliary = 131072,
    CanJoinAllApplications = 262144,
    Overlay = CanJoinAllSpaces | Stationary | IgnoresCycle | FullScreenAuxiliary
}

public enum MacFullScreenStrategy
{
    WindowTag,
    AccessoryPolicyFlip,
    None
}

/// <summary>
/// Each level has an explicit integer; a window with a higher level sits above one with a lower
/// level, so Floating (3) stays below Status (25).
/// </summary>
public enum MacWindowLevel
{
    Normal = 0,
    Floating = 3,
    ModalPanel = 8,
    MainMenu = 24,
    Status = 25,
    PopUpMenu = 101,
    ScreenSaver = 1000
}
