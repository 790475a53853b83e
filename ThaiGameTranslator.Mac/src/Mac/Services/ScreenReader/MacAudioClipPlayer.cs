using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// Plays the clips the screen reader's cloud voice returns. <c>AVAudioPlayer</c> is the same engine
/// <see cref="MacReferencePlayer"/> uses (no AppKit, no <c>afplay</c>, no temp WAV), driven
/// synchronously on the worker thread because reading happens one line at a time: the reader
/// must wait out a clip before starting the next, and a newer line must be able to preempt one
/// in flight (<see cref="Stop"/>).
///
/// Raw <c>audio/L16;codec=pcm;rate=24000</c> is not decoded by AVFoundation
/// without a container — <see cref="WrapL16AsWav"/> adds the 44-byte header, and any other
/// rate rides in the header.
/// If <c>AVAudioPlayer</c> refuses the data, the clip falls back to <c>afplay</c> via a temp
/// file.
/// </summary>
public sealed class MacAudioClipPlayer : IDisposable
{
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private nint _player;
    private Process? _afplay;
    private long _generation;

    public MacAudioClipPlayer(Action<string>? log = null) => _log = log;

    /// <summary>
    /// Plays one clip and returns when it has FINISHED, so the reader provides the line-to-line
    /// spacing.
    /// </summary>
    public async Task PlayAsync(byte[] audio, string mime, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(audio);
        ct.ThrowIfCancellationRequested();
        // L16 is wrapped as WAV first; everything else goes to AVAudioPlayer or afplay as
        // received, which is why the fallback names it .mp3.
        var bytes = IsL16(mime) ? WrapL16AsWav(audio, RateOf(mime)) : audio;

        nint player;
        long generation;
        lock (_gate)
        {
            // Starting a clip always cuts the previous one, so at most one player or afplay
            // process is owned at a time.
            StopLocked();
            // Each clip gets a fresh generation; Stop or a newer PlayAsync bumps it, and every
            // later check compares against this value to learn it was preempted.
            generation = ++_generation;
            // The player is created and started under the gate so a concurrent Stop cannot slip
            // between creation and ownership.
            player = AvFoundation.Value ? CreatePlayer(bytes) : 0;
            _player = player;
        }

        // Zero means AVFoundation did not load, refused the data or would not play, so the same
        // bytes go to afplay.
        if (player == 0)
        {
            await PlayWithAfplayAsync(bytes, IsL16(mime) ? ".wav" : ".mp3", generation, ct).ConfigureAwait(false);
            return;
        }

        try
        {
            // A player that can refuse to start must not be waited on forever: when `play`
            // returned without isPlaying ever going true, the finish-poll would burn the whole
            // safety cap on a clip that never made a sound. Judge `play` by time — if the clip
            // has not started within the grace window, treat it as finished (cancel still
            // propagates, so a newer line still preempts it).
            var started = Stopwatch.StartNew();
            while (true)
            {
                var (current, playing) = Poll(generation, player);
                // Leaves after 500 ms even if isPlaying never went true, or as soon as the clip is
                // preempted or starts.
                if (!current || playing || started.ElapsedMilliseconds >= 500) break;
                await Task.Delay(15, ct).ConfigureAwait(false);
            }

            while (true)
            {
                var (current, playing) = Poll(generation, player);
                if (!current || !playing) break;
                // Polls every 40 ms until the clip ends; a preempted clip ends the wait at once.
                await Task.Delay(40, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // Only stops when this call still owns playback; a newer clip must not be cut by
                // an older caller's cancellation.
                if (_generation == generation) StopLocked();
            }
            throw;
        }
        finally
        {
            lock (_gate)
            {
                // Releases only when nothing replaced this player, since StopLocked already
                // released a preempted one and a second release would double-free it.
                if (_generation == generation && _player == player)
                {
                    ReleasePlayer(player);
                    _player = 0;
                }
            }
        }
    }

    /// <summary>
    /// Cuts playback. Safe from any thread.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            // Bumping the generation first makes any in-flight PlayAsync or afplay launch see
            // itself as stale.
            _generation++;
            StopLocked();
        }
    }

    private (bool current, bool playing) Poll(long generation, nint player)
    {
        lock (_gate)
        {
            // Both generation and handle must match, so a stale caller never queries a released
            // pointer.
            var current = _generation == generation && _player == player;
            return (current, current && IsPlaying(player));
        }
    }

    /// <summary>Drops whatever is playing. Caller holds the gate.</summary>
    private void StopLocked()
    {
        if (_player != 0)
        {
            try { MacObjc.Send(_player, MacObjc.Sel("stop")); } catch { /* already released */ }
            ReleasePlayer(_player);
            _player = 0;
        }
        var process = _afplay;
        if (process is not null)
        {
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch { /* already exited */ }
            _afplay = null;
        }
    }

    private static void ReleasePlayer(nint player)
    {
        try { MacObjc.Send(player, MacObjc.Sel("release")); } catch { /* already released */ }
    }

    /// <summary>False once a stopped/released player stops answering, so the poll stops.</summary>
    private static bool IsPlaying(nint player)
    {
        try { return MacObjc.SendBool(player, MacObjc.Sel("isPlaying")) != 0; }
        catch { return false; }
    }

    /// <summary>0 when the clip cannot be wrapped or AVAudioPlayer refuses it.</summary>
    private unsafe nint CreatePlayer(byte[] data)
    {
        // The pool drains the autoreleased NSData; the player itself comes from alloc/init and
        // stays owned until ReleasePlayer.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var nsData = MacObjc.objc_getClass("NSData");
            var playerClass = MacObjc.objc_getClass("AVAudioPlayer");
            if (nsData == 0 || playerClass == 0) return 0;
            nint nsBytesIn;
            fixed (byte* bytes = data)
                nsBytesIn = MacObjc.SendPtrPtr(nsData, MacObjc.Sel("dataWithBytes:length:"), (nint)bytes, data.Length);
            if (nsBytesIn == 0) return 0;
            var player = MacObjc.SendPtrPtr(
                MacObjc.Send(playerClass, MacObjc.Sel("alloc")),
                MacObjc.Sel("initWithData:error:"),
                nsBytesIn,
                0);
            if (player == 0)
            {
                _log?.Invoke("[mac-screen-reader] clip: AVAudioPlayer refused the data — afplay fallback");
                return 0;
            }
            // prepareToPlay's result is ignored; only play's NO is treated as failure.
            MacObjc.SendBool(player, MacObjc.Sel("prepareToPlay"));
            if (MacObjc.SendBool(player, MacObjc.Sel("play")) == 0)
            {
                _log?.Invoke("[mac-screen-reader] clip: AVAudioPlayer play returned NO — afplay fallback");
                ReleasePlayer(player);
                return 0;
            }
            return player;
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[mac-screen-reader] clip: AVAudioPlayer failed ({ex.GetType().Name}: {ex.Message}) — afplay fallback");
            return 0;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    private async Task PlayWithAfplayAsync(byte[] data, string extension, long generation, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"tgt-sr-clip-{Guid.NewGuid():N}{extension}");
        await File.WriteAllBytesAsync(path, data, ct).ConfigureAwait(false);
        try
        {
            var startInfo = new ProcessStartInfo("/usr/bin/afplay") { UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add(path);
            var process = Process.Start(startInfo) ?? throw new InvalidOperationException("afplay did not start");
            lock (_gate)
            {
                // Stop or a newer clip arrived while afplay was launching, so the just-started
                // process is killed rather than left playing over it.
                if (_generation != generation)
                {
                    try { process.Kill(); } catch { /* already exited */ }
                    return;
                }
                _afplay = process;
            }
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(); } catch { /* already exited */ }
                throw;
            }
        }
        finally
        {
            // Runs even on kill or cancellation, so the temp clip never outlives its playback.
            try { File.Delete(path); } catch { /* already gone */ }
        }
    }

    /// <summary>True for raw L16 PCM.</summary>
    public static bool IsL16(string? mime) =>
        mime?.StartsWith("audio/L16", StringComparison.OrdinalIgnoreCase) == true;

    private static int RateOf(string mime)
    {
        var m = Regex.Match(mime, @"rate=(\d+)");
        // A missing, non-numeric, overflowing or zero rate falls back to 24000.
        return m.Success && int.TryParse(m.Groups[1].Value, out var rate) && rate > 0 ? rate : 24000;
    }

    /// <summary>
    /// 16-bit mono PCM inside a standard WAV container.
    /// </summary>
    public static byte[] WrapL16AsWav(byte[] pcm, int sampleRate)
    {
        // Example: 24000 Hz gives 48000 bytes per second.
        var byteRate = sampleRate * 2; // mono, 16-bit
        using var stream = new MemoryStream(44 + pcm.Length);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8.ToArray());
        // RIFF size is the whole file minus the 8-byte RIFF header: 44 - 8 + data length.
        writer.Write(36 + pcm.Length);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16);               // PCM fmt chunk size
        writer.Write((short)1);         // PCM
        writer.Write((short)1);         // mono
        writer.Write(sampleRate);
        writer.Write(byteRate);
        writer.Write((short)2);         // block align
        writer.Write((short)16);        // bits per sample
        writer.Write("data"u8.ToArray());
        // The PCM length is written as is; an odd length is not padded.
        writer.Write(pcm.Length);
        writer.Write(pcm);
        writer.Flush();
        return stream.ToArray();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The framework is loaded at most once per process; if it fails, every clip uses afplay.
    /// </summary>
    private static readonly Lazy<bool> AvFoundation = new(() => MacObjc.TryLoadFramework("AVFoundation"));
}
