namespace ThaiGameTranslator.Mac.Shell;

/// <summary>A mode view's row in the command palette; an empty subtitle shows the mode's title.</summary>
public sealed record PaletteCommand(string Title, string Subtitle, Func<Task> Run);
