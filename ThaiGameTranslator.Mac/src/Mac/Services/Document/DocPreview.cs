using Avalonia.Media.Imaging;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document
{
    /// <summary>Mac preview-pane model
    /// (pure POD: page bytes + translated text, no WPF/Avalonia types in the core type itself).</summary>
    public sealed record DocPreview(byte[]? PageImage, string? Text, string? Lang);
}
