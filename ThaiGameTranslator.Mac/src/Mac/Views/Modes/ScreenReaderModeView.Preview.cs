/*
 * Runs the live translation preview for the source text box. Each call cancels the previous
 * request and takes a new, higher sequence number. It then changes the preview, the status line
 * and the pending indicator only while it is still the newest call, so a slow older response can
 * never overwrite a newer one.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class ScreenReaderModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private async Task UpdatePreviewAsync()
    {
        string source = SourceText.Text ?? string.Empty;
        // Blank or whitespace-only input clears the preview without calling the translator.
        if (string.IsNullOrWhiteSpace(source))
        {
            SetPreviewResult(string.Empty);
            return;
        }

        if (!_ctx.Host.Session.IsAuthenticated)
        {
            SetPreviewResult("เข้าสู่ระบบก่อนแปลข้อความ");
            return;
        }

        try
        {
            // Stops any request still in flight; exceptions from cancel or dispose are ignored so
            // a new request can always start.
            _previewCts?.Cancel();
            _previewCts?.Dispose();
        }
        catch
        {
        }

        // The token cancels itself after six seconds, which is what makes a slow translation count
        // as a timeout below.
        _previewCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
        System.Threading.CancellationToken ct = _previewCts.Token;
        long seq = ++_previewSeq;
        _ctx.Shell.SetStatus("กำลังแปลตัวอย่าง...");
        PreviewPendingText.IsVisible = true;
        LogInfo($"{Log}[preview-translate] request_start seq={seq} isPreview=true chars={source.Length}");
        try
        {
            AppSettings s0 = _ctx.Host.Settings;
            MacTranslationOptions opts = MacTranslationOptions.LivePreview(
                s0.TranslationMode,
                string.IsNullOrWhiteSpace(s0.ScreenReaderStyleId) ? "general" : s0.ScreenReaderStyleId,
                ScreenReaderRegionWatch.NormalizeTarget(s0.ScreenReaderTargetLang));
            string th = await _ctx.Host.TranslateAsync(source, opts, ct);
            // Example: if call 3 is still waiting when call 4 starts, _previewSeq becomes 4, so
            // call 3 returns here and changes nothing.
            if (seq != _previewSeq)
                return;
            SetPreviewResult(th);
            _ctx.Shell.SetStatus("แปลตัวอย่างแล้ว");
            LogInfo($"{Log}[preview-translate] response_applied seq={seq}");
            // Credits are refreshed without waiting for the result.
            _ = _ctx.Shell.RefreshCreditsAsync();
        }
        catch (OperationCanceledException) when (seq != _previewSeq)
        {
        }
        catch (OperationCanceledException)
        {
            _ctx.Shell.SetStatus("ตัวอย่างแปลช้าเกินไป ระบบจะลองใหม่เมื่อหยุดพิมพ์");
        }
        catch (Exception ex)
        {
            LogInfo($"{Log}[preview-translate] response_error seq={seq} err={ex.GetType().Name}: {ex.Message}");
            if (seq == _previewSeq)
                _ctx.Shell.SetStatus("ตัวอย่างแปลล้มเหลว ระบบจะลองใหม่เมื่อหยุดพิมพ์");
        }
        finally
        {
            // Only the newest call hides the indicator, so it stays visible while a newer request
            // is pending.
            if (seq == _previewSeq)
                PreviewPendingText.IsVisible = false;
        }
    }
}
