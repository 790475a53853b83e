/*
 * Adapts a subtitle window to the speech overlay interface. The window is created lazily on the
 * first Attach or paint, and its pin, auto-hide and close events are re-raised with this object as
 * the sender. Attach hands out a lease number; on the first attach only, it saves the window's
 * auto-hide flag and turns it off. Detach with the current lease hides the window at once and
 * restores that flag. Each Show or Update paints the state as visible, counts the paint and
 * records the current line.
 */
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Overlay.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// macOS ของ ISpeechSubtitleOverlay (การ์ดเดียวที่ SpeechConversationPipeline ใช้ทุก
/// โหมดเสียง: แชท / Host / อ่านแชท Twitch) — ครอบ SpeechSubtitleWindow (Avalonia) ให้
/// เหมือน WinForms SpeechSubtitleForm
/// </summary>
public sealed class MacSpeechSubtitleOverlay : ISpeechSubtitleOverlay
{
    /// <summary>
    /// EnsureWindow calls this only once and caches the result; the default resolves the shared
    /// MacOverlayWindows.Speech window.
    /// </summary>
    private readonly Func<SpeechSubtitleWindow> _windowFactory;
    private SpeechSubtitleWindow? _window;
    private bool _attached;
    /// <summary>tag Attach/Detach (ให้เหมือน Win): Detach ของงานเก่าที่จบช้า
    /// ห้ามล้างซับของงานใหม่</summary>
    private int _lease;
    private bool _savedAutoHide = true;

    public string LastCurrentLine { get; private set; } = string.Empty;

    public MacSpeechSubtitleOverlay(Func<SpeechSubtitleWindow>? windowFactory = null)
    {
        _windowFactory = windowFactory
            ?? (() => ThaiGameTranslator.Mac.Services.Overlay.MacOverlayWindows.Speech);
    }

    public bool IsVisible => _window?.IsSubtitleVisible == true;
    public int PaintCount { get; private set; }

    public event EventHandler<bool>? PinToggled;
    public event EventHandler<bool>? AutoHideToggled;
    public event EventHandler? CloseClicked;
    public event EventHandler<bool>? HitTestModeChanged;
    public Action<string>? Logger { get; set; }

    public int Attach()
    {
        var window = EnsureWindow();
        // monotonic ไม่ใช้ 0 (ให้ตรงกับ Win SpeechSubtitleForm.Attach)
        _lease = _lease == int.MaxValue ? 1 : _lease + 1;
        // A repeated Attach still bumps the lease, which makes the earlier holder's number stale,
        // but it does not save auto-hide again. For example, Attach returns 1, then a second
        // Attach returns 2; Detach(1) is logged and returns false, while Detach(2) detaches.
        if (_attached) return _lease;
        _attached = true;
        _savedAutoHide = window.AutoHide;
        window.AutoHide = false; // บทพูด persist — ไม่ซ่อนเองระหว่าง attach
        PaintCount = 0;
        LastCurrentLine = string.Empty;
        return _lease;
    }

    /// <summary>
    /// Attach never hands out 0, so 0 can never match a live lease.
    /// </summary>
    public int CurrentLease => _attached ? _lease : 0;

    public bool Detach(int lease)
    {
        if (!_attached || lease != _lease)
        {
            // Only a nonzero lease that arrives while attached is logged; lease 0, or any lease
            // after detaching, fails silently.
            if (lease != 0 && _attached)
                Logger?.Invoke($"[mac-voice] subtitle band detach ignored: lease {lease} is stale (current {_lease})");
            return false;
        }
        Detach();
        return true;
    }

    /// <summary>
    /// Detaches without checking the lease; Close also ends up here.
    /// </summary>
    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        var window = _window;
        if (window is null) return;
        try { window.HideImmediate(); } catch { /* best-effort */ }
        // Restores the auto-hide value captured by the first Attach, after the window is already
        // hidden.
        window.AutoHide = _savedAutoHide;
    }

    public void ShowAndUpdate(SpeechSubtitleOverlayState state) => Apply(state);

    public void Update(SpeechSubtitleOverlayState state) => Apply(state);

    public void Hide()
    {
        try { _window?.HideAnimated(); }
        catch (Exception ex) { Logger?.Invoke("[mac-voice] subtitle hide failed: " + ex.Message); }
    }

    public void HideImmediate()
    {
        try { _window?.HideImmediate(); }
        catch (Exception ex) { Logger?.Invoke("[mac-voice] subtitle hide failed: " + ex.Message); }
    }

    public void Close() => Detach();

    private void Apply(SpeechSubtitleOverlayState state)
    {
        var window = EnsureWindow();
        // The caller's IsVisible is overridden on a copy, so painting always shows the card.
        window.ApplyState(state with { IsVisible = true });
        PaintCount++;
        // A null current line is stored as an empty string.
        LastCurrentLine = state.CurrentLine ?? string.Empty;
    }

    private SpeechSubtitleWindow EnsureWindow()
    {
        if (_window is not null) return _window;
        var window = _windowFactory();
        window.PinToggled += (_, pinned) => PinToggled?.Invoke(this, pinned);
        window.AutoHideToggled += (_, enabled) => AutoHideToggled?.Invoke(this, enabled);
        window.CloseClicked += (_, e) => CloseClicked?.Invoke(this, e);
        _window = window;
        return window;
    }
}
