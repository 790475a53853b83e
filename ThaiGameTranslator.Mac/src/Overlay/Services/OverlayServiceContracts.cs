/*
 * Contracts for the translation overlay and the speech subtitle overlay: show, update, hide and
 * close calls, plus subtitle events for pin, auto-hide, close and hit-test changes.
 */
using System;
using System.Collections.Generic;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Overlay.Models;

namespace ThaiGameTranslator.Overlay.Services;

public interface IOverlayService
{
    bool IsVisible { get; }

    nint Hwnd { get; }

    void Show(WindowBounds bounds, IEnumerable<OverlayItem> items);

    /// <summary>
    /// These overloads also take the capture width and height, so the items come with the size of
    /// the captured image.
    /// </summary>
    void Show(WindowBounds bounds, IEnumerable<OverlayItem> items, int captureWidth, int captureHeight);

    void UpdateBounds(WindowBounds bounds);

    void UpdateItems(IEnumerable<OverlayItem> items);

    void UpdateItems(IEnumerable<OverlayItem> items, int captureWidth, int captureHeight);

    void Hide();

    void Close();

    /// <summary>
    /// Debug bounds take an optional selected rectangle in pixels, with each coordinate nullable,
    /// and the capture's pixel size, which defaults to zero.
    /// </summary>
    void SetDebugBounds(
        bool enabled,
        int? selectedXPx = null,
        int? selectedYPx = null,
        int? selectedWPx = null,
        int? selectedHPx = null,
        int capturePixelWidth = 0,
        int capturePixelHeight = 0);
}

public interface ISpeechSubtitleOverlay
{
    bool IsVisible { get; }

    void ShowAndUpdate(SpeechSubtitleOverlayState state);

    void Update(SpeechSubtitleOverlayState state);

    void Hide();

    void HideImmediate();

    void Close();

    event EventHandler<bool> PinToggled;

    event EventHandler<bool> AutoHideToggled;

    event EventHandler CloseClicked;

    event EventHandler<bool> HitTestModeChanged;

    /// <summary>
    /// An optional logging callback; it is nullable, so no logger may be set.
    /// </summary>
    Action<string>? Logger { get; set; }
}
