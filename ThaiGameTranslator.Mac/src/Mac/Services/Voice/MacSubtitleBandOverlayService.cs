/*
 * Shows translation overlay items in a subtitle window, which by default is the same window the
 * speech overlay uses. Every Show and UpdateItems overload ignores bounds and capture size and
 * paints only the first item's text. Blank or missing items hide the window instead. The window
 * comes from the factory on each call rather than being cached. _visible records whether this
 * service painted last.
 */
using System.Collections.Generic;
using System.Linq;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Overlay.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// แถบซับแปลที่ใช้ SpeechSubtitleWindow ตัวเดียวกับการพูด:
/// แสดงเฉพาะ OverlayItem แรกที่มีข้อความเท่านั้น
/// </summary>
public sealed class MacSubtitleBandOverlayService : IOverlayService
{
    private readonly Func<SpeechSubtitleWindow> _windowFactory;
    private bool _visible;

    public MacSubtitleBandOverlayService(Func<SpeechSubtitleWindow>? windowFactory = null)
    {
        _windowFactory = windowFactory
            ?? (() => ThaiGameTranslator.Mac.Services.Overlay.MacOverlayWindows.Speech);
    }

    public bool IsVisible => _visible;
    public IntPtr Hwnd => IntPtr.Zero;

    public void Show(WindowBounds bounds, IEnumerable<OverlayItem> items) => Paint(items);

    public void Show(WindowBounds bounds, IEnumerable<OverlayItem> items, int captureWidth, int captureHeight) => Paint(items);

    /// <summary>
    /// Bounds are ignored, because the band's position does not follow the captured window.
    /// </summary>
    public void UpdateBounds(WindowBounds bounds)
    {
    }

    public void UpdateItems(IEnumerable<OverlayItem> items) => Paint(items);

    public void UpdateItems(IEnumerable<OverlayItem> items, int captureWidth, int captureHeight) => Paint(items);

    public void Hide()
    {
        // If this service has shown nothing, Hide does nothing, so it does not animate the shared
        // window away.
        if (!_visible) return;
        _visible = false;
        _windowFactory().HideAnimated();
    }

    public void Close() => Hide();

    public void SetDebugBounds(
        bool enabled,
        int? selectedXPx = null,
        int? selectedYPx = null,
        int? selectedWPx = null,
        int? selectedHPx = null,
        int capturePixelWidth = 0,
        int capturePixelHeight = 0)
    {
        // ไม่มี debug overlay ตำแหน่ง OCR
    }

    private void Paint(IEnumerable<OverlayItem> items)
    {
        // Only the first item counts. With items blank then "Hello", the first is blank, so the
        // band hides and "Hello" is never shown.
        var item = items.FirstOrDefault();
        if (item is null || string.IsNullOrWhiteSpace(item.Text))
        {
            Hide();
            return;
        }

        _windowFactory().ApplyState(new SpeechSubtitleOverlayState(
            string.Empty,
            item.Text,
            true,
            string.IsNullOrWhiteSpace(item.FontFamily)
                ? "Leelawadee UI, Segoe UI"
                : item.FontFamily,
            item.FontSize > 0 ? item.FontSize : 30,
            23,
            "",
            false,
            false,
            true,
            null,
            null));
        _visible = true;
    }
}
