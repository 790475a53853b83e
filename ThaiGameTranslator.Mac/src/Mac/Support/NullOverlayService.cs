/*
 * Stands in for the overlay service without drawing anything: IsVisible stays false, the handle is
 * zero, and every show, update, hide, close and debug-bounds call returns at once, ignoring its
 * arguments.
 */
using System.Collections.Generic;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Overlay.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// No-op <see cref="IOverlayService"/>: never visible, every method does nothing.
/// </summary>
internal sealed class NullOverlayService : IOverlayService
{
    public bool IsVisible => false;

    public nint Hwnd => nint.Zero;

    public void Show(WindowBounds bounds, IEnumerable<OverlayItem> items) { }

    /// <summary>
    /// The capture size is ignored too, so both Show overloads behave identically.
    /// </summary>
    public void Show(WindowBounds bounds, IEnumerable<OverlayItem> items, int captureWidth, int captureHeight) { }

    public void UpdateBounds(WindowBounds bounds) { }

    public void UpdateItems(IEnumerable<OverlayItem> items) { }

    public void UpdateItems(IEnumerable<OverlayItem> items, int captureWidth, int captureHeight) { }

    public void Hide() { }

    public void Close() { }

    /// <summary>
    /// Enabling debug bounds changes nothing, since all the pixel arguments are discarded.
    /// </summary>
    public void SetDebugBounds(bool enabled, int? selectedXPx = null, int? selectedYPx = null,
        int? selectedWPx = null, int? selectedHPx = null, int capturePixelWidth = 0, int capturePixelHeight = 0) { }
}
