/*
 * Lists what a capture can target: the screen picked automatically, a display, a window or a
 * browsed game.
 */
namespace ThaiGameTranslator.Mac.Services.Capture;

public enum CaptureTargetKind
{
    AutoScreen,
    Display,
    Window,
    BrowsedGame
}
