/*
 * Immutable record pairing screen-recording, accessibility and microphone permission states with
 * helper, parent and optional responsible process details.
 */
namespace ThaiGameTranslator.Mac.Services.Native;

public sealed record NativePermissions(
    bool ScreenRecording,
    bool Accessibility,
    string Microphone,
    int HelperPid,
    int ParentPid,
    int? ResponsiblePid,
    string ResponsiblePath);
