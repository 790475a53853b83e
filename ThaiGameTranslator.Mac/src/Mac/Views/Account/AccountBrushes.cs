/*
 * Converts a boolean "is current" binding into brushes: true picks the blue active card fill or
 * border, false the neutral grey ones. The four brushes are parsed once and shared by every
 * binding.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ThaiGameTranslator.Mac.Views.Account;

public static class AccountBrushes
{
    // Static converters for account code/preset boxes.
    private static readonly IBrush Card = Brush.Parse("#27272A");
    private static readonly IBrush CardActive = Brush.Parse("#1E3A5F");
    private static readonly IBrush Border = Brush.Parse("#3F3F46");
    private static readonly IBrush BorderActive = Brush.Parse("#3B82F6");

    public static readonly IValueConverter CardBackground = new FuncValueConverter<bool, IBrush>(
        current => current ? CardActive : Card);

    public static readonly IValueConverter CardBorder = new FuncValueConverter<bool, IBrush>(
        current => current ? BorderActive : Border);
}
