using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// The six-digit e-mail verification code field: keeps digits only, raises
/// <see cref="CodeChanged"/> on every edit and <see cref="EnterPressed"/> on Enter.
/// </summary>
public sealed class OtpInputBox : TextBox
{
    public const int CodeLength = 6;

    protected override Type StyleKeyOverride => typeof(TextBox);

    public OtpInputBox()
    {
        MaxLength = CodeLength;
        Width = 240;
        FontSize = 26;
        LetterSpacing = 10;
        TextAlignment = TextAlignment.Center;
        Watermark = new string('•', CodeLength);
    }

    public event EventHandler? CodeChanged;

    public event EventHandler? EnterPressed;

    public string Code => Text ?? string.Empty;

    public bool IsComplete => Code.Length == CodeLength;

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property != TextProperty) return;
        var digits = new string(Code.Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
        // A pasted "123 456" or a stray letter is cut down to its digits; that write raises the
        // change once more, with the clean code.
        if (digits != Code) { Text = digits; return; }
        CodeChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EnterPressed?.Invoke(this, EventArgs.Empty);
            return;
        }
        base.OnKeyDown(e);
    }
}
