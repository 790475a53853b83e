using System.Diagnostics;
using System.Globalization;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Reads a clip's display rotation with ffprobe. A portrait phone clip is stored as
/// landscape pixels plus a rotation; AVPlayer shows it upright, so the output must be
/// declared in the upright size too, otherwise subtitles are laid out against the
/// wrong frame.
/// </summary>
public static class MacVideoRotation
{
    /// <summary>
    /// Display rotation in degrees clockwise. Only 0/90/180/270 are reported; ffmpeg may
    /// write the matrix sign the other way (-90), so the result is normalised.
    /// 0 means no rotation or a source this cannot read.
    /// </summary>
    public static async Task<int> ProbeAsync(FfmpegPaths tools, string path, CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo(tools.Ffprobe)
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in new[]
            {
                "-v", "error", "-select_streams", "v:0",
                // Both locations exist: mp4/mov use stream_side_data, WebM/MKV use a tag.
                "-show_entries", "stream_side_data=rotation:stream_tags=rotate",
                "-of", "default=noprint_wrappers=1:nokey=1", path
            })
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi);
            if (process == null) return 0;
            // Only stdout carries the rotation. stderr is drained so a full pipe
            // cannot block the process.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            // Its result is discarded; only the drain matters.
            _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation ffprobe is killed so it cannot outlive the call; kill failures
                // are ignored because the process may already have exited.
                try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                throw;
            }

            // Awaiting stdout after exit returns the full output, since the process has closed the
            // pipe.
            return Parse(await stdout.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can tell a cancelled probe from an unreadable
            // file, which yields 0.
            throw;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Parses ffprobe's rotation output - one line per candidate value; the first
    /// non-zero rotation, snapped to a multiple of 90, wins.
    /// </summary>
    public static int Parse(string ffprobeOutput)
    {
        foreach (string raw in ffprobeOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees)) continue;
            // Snapping maps near-right angles to quarter turns: -90 gives -90, then +360 gives
            // 270; 359.6 rounds to 360 and becomes 0.
            int snapped = (int)Math.Round(degrees / 90.0) * 90 % 360;
            if (snapped < 0) snapped += 360;
            if (snapped != 0) return snapped;
            // An explicit 0 does not hide a later non-zero candidate.
        }
        return 0;
    }

    /// <summary>
    /// The UPRIGHT display size: for a quarter turn the stored width and height are swapped.
    /// </summary>
    public static VideoSourceInfo ToDisplay(VideoSourceInfo info, int rotation)
    {
        bool quarter = rotation is 90 or 270;
        // Records are copied with `with`, so the caller's info is unchanged; 1920x1080 at 90
        // becomes 1080x1920.
        return !quarter ? info : info with { Width = info.Height, Height = info.Width };
    }
}
