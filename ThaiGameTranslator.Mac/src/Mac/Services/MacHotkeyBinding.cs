/*
 * Describes one global hotkey by id, label, key name, key code and modifiers, with an optional
 * action and display text.
 */
namespace ThaiGameTranslator.Mac.Services;

public sealed record MacHotkeyBinding(
    string Id,
    string Label,
    string KeyName,
    ushort KeyCode,
    MacHotkeyModifiers Modifiers = MacHotkeyModifiers.ControlOption)
{
    public string Display => MacGlobalHotkeys.DisplayFor(Modifiers, KeyName);

    public MacHotkeyAction? Action { get; init; }
}
