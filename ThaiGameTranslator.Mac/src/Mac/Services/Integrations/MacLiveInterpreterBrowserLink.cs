/*
 * Connects the live interpreter to the browser bridge's server. State and audio commands are
 * queued on that server, and the two status properties read it, turning any exception into false.
 * The constructor registers HandleInbound as the bridge's inbound-audio handler, so audio pushed
 * by the extension reaches whatever PCM callback a consumer sets. Until InboundPcmHandler is set,
 * every push is rejected.
 */
using System.Text.Json;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Voice;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Mac implementation of <see cref="ILiveInterpreterBrowserLink"/>, wrapping
/// <see cref="MacBrowserBridgeService"/>: every method fails soft (false / no-op) when the
/// bridge is absent, and inbound translated-speech audio pushed by the extension is handed to
/// <see cref="InboundPcmHandler"/>.
/// </summary>
public sealed class MacLiveInterpreterBrowserLink : ILiveInterpreterBrowserLink
{
    private readonly MacBrowserBridgeService _bridge;
    private readonly Action<string> _log;
    /// <summary>
    /// Volatile, so a callback set or cleared by the consumer is seen on the bridge's inbound path
    /// without a lock. Null means nobody is listening.
    /// </summary>
    private volatile Func<byte[], bool>? _inbound;

    public MacLiveInterpreterBrowserLink(MacBrowserBridgeService bridge, Action<string> log)
    {
        _bridge = bridge;
        _log = log;
        // Replaces any inbound handler already set on this bridge. The second argument is ignored,
        // and the result is returned as an already completed task because validation and decoding
        // are synchronous.
        _bridge.InboundAudioHandler = (cmd, _) => Task.FromResult(HandleInbound(cmd));
    }

    /// <inheritdoc />
    public bool IsRunning
    {
        get
        {
            try { return _bridge.Server.IsRunning; } catch { return false; }
        }
    }

    /// <inheritdoc />
    public bool IsExtensionConnected
    {
        get
        {
            try { return _bridge.Server.IsExtensionConnected; } catch { return false; }
        }
    }

    /// <inheritdoc />
    public void QueueState(bool enabled, string targetLanguage, string voiceGender)
    {
        try
        {
            _bridge.Server.QueueLiveInterpreterStateCommand(enabled, targetLanguage, voiceGender);
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] live-interpreter state command failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public void QueueAudio(string audioBase64, string mime, string targetLanguage, string translatedText)
    {
        try
        {
            _bridge.Server.QueueLiveInterpreterAudioCommand(
                audioBase64, mime, targetLanguage, translatedText);
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] live-interpreter audio command failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public Func<byte[], bool>? InboundPcmHandler
    {
        get => _inbound;
        set => _inbound = value;
    }

    /// <summary>Validate one inbound-audio push command and hand the decoded PCM to the
    /// handler — blank audio is a no-op, a missing handler maps to 409 <c>not_running</c>.</summary>
    internal BrowserBridgeLiveInterpreterInboundAudioResult HandleInbound(
        BrowserBridgeLiveInterpreterInboundAudioCommand cmd)
    {
        // Read once into a local, so a concurrent clear between the null check and the call cannot
        // cause a null invocation.
        var handler = _inbound;
        if (handler == null)
            return BrowserBridgeLiveInterpreterInboundAudioResult.Failure(
                409, "not_running", "live interpreter inbound audio is not running");

        // Only 16000 Hz mono is accepted. A 48000 Hz or two-channel push gets a 400 before
        // anything is decoded.
        if (cmd.SampleRate != 16000 || cmd.Channels != 1)
            return BrowserBridgeLiveInterpreterInboundAudioResult.Failure(
                400, "bad_request", "expected pcm_s16le 16kHz mono");

        // Bound the size of one pushed chunk.
        if (cmd.AudioBase64.Length > 128000)
            return BrowserBridgeLiveInterpreterInboundAudioResult.Failure(
                400, "bad_request", "audio chunk is too large");

        try
        {
            var data = Convert.FromBase64String(cmd.AudioBase64);
            if (data.Length == 0)
                return BrowserBridgeLiveInterpreterInboundAudioResult.Success(false);
            // The callback's bool becomes the success flag. A callback returning false still gives
            // a success result.
            return BrowserBridgeLiveInterpreterInboundAudioResult.Success(handler(data));
        }
        catch (FormatException)
        {
            return BrowserBridgeLiveInterpreterInboundAudioResult.Failure(
                400, "bad_request", "audio_base64 is invalid");
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the callback itself land here too. They are logged and reported
            // as 502 carrying the exception message.
            _log($"[mac-bridge] [live-interpreter-inbound] push failed {ex.Message}");
            return BrowserBridgeLiveInterpreterInboundAudioResult.Failure(
                502, "upstream_error", ex.Message);
        }
    }
}
