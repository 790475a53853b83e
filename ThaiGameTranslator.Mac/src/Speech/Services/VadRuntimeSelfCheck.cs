namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Startup self-check that proves whether native WebRtcVad is actually loaded into the
/// process and functional. Convenient for diagnostics without booting the whole audio
/// pipeline.
/// </summary>
public static class VadRuntimeSelfCheck
{
    /// <summary>One probe of the native WebRtcVad DLL.</summary>
    public sealed record Result(
        bool NativeOk,
        string Detector,
        string? DllPath,
        Exception? Exception,
        string? DllProbeReport);

    public static Result Run(int aggressiveness = 2, int frameMs = 20)
    {
        try
        {
            // Construction is inside the try, so a throwing constructor yields a failed result and
            // never escapes to the caller.
            using var vad = new WebRtcVadSpeechActivityDetector(aggressiveness, frameMs);
            var buf = new byte[vad.RequiredFrameBytes];
            // One call on a silent all-zero frame makes the detector exercise its detection path.
            // The result value is ignored.
            vad.IsSpeech(buf);

            // Read after IsSpeech, so it reflects the state once detection has run, not only after
            // construction.
            var nativeOk = vad.IsUsingNativeVad;
            return new Result(
                NativeOk: nativeOk,
                Detector: nativeOk ? "webrtc-vad(native)" : "energy-zcr(fallback)",
                DllPath: nativeOk ? ResolveLoadedDllPath() : null,
                Exception: vad.NativeLoadException,
                DllProbeReport: vad.DllProbeReport);
        }
        catch (Exception ex)
        {
            return new Result(false, "<construction-failed>", null, ex, "self-check threw before probe");
        }
    }

    /// <remarks>
    /// Probes the app base dir, its win-x64 and win-x86 native runtime dirs, then the
    /// current directory, and returns the first DLL that exists.
    /// </remarks>
    private static string? ResolveLoadedDllPath()
    {
        var baseDir = AppContext.BaseDirectory;
        var cwd = Environment.CurrentDirectory;
        string[] candidates =
        [
            Path.Combine(baseDir, "WebRtcVad.dll"),
            Path.Combine(baseDir, "runtimes", "win-x64", "native", "WebRtcVad.dll"),
            Path.Combine(baseDir, "runtimes", "win-x86", "native", "WebRtcVad.dll"),
            Path.Combine(cwd, "WebRtcVad.dll"),
        ];

        foreach (var candidate in candidates)
        {
            try
            {
                // Order matters: the first existing candidate wins, so a copy in the base
                // directory hides the runtime-specific ones.
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // ignore path probe failures
            }
        }

        return null;
    }
}
