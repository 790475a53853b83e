using System.Collections.Generic;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// A configurable hotkey: the action it triggers, its id and label, the current key
/// with its modifiers, and the default key.
/// </summary>
public sealed record MacHotkeySpec(
    MacHotkeyAction Action,
    string Id,
    string Label,
    string KeyName,
    MacHotkeyModifiers Modifiers,
    string DefaultKey)
{
    /// <summary>The human-readable chord, e.g. "Ctrl+Shift+G".</summary>
    public string Display => MacGlobalHotkeys.DisplayFor(Modifiers, KeyName);
}

/// <summary>
/// Describes a clash between hotkeys: Combo is the chord involved, Ids lists every affected hotkey,
/// and Message is the text to show for it.
/// </summary>
public sealed record MacHotkeyConflict(
    MacHotkeyConflictKind Kind,
    string Combo,
    IReadOnlyList<string> Ids,
    string Message);
