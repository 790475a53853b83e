using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ThaiGameTranslator.Mac.Services.Native;

// tgt-helper protocol: one JSON object per line, UTF-8, both ways.
//   request  (stdin):  {"id":N,"cmd":"<verb>", ...fields}
//   answer   (stdout): {"id":N,"ok":true, ...result}  or  {"id":N,"ok":false,"error":"<code>","message":"<text>"}
//   event    (stdout, no id): {"event":"audio","stream":S,"pcm":"<base64 S16LE mono>"}
//                             {"event":"audioStarted","stream":S, ...}
//                             {"event":"audioStopped","stream":S,"error":<text|null>,"code":<code|null>}
//   stderr: free-form log lines.
// Verbs (rects are {x,y,w,h} in global points unless said otherwise):
//   hello          -> version, pid, parentPid, responsiblePid?, responsiblePath?, os, helperPath
//   permissions    -> screenRecording, accessibility (bools), microphone ("authorized"/"denied"/"notDetermined"/...),
//                     pid, parentPid, responsiblePid?, responsiblePath?
//   displays       -> displays:[{id, x,y,w,h, visible:[x,y,w,h], scale, main, name, pixelsW, pixelsH}]
//   windows        {includeOffSpace} -> windows:[{id, pid, bundleId, appName, title, x,y,w,h, layer, alpha, onScreen, isOwnApp}]
//   frontmost      -> pid, bundleId, appName, windowId?, title, x,y,w,h (absent when no window), source
//   capture        {windowId? | displayId? | rect?, excludeOwnApp, out?, maxLongSide?, showsCursor?}
//                  -> path, width, height (pixels), scale, displayScale, x,y,w,h (source rect), digest, phash, clipped,
//                     displayId?, windowId?, captureMs, encodeMs, ms, temporary (no "out": helper keeps at most 8 temp files)
//   ocr            {path, langs?, level:"fast"|"accurate", autoDetect?, minConfidence?, languageCorrection?, minTextHeight?}
//                  -> regions:[{text, confidence, x,y,w,h (image pixels), line}] in reading order, ocrMs, level,
//                     levelFallback?, langs, droppedLangs, imageWidth, imageHeight
//   captureOcr     {capture fields + ocr fields, skipIfDigest?} -> unchanged, digest, capture:{..}?, ocr:{..}?, totalMs
//                  (unchanged=true, no capture/ocr, when the frame's digest equals skipIfDigest)
//   ocrLanguages   -> fast:[ids], accurate:[ids]
//   icon           {pid, size, out?} -> path (PNG)
//   micDevices     -> devices:[{id, uid, name, channels, sampleRate, transport, isDefault}]
//   audioStart     {stream, source:"system"|"app:<pid>"|"mic", rate, device?, includeOwnApp?} -> {} then audio events
//   audioStop      {stream} -> {}
// Error codes from the helper: screen-recording-denied, microphone-denied, no-device, window-not-found,
// capture-failed, ocr-failed, bad-request, unknown-cmd. Raised here: helper-missing, helper-exited, timeout, bad-answer.

/// <summary>
/// Client of the native helper process: starts it on first use (and again after it dies), matches
/// answers to requests by id and routes audio events to the registered streams.
/// </summary>
public sealed class MacHelper : IDisposable
{
    internal interface IAudioSink
    {
        void OnPcm(byte[] pcm);
        void OnStarted(string json);
        void OnStopped(string? error, string? code);
    }

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private static readonly Lazy<MacHelper> SharedInstance = new(() => new MacHelper());

    public static MacHelper Shared => SharedInstance.Value;

    /// <summary>Where helper log lines go; unset means nowhere.</summary>
    public static Action<string>? DefaultLog { get; set; }

    private readonly string? _binary;
    private readonly object _lock = new();
    private readonly Dictionary<long, (Process Process, TaskCompletionSource<JsonElement> Answer)> _pending = new();
    private readonly Dictionary<string, IAudioSink> _audio = new();
    private readonly HashSet<string> _liveAudio = new();
    private Process? _process;
    private long _nextId;

    /// <param name="binaryPath">The helper to run; null finds it beside the app.</param>
    public MacHelper(string? binaryPath = null) => _binary = binaryPath;

    public int StartCount { get; private set; }

    public bool HasLiveSession { get { lock (_lock) return _process is { HasExited: false }; } }

    public static string? FindHelperBinary()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "tgt-helper");
        return File.Exists(path) ? path : null;
    }

    /// <summary>Starts the helper and says hello; null when it cannot be reached.</summary>
    public async Task<NativeHello?> WarmUpAsync(CancellationToken ct = default)
    {
        try { return await HelloAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log("[mac-native] warm-up failed: " + ex.Message);
            return null;
        }
    }

    public async Task<NativeHello> HelloAsync(CancellationToken ct = default) =>
        NativeJson.Hello(await SendAsync("hello", null, DefaultTimeout, ct).ConfigureAwait(false));

    public async Task<NativePermissions> GetPermissionsAsync(CancellationToken ct = default) =>
        NativeJson.Permissions(await SendAsync("permissions", null, DefaultTimeout, ct).ConfigureAwait(false));

    public async Task<IReadOnlyList<NativeDisplay>> GetDisplaysAsync(CancellationToken ct = default) =>
        List(await SendAsync("displays", null, DefaultTimeout, ct).ConfigureAwait(false), "displays", NativeJson.Display);

    public async Task<IReadOnlyList<NativeWindow>> GetWindowsAsync(bool includeOffSpace = false, CancellationToken ct = default) =>
        List(await SendAsync("windows", new JsonObject { ["includeOffSpace"] = includeOffSpace }, DefaultTimeout, ct)
            .ConfigureAwait(false), "windows", NativeJson.Window);

    public async Task<NativeFrontmost> GetFrontmostAsync(CancellationToken ct = default) =>
        NativeJson.Frontmost(await SendAsync("frontmost", null, DefaultTimeout, ct).ConfigureAwait(false));

    public async Task<NativeCaptureResult> CaptureAsync(NativeCaptureRequest request, CancellationToken ct = default)
    {
        var o = new JsonObject();
        request.WriteTo(o);
        return NativeJson.Capture(await SendAsync("capture", o, DefaultTimeout, ct).ConfigureAwait(false));
    }

    public async Task<NativeOcrResult> OcrAsync(string path, NativeOcrOptions? options = null, CancellationToken ct = default)
    {
        var o = new JsonObject { ["path"] = path };
        (options ?? new NativeOcrOptions()).WriteTo(o);
        return NativeJson.Ocr(await SendAsync("ocr", o, DefaultTimeout, ct).ConfigureAwait(false));
    }

    public async Task<NativeCaptureOcrResult> CaptureOcrAsync(NativeCaptureRequest request, NativeOcrOptions? options = null,
        string? skipIfDigest = null, CancellationToken ct = default)
    {
        var o = new JsonObject();
        request.WriteTo(o);
        (options ?? new NativeOcrOptions()).WriteTo(o);
        if (!string.IsNullOrEmpty(skipIfDigest)) o["skipIfDigest"] = skipIfDigest;
        JsonElement e = await SendAsync("captureOcr", o, DefaultTimeout, ct).ConfigureAwait(false);
        return new NativeCaptureOcrResult(e.Bool("unchanged"), e.Str("digest") ?? "",
            e.TryGetProperty("capture", out var c) && c.ValueKind == JsonValueKind.Object ? NativeJson.Capture(c) : null,
            e.TryGetProperty("ocr", out var r) && r.ValueKind == JsonValueKind.Object ? NativeJson.Ocr(r) : null,
            e.Num("totalMs"));
    }

    /// <summary>Recognition languages the helper supports, per level.</summary>
    public async Task<(IReadOnlyList<string> Fast, IReadOnlyList<string> Accurate)> GetOcrLanguagesAsync(CancellationToken ct = default)
    {
        JsonElement e = await SendAsync("ocrLanguages", null, DefaultTimeout, ct).ConfigureAwait(false);
        return (e.Strings("fast"), e.Strings("accurate"));
    }

    /// <summary>Writes the app icon of <paramref name="pid"/> as a PNG and returns its path.</summary>
    public async Task<string> GetIconPngAsync(int pid, int size, string? outPath, CancellationToken ct = default)
    {
        var o = new JsonObject { ["pid"] = pid, ["size"] = size };
        if (!string.IsNullOrEmpty(outPath)) o["out"] = outPath;
        JsonElement e = await SendAsync("icon", o, DefaultTimeout, ct).ConfigureAwait(false);
        return e.Str("path") ?? throw new MacHelperException("bad-answer", "icon answer has no path");
    }

    public async Task<IReadOnlyList<NativeMicDevice>> GetMicDevicesAsync(CancellationToken ct = default) =>
        List(await SendAsync("micDevices", null, DefaultTimeout, ct).ConfigureAwait(false), "devices", NativeJson.MicDevice);

    /// <summary>Sends one request and returns its answer; a refusal throws with the helper's code.</summary>
    public async Task<JsonElement> SendAsync(string cmd, JsonObject? fields, TimeSpan timeout, CancellationToken ct = default)
    {
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        long id;
        var request = new JsonObject { ["id"] = id = Interlocked.Increment(ref _nextId), ["cmd"] = cmd };
        if (fields != null)
            foreach (var (key, value) in fields)
                request[key] = value?.DeepClone();
        lock (_lock)
        {
            Process process = EnsureStarted();
            _pending[id] = (process, tcs);
            try
            {
                process.StandardInput.WriteLine(request.ToJsonString());
                process.StandardInput.Flush();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                _pending.Remove(id);
                throw new MacHelperException("helper-exited", "tgt-helper is not accepting requests: " + ex.Message, ex);
            }
        }
        try
        {
            return await tcs.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new MacHelperException("timeout", $"tgt-helper gave no answer to {cmd} in {timeout.TotalSeconds:0.#} s");
        }
        finally
        {
            lock (_lock) _pending.Remove(id);
        }
    }

    internal void RegisterAudio(string stream, IAudioSink sink) { lock (_lock) _audio[stream] = sink; }

    internal void UnregisterAudio(string stream)
    {
        lock (_lock) { _audio.Remove(stream); _liveAudio.Remove(stream); }
    }

    /// <summary>A started stream is told when the helper dies under it.</summary>
    internal void MarkAudioStarted(string stream) { lock (_lock) if (_audio.ContainsKey(stream)) _liveAudio.Add(stream); }

    public void Dispose()
    {
        Process? process;
        lock (_lock) { process = _process; _process = null; }
        if (process == null) return;
        try
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(1000)) process.Kill();
        }
        catch { /* already gone */ }
        Fail(process, "tgt-helper was shut down");
    }

    private Process EnsureStarted()
    {
        if (_process is { HasExited: false } running) return running;
        string binary = _binary ?? FindHelperBinary()
            ?? throw new MacHelperException("helper-missing", "tgt-helper not found in " + AppContext.BaseDirectory);
        if (!File.Exists(binary)) throw new MacHelperException("helper-missing", "tgt-helper not found: " + binary);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(binary)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            },
        };
        try { process.Start(); }
        catch (Exception ex) { throw new MacHelperException("helper-missing", "tgt-helper did not start: " + ex.Message, ex); }
        _process = process;
        StartCount++;
        Log($"[mac-native] helper started pid={process.Id} (start #{StartCount})");
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Log("[mac-native] helper: " + e.Data); };
        process.BeginErrorReadLine();
        _ = Task.Run(() => ReadLoopAsync(process));
        return process;
    }

    private async Task ReadLoopAsync(Process process)
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (line.Length > 0) Dispatch(line);
            }
        }
        catch (Exception ex) { Log("[mac-native] helper read failed: " + ex.Message); }
        lock (_lock) if (_process == process) _process = null;
        Fail(process, "tgt-helper exited");
    }

    private void Dispatch(string line)
    {
        JsonElement msg;
        try { using var doc = JsonDocument.Parse(line); msg = doc.RootElement.Clone(); }
        catch (JsonException) { Log("[mac-native] helper sent a line that is not JSON: " + line); return; }
        if (msg.ValueKind != JsonValueKind.Object) return;

        if (msg.LongOrNull("id") is { } id)
        {
            TaskCompletionSource<JsonElement>? tcs;
            lock (_lock) tcs = _pending.GetValueOrDefault(id).Answer;
            if (tcs == null) return;
            if (msg.Bool("ok")) tcs.TrySetResult(msg);
            else tcs.TrySetException(new MacHelperException(msg.Str("error") ?? "error", msg.Str("message") ?? "tgt-helper refused the request"));
            return;
        }

        string? stream = msg.Str("stream");
        IAudioSink? sink = null;
        if (stream != null) lock (_lock) _audio.TryGetValue(stream, out sink);
        if (sink == null) return;
        switch (msg.Str("event"))
        {
            case "audio" when msg.Str("pcm") is { } pcm:
                sink.OnPcm(Convert.FromBase64String(pcm));
                break;
            case "audioStarted":
                sink.OnStarted(line);
                break;
            case "audioStopped":
                lock (_lock) _liveAudio.Remove(stream!);
                sink.OnStopped(msg.Str("error"), msg.Str("code"));
                break;
        }
    }

    /// <summary>Fails what was waiting on <paramref name="process"/> and stops the streams it carried.</summary>
    private void Fail(Process process, string why)
    {
        List<TaskCompletionSource<JsonElement>> waiting;
        List<IAudioSink> live;
        lock (_lock)
        {
            waiting = _pending.Values.Where(p => p.Process == process).Select(p => p.Answer).ToList();
            live = _liveAudio.Select(s => _audio.GetValueOrDefault(s)).OfType<IAudioSink>().ToList();
            _liveAudio.Clear();
        }
        foreach (var tcs in waiting) tcs.TrySetException(new MacHelperException("helper-exited", why));
        foreach (var sink in live) sink.OnStopped(why, "helper-exited");
        Log("[mac-native] " + why);
    }

    private static IReadOnlyList<T> List<T>(JsonElement e, string name, Func<JsonElement, T> item) =>
        e.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(item).ToList()
            : Array.Empty<T>();

    private static void Log(string line)
    {
        try { DefaultLog?.Invoke(line); } catch { /* a logger must never break the helper */ }
    }
}
