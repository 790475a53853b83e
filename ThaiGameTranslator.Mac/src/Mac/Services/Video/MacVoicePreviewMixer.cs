/*
 * Plays a timeline of voice clips as a live preview through a single AVAudioPlayer driven over the
 * Objective-C runtime. Load turns clips into slots, probing each file's length by briefly opening
 * it, and drops files whose duration comes back zero or less, counting them in UnplayableCount.
 * The caller then calls Tick repeatedly with the preview position; Tick asks
 * VoicePreviewTimeline.At for the slot and in-clip offset and either starts that slot, adjusts
 * volume and drift, or stops. At most one native player is held at a time, in _player, and Stop
 * releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

public sealed class MacVoicePreviewMixer : IDisposable
{
    private const string ObjC = "/usr/lib/libobjc.dylib";
    /// <summary>
    /// How far, in seconds, the player's own clock may drift from the requested offset before Tick
    /// seeks it back.
    /// </summary>
    private const double ResyncToleranceSec = 0.25;

    /// <summary>
    /// Three bindings of the same objc_msgSend entry point, each with its own signature, so a
    /// double return, a double argument or a float argument is marshalled with the matching type.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern double SendDouble(nint r, nint s);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendVoidDouble(nint r, nint s, double d);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendVoidFloat(nint r, nint s, float f);

    /// <summary>
    /// Loaded at most once; if loading fails, Open returns zero for every path, so every clip ends
    /// up counted as unplayable.
    /// </summary>
    private static readonly Lazy<bool> AvFoundation = new(() =>
        MacObjc.Dlopen("/System/Library/Frameworks/AVFoundation.framework/AVFoundation", 2) != nint.Zero);

    private readonly Action<string>? _log;
    /// <summary>
    /// Clip durations keyed by path, file length and write time, so a rewritten file is probed
    /// again.
    /// </summary>
    private readonly Dictionary<string, double> _durations = new(StringComparer.Ordinal);
    private List<VoicePreviewSlot> _slots = new();
    private nint _player;
    /// <summary>
    /// -1 means no slot is playing; otherwise it indexes _slots and matches the clip loaded into
    /// _player.
    /// </summary>
    private int _playingIndex = -1;

    public int Count => _slots.Count;
    public bool IsPlaying => _player != nint.Zero && MacObjc.SendBool(_player, MacObjc.Sel("isPlaying")) != 0;
    public double ClipTime => _player != nint.Zero ? SendDouble(_player, MacObjc.Sel("currentTime")) : -1;
    /// <summary>
    /// A copied list of slot end times, so later Load calls do not change what the caller holds.
    /// </summary>
    internal IReadOnlyList<double> SlotEnds => _slots.Select(s => s.EndSec).ToList();
    public int UnplayableCount { get; private set; }

    public MacVoicePreviewMixer(Action<string>? log = null) => _log = log;

    public void Load(IEnumerable<VoiceClip> clips)
    {
        var slots = new List<VoicePreviewSlot>();
        var unplayable = 0;
        foreach (var clip in clips)
        {
            var duration = DurationOf(clip.Path);
            if (duration <= 0)
            {
                unplayable++;
                continue;
            }
            // A slot's end is its start plus the probed duration: a clip at 12.0s lasting 3.5s
            // occupies 12.0–15.5s.
            slots.Add(new VoicePreviewSlot(clip.Path, clip.StartSec, clip.StartSec + duration, clip.Volume));
        }
        UnplayableCount = unplayable;

        // Captured before _slots is replaced, because _playingIndex still refers to the old list.
        var playing = _playingIndex >= 0 && _playingIndex < _slots.Count ? (VoicePreviewSlot?)_slots[_playingIndex] : null;
        _slots = slots;
        if (playing is null) return;
        // The running player is kept only if the new list holds a slot with the same path and a
        // start within a millisecond; its index may have shifted.
        var index = slots.FindIndex(s => s.Path == playing.Value.Path
            && Math.Abs(s.StartSec - playing.Value.StartSec) < 0.001);
        if (index < 0) Stop();   // the clip under the players moved; next tick starts the right one
        else _playingIndex = index;
    }

    public void Tick(double sec, double master, bool muted)
    {
        if (_slots.Count == 0) return;
        // Muted or near-zero master volume is treated like a gap in the timeline, so the player is
        // released rather than left playing silently.
        var at = muted || master <= 0.0005 ? null : VoicePreviewTimeline.At(_slots, sec);
        if (at is null)
        {
            Stop();
            return;
        }
        var (index, offset) = at.Value;
        // A different slot, or no player after a failed open, means a fresh player; a failed open
        // retries on every tick.
        if (index != _playingIndex || _player == nint.Zero)
        {
            StartClip(index, offset, master);
            return;
        }
        SetVolume(master);
        // Small drift is tolerated to avoid audible seeks; beyond 0.25s the player is moved to the
        // offset, never below zero.
        if (Math.Abs(SendDouble(_player, MacObjc.Sel("currentTime")) - offset) > ResyncToleranceSec)
            SendVoidDouble(_player, MacObjc.Sel("setCurrentTime:"), Math.Max(0, offset));
    }

    public void Stop()
    {
        _playingIndex = -1;
        if (_player == nint.Zero) return;
        try { MacObjc.Send(_player, MacObjc.Sel("stop")); } catch { }
        // The player came from alloc/init, so this release balances that ownership.
        MacObjc.Send(_player, MacObjc.Sel("release"));
        _player = nint.Zero;
    }

    private void StartClip(int index, double offset, double master)
    {
        // Releases any previous player first, so two never play at once.
        Stop();

        var slot = _slots[index];
        var player = Open(slot.Path);
        if (player == nint.Zero) return;
        _player = player;
        _playingIndex = index;

        SendVoidDouble(player, MacObjc.Sel("setCurrentTime:"), Math.Max(0, offset));
        SetVolume(master);
        var started = MacObjc.SendBool(player, MacObjc.Sel("play")) != 0;
        // The logged volume is the unclamped product; SetVolume clamps it to 0–1.
        _log?.Invoke($"voice-preview: {(started ? "play" : "cannot play")} {Path.GetFileName(slot.Path)} from {offset:0.00}s vol={slot.Volume * master:0.00}");
    }

    private void SetVolume(double master)
    {
        if (_player == nint.Zero || _playingIndex < 0) return;
        // Slot volume times master, clamped to 0–1: 1.5 × 0.8 = 1.2 is sent as 1.0.
        SendVoidFloat(_player, MacObjc.Sel("setVolume:"),
            (float)Math.Clamp(_slots[_playingIndex].Volume * master, 0, 1));
    }

    private nint Open(string path)
    {
        if (!AvFoundation.Value || !File.Exists(path)) return nint.Zero;

        // The pool drains autoreleased helpers such as the file URL; the player itself comes from
        // alloc and is owned by the caller.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var player = MacObjc.SendPtrPtr(
                MacObjc.Send(MacObjc.objc_getClass("AVAudioPlayer"), MacObjc.Sel("alloc")),
                MacObjc.Sel("initWithContentsOfURL:error:"),
                MacObjc.FileUrl(path), nint.Zero);
            if (player == nint.Zero) _log?.Invoke("voice-preview: cannot open " + Path.GetFileName(path));
            return player;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    private double DurationOf(string path)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists) return 0;
        }
        catch (Exception)
        {
            return 0;
        }
        // For example "/clips/a.wav|48000|638…" changes whenever the file is rewritten, giving a
        // new entry instead of a stale one.
        var key = $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        if (_durations.TryGetValue(key, out var cached)) return cached;
        var probe = Open(path);
        var seconds = probe == nint.Zero ? 0 : SendDouble(probe, MacObjc.Sel("duration"));
        // The probe player is released immediately; only the duration is kept.
        if (probe != nint.Zero) MacObjc.Send(probe, MacObjc.Sel("release"));
        // Keyed by path+stat, so the cache can't go stale, only grow.
        if (_durations.Count > 2000) _durations.Clear();
        // Failures are cached as 0 too, so an unchanged unreadable file is not reopened on every
        // Load.
        _durations[key] = seconds;
        return seconds;
    }

    public void Dispose() => Stop();
}
