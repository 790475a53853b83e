/*
 * Helper types for the capture support entry's screen checks. amt returns fixed modes, sizes, a
 * sample capture request and frame, and ordinal matchers on OCR text and log lines.
 * OverlayItemMapper places a translated region in screen-relative overlay coordinates.
 * ScreenCheckContext holds the state shared by every probe: the failure count, log sink, host,
 * window, settings with a saved snapshot, a run marker and temp paths. It also turns each result
 * into one PASS or FAIL line. ScreenProbes drives the shell, capture view, run controller and
 * shell context, and reports each outcome through that context.
 */
using System.Collections;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Styling;
using Avalonia.Threading;
using ThaiGameTranslator.Core;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Support;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Ocr;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Translate;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    private sealed partial class amt
    {
        internal ThaiGameTranslator.Core.Models.TranslationMode lsd()
        {
            return ThaiGameTranslator.Core.Models.TranslationMode.GeneralFree;
        }

        internal string lse(OcrTextRegion r)
        {
            return r.Text;
        }

        internal bool lsf(OcrTextRegion r)
        {
            // Ordinal, case-sensitive prefix match on the region text, so "the quick" or text with
            // leading spaces does not match.
            return r.Text.StartsWith("The quick", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts a window only when it is not this app's own, sits on layer 0, and is strictly
        /// larger than 200 by 150. For example, 201×151 passes, while 200×300 fails because the
        /// width must exceed 200.
        /// </summary>
        internal bool lsg(NativeWindow x)
        {
            if (!x.IsOwnApp && x.Layer == 0)
            {
                if (x.Bounds.Width > 200.0)
                {
                    return x.Bounds.Height > 150.0;
                }
            }

            return false;
        }

        internal ThaiGameTranslator.Core.Models.TranslationMode lsh()
        {
            return ThaiGameTranslator.Core.Models.TranslationMode.GeneralFree;
        }

        internal void lsi(string a)
        {
        }
        internal ThaiGameTranslator.Mac.Services.Native.NativeCaptureRequest lsj()
        {
            return null;
        }

        internal StyleProfile lsk()
        {
            return null;
        }

        internal string lsl()
        {
            return "th";
        }

        internal int lsm()
        {
            return 1000;
        }

        internal WindowCategory lsn()
        {
            return WindowCategory.Game;
        }

        internal SelectedFrameRect lso()
        {
            return null;
        }

        internal ThaiGameTranslator.Core.Models.TranslationMode lsp()
        {
            return ThaiGameTranslator.Core.Models.TranslationMode.GeneralFree;
        }

        /// <summary>
        /// Ordinal substring test, so the match is case-sensitive and culture-independent.
        /// </summary>
        internal bool lsq(string l)
        {
            return l.Contains("AppText cycle=", StringComparison.Ordinal);
        }

        internal bool lsr()
        {
            return false;
        }

        /// <summary>
        /// A one-element list holding the macOS type identifier for UTF-8 plain text.
        /// </summary>
        internal IReadOnlyList<string> lss()
        {
            return ["public.utf8-plain-text"];
        }

        internal int lst()
        {
            return 4242;
        }

        internal ThaiGameTranslator.Core.Models.TranslationMode lsu()
        {
            return ThaiGameTranslator.Core.Models.TranslationMode.GeneralFree;
        }

        internal void lsv(string a)
        {
        }
        /// <summary>
        /// Fixed request: a window id plus a rect built from the values 100, 100, 400, 200.
        /// </summary>
        internal ThaiGameTranslator.Mac.Services.Native.NativeCaptureRequest lsw()
        {
            return new ThaiGameTranslator.Mac.Services.Native.NativeCaptureRequest
            {
                WindowId = 987654321L,
                Rect = new NativeRect(100.0, 100.0, 400.0, 200.0)
            };
        }

        internal StyleProfile lsx()
        {
            return null;
        }

        internal string lsy()
        {
            return "th";
        }

        internal int lsz()
        {
            return 200;
        }

        internal WindowCategory lta()
        {
            return WindowCategory.Game;
        }

        /// <summary>
        /// An enabled frame at the origin, 400 wide and 200 high.
        /// </summary>
        internal SelectedFrameRect ltb()
        {
            return new SelectedFrameRect
            {
                X = 0,
                Y = 0,
                Width = 400,
                Height = 200,
                IsEnabled = true
            };
        }

        internal ThaiGameTranslator.Core.Models.TranslationMode ltc()
        {
            return ThaiGameTranslator.Core.Models.TranslationMode.GeneralFree;
        }

        internal void ltd(string a)
        {
        }
        internal void lte(IReadOnlyList<TranslatedRegion> a, CaptureCycleGeometry b)
        {
        }
        internal bool ltf(string a)
        {
            return false;
        }
        internal void ltg()
        {
        }
        /// <summary>
        /// Ordinal substring search for the marker token anywhere in the line.
        /// </summary>
        internal bool lth(string l)
        {
            return l.Contains("Zq7marker", StringComparison.Ordinal);
        }

        /// <summary>
        /// True when either fragment appears, so a line needs only one of the two forms.
        /// </summary>
        internal bool lti(string l)
        {
            return l.Contains("<clipboard ", StringComparison.Ordinal) || l.Contains(" text=<", StringComparison.Ordinal);
        }

        internal bool ltj(string l)
        {
            return l.Contains("source=Clipboard", StringComparison.Ordinal);
        }

        internal void ltk(string a)
        {
        }
        internal void ltl(IReadOnlyList<TranslatedRegion> a, CaptureCycleGeometry b)
        {
        }
        internal bool ltm(string a)
        {
            return false;
        }
        internal void ltn()
        {
        }
        /// <summary>
        /// Returns the source's enum value; ltp below returns the same value's name as a string.
        /// </summary>
        internal TextSourceType lto(ITextSource src)
        {
            return src.Type;
        }

        internal string ltp(ITextSource src)
        {
            return src.Type.ToString();
        }

        /// <summary>
        /// Only the AutoScreen kind qualifies; every other target kind gives false.
        /// </summary>
        internal bool ltq(CaptureTarget t)
        {
            return t.Kind == CaptureTargetKind.AutoScreen;
        }
        internal void ltr()
        {
        }
        internal void lts()
        {
        }
        internal bool ltt(CaptureTarget t)
        {
            return t.Kind == CaptureTargetKind.AutoScreen;
        }
        internal void ltu()
        {
        }
        internal void ltv()
        {
        }
        internal void ltw()
        {
        }
        internal void ltx()
        {
        }
        internal void lty()
        {
        }
        internal void ltz()
        {
        }
        /// <summary>
        /// Case-insensitive whole-string comparison, so "Capturable" and "CAPTURABLE" both match,
        /// but "capturable " with a trailing space does not.
        /// </summary>
        internal bool lua(string a)
        {
            return a.Equals("capturable", StringComparison.OrdinalIgnoreCase);
        }

        internal string lub(TranslatedRegion t)
        {
            return t.TranslatedText;
        }

        /// <summary>
        /// Checks the style class list, not the control type, so any Border tagged "card" matches.
        /// </summary>
        internal bool luk(Border b)
        {
            return b.Classes.Contains("card");
        }

        internal bool lul(Button b)
        {
            return b.IsVisible;
        }

        /// <summary>
        /// Builds a "text@global" key; the part after '@' is whatever Global's string form is.
        /// </summary>
        internal string lvr(BrowserMangaOverlayRow r)
        {
            return $"{r.TranslatedText}@{r.Global}";
        }
    }

    /// <summary>
    /// Both public fields must be assigned before ToOverlayItem runs, since it reads geometry and
    /// screen.Frame directly.
    /// </summary>
    private sealed class OverlayItemMapper
    {
        public CaptureCycleGeometry geometry;

        public MacScreenInfo screen;

        public OverlayItemMapper()
        {
        }
        /// <summary>
        /// The region goes through geometry.ToGlobal, then the screen origin is subtracted so the
        /// item is relative to that screen, and the size is raised to at least 200×40. Example: a
        /// global rect (1500, 300, 120, 30) on a screen framed at (1440, 0) gives X=60, Y=300,
        /// Width=200, Height=40.
        /// </summary>
        internal OverlayItem ToOverlayItem(TranslatedRegion t)
        {
            var xywh = geometry.ToGlobal(t.Region.X, t.Region.Y, t.Region.Width, t.Region.Height);
            return new OverlayItem
            {
                X = xywh.X - screen.Frame.X,
                Y = xywh.Y - screen.Frame.Y,
                Width = Math.Max(xywh.Width, 200.0),
                Height = Math.Max(xywh.Height, 40.0),
                Text = t.TranslatedText,
                FontFamily = "Thonburi",
                FontSize = 24.0
            };
        }
    }

    /// <summary>
    /// probeText must be set before lvt is called.
    /// </summary>
    private sealed class amv
    {
        public string probeText;

        public amv()
        {
        }
        /// <summary>
        /// Matches when the translation has at least 4 characters and its first min(8, length)
        /// characters occur in probeText. Example: "Hello world" looks for "Hello wo", while "Hi!"
        /// is rejected by the length test before any search.
        /// </summary>
        internal bool lvt(TranslatedRegion t)
        {
            return t.TranslatedText.Length >= 4 && probeText.Contains(t.TranslatedText.Substring(0, Math.Min(8, t.TranslatedText.Length)), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// One instance is shared by all probes, so settings changes and the failure count carry from
    /// one probe to the next.
    /// </summary>
    private sealed class ScreenCheckContext
    {
        /// <summary>
        /// Raised only by a failing Check; PASS lines and INFO/SKIP log lines leave it unchanged.
        /// </summary>
        public int failures;

        public Action<string> log;

        public MacAppHost host;

        public bool showDebug;

        public MainWindow window;

        public AppSettings s;

        /// <summary>
        /// Snapshot of settings taken before the probes run. Item3 and Item4 are read back as the
        /// SelectRegion and Stop hotkeys when rebinding is undone.
        /// </summary>
        public (CloudVisionMode, bool, string, string, TranslationQuality, PostProcessMode, int, bool, string, string, TranslationMode, bool) saved;

        /// <summary>
        /// Appended to generated messages so log lookups can tell this run's entries from earlier
        /// ones.
        /// </summary>
        public string marker;

        /// <summary>
        /// Created on demand before the prefs file is written into it.
        /// </summary>
        public string tempRoot;

        public string renderDir;

        public ScreenCheckContext()
        {
        }
        /// <summary>
        /// Each call writes exactly one line. For example, Check("commands", false, "x") logs "FAIL
        /// p4.commands: x" and adds one to failures.
        /// </summary>
        internal void Check(string name, bool ok, string evidence)
        {
            if (!ok)
            {
                failures++;
            }
            log($"{(ok ? "PASS" : "FAIL")} p4.{name}: {evidence}");
        }

        /// <summary>
        /// Any exception from the body becomes a FAIL under the same name, carrying the exception
        /// type and message, and the caller carries on. Checks the body recorded before throwing
        /// stay counted.
        /// </summary>
        internal async Task lvv(string name, Func<Task> body)
        {
            try
            {
                await body();
            }
            catch (Exception ex)
            {
                Check(name, false, "threw " + ex.GetType().Name + ": " + ex.Message);
            }
            return;
        }

        /// <summary>
        /// Reads the live settings, so after a rebind it returns the new label. First() throws when
        /// no spec has the action, which lvv would report as a failure.
        /// </summary>
        internal string HotkeyLabel(MacHotkeyAction a)
        {
            return MacGlobalHotkeys.SpecsFrom(this.s.Hotkeys).Where(x => x.Action == a).First().Display;
        }
        internal Task CloudFastCardModeAsync()
        {
            // Expects CloudFast and HookText to show as GeneralFree, while Smart and CloudSmart
            // map to themselves. All four mappings must hold for a PASS.
            var a = CaptureModeView.CardModeFor(TranslationMode.CloudFast);
            Check("cloudfast-card-mode", a == TranslationMode.GeneralFree && CaptureModeView.CardModeFor(TranslationMode.Smart) == TranslationMode.Smart && CaptureModeView.CardModeFor(TranslationMode.CloudSmart) == TranslationMode.CloudSmart && CaptureModeView.CardModeFor(TranslationMode.HookText) == TranslationMode.GeneralFree, $"CloudFast→{a} (shown and billed free, never 'ฟรี' over a 0.5-credit request) Smart→Smart CloudSmart→CloudSmart " + $"HookText→GeneralFree");
            return Task.CompletedTask;
        }

        internal Task PrefsLegacyClipboardIgnoredAsync()
        {
            Directory.CreateDirectory(this.tempRoot);
            var text = Path.Combine(this.tempRoot, "capture_prefs.json");
            // Writes a legacy-format file in which the old clipboard key is true, alongside two
            // other prefs that must survive.
            File.WriteAllText(text, "{\"translate_copied_text\": true, \"read_app_text\": false, \"last_manual_game_mode\": \"hook_text\"}");
            // Constructing the prefs loads the file, and the check expects it to rewrite the file
            // straight away. That is why the file is read back only after this line.
            var prefs = new MacCapturePrefs(text, this.log);
            var text2 = File.ReadAllText(text);
            // Clean only if the old key is gone and the opt-in key has been written as false.
            var rewrittenClean = !text2.Contains("\"translate_copied_text\"", StringComparison.Ordinal) && text2.Contains("\"translate_copied_text_optin\": false", StringComparison.Ordinal);
            // Expected false: the legacy true value must not switch the clipboard source on.
            bool flag = prefs.TranslateCopiedText;
            bool flag2 = !prefs.ReadAppText && prefs.LastManualGameMode == TranslationMode.HookText;
            // A real opt-in made after migration. A second instance on the same path then confirms
            // it was written to disk.
            prefs.TranslateCopiedText = true;
            var macCapturePrefs = new MacCapturePrefs(text, this.log);
            Check("prefs-legacy-clipboard-ignored", !flag && flag2 && rewrittenClean && macCapturePrefs.TranslateCopiedText, $"old file translate_copied_text=true → clipboard source={flag} (other prefs kept={flag2}); " + $"legacy key dropped from the file={rewrittenClean}; a real opt-in afterwards persists={macCapturePrefs.TranslateCopiedText}");
            return Task.CompletedTask;
        }
    }

    private sealed partial class ScreenProbes
    {
        /// <summary>
        /// All five fields must be set before any probe runs; context also supplies the saved
        /// settings and logging.
        /// </summary>
        public IShell shell;

        public CaptureModeView view;

        public ShellContext ctx;

        public CaptureRunController run;

        public ScreenCheckContext context;

        public ScreenProbes()
        {
        }
        internal Task CommandsAsync()
        {
            // Item1 of each command tuple is its id. The ordinal set makes the lookups exact and
            // case-sensitive.
            var hashSet = shell.Commands.Select(c => c.Item1).ToHashSet(StringComparer.Ordinal);
            context.Check("commands", hashSet.Contains("capture.start") && hashSet.Contains("capture.stop") && hashSet.Contains("capture.toggle-start-stop") && hashSet.Contains("capture.debug-capture"), $"start={hashSet.Contains("capture.start")} stop={hashSet.Contains("capture.stop")} toggle={hashSet.Contains("capture.toggle-start-stop")} " + $"debugCapture={hashSet.Contains("capture.debug-capture")} (the voice / document Debug Capture buttons run it)");
            return Task.CompletedTask;
        }

        internal async Task DebugCaptureRefusedAsync()
        {
            var w = context;
            // A CEO session is skipped because the command would really capture and translate. A
            // signed-out user has a null role, which is not equal, so the probe runs.
            if (string.Equals(w.host.Session.CurrentUser?.Role, "ceo", StringComparison.OrdinalIgnoreCase))
            {
                w.log("SKIP p4.debug-capture-refused: signed in as CEO (the command would really capture and translate)");
            }
            else
            {
                // The flag is turned off so the refusal path applies. It is put back to the
                // context value after the UI flush, before the log is searched.
                CaptureModeView.TestShowDebugCapture = false;
                var ran = await this.shell.RunCommandAsync("capture.debug-capture");
                await CaptureSupportEntry.FlushUiAsync();
                CaptureModeView.TestShowDebugCapture = w.showDebug;
                // Refusal is detected from a log entry ending with the expected status text. Both
                // the command running and that entry are needed.
                var refused = shell.PanelEntries(ShellPanelTab.Log).Any(e => e.EndsWith("Debug Capture ใช้ได้เฉพาะบัญชี CEO", StringComparison.Ordinal));
                context.Check("debug-capture-refused", ran && refused, $"commandRan={ran} refusedStatus={refused} role={w.host.Session.CurrentUser?.Role ?? "(none)"}");
            }
        }

        internal Task DebugCaptureGatedAsync()
        {
            var role = context.host.Session.CurrentUser?.Role;
            var isCeo = string.Equals(role, "ceo", StringComparison.OrdinalIgnoreCase);
            CaptureModeView.TestShowDebugCapture = false;
            // True when the row is present while the test flag is off, so for a non-CEO it must come
            // out false.
            var rowListedWithFlagOff = view.PaletteCommands.Any(c => c.Title == "Debug Capture");
            CaptureModeView.TestShowDebugCapture = true;
            var visibleForCeo = view.PaletteCommands.Any(c => c.Title == "Debug Capture");
            CaptureModeView.TestShowDebugCapture = context.showDebug;
            // == binds tighter than &, so this is (rowListedWithFlagOff == isCeo) & visibleForCeo.
            // For a non-CEO with the row hidden and then shown, that is (false == false) & true, a
            // PASS.
            context.Check("debug-capture-gated", rowListedWithFlagOff == isCeo & visibleForCeo, $"role={role ?? "(none)"} paletteRowWithoutCeo={rowListedWithFlagOff} paletteRowWhenAllowed={visibleForCeo}");
            return Task.CompletedTask;
        }

        internal async Task DebugCapturePaletteAsync()
        {
            var w = context;
            if (string.Equals(w.host.Session.CurrentUser?.Role, "ceo", StringComparison.OrdinalIgnoreCase))
            {
                w.log("SKIP p4.debug-capture-palette: signed in as CEO (the row is meant to be listed)");
            }
            else
            {
                CaptureModeView.TestShowDebugCapture = false;
                // Switching to WindowCapture and flushing lets the window's command list reflect
                // that mode before it is built.
                this.shell.SelectMode("WindowCapture");
                await CaptureSupportEntry.FlushUiAsync();
                // BuildShellCommands is called by reflection. If it is absent or returns no
                // sequence, items is empty, and the Phase-4 branch then fails because it needs at
                // least one row.
                var enumerable = CaptureSupportEntry.InvokeIfPresent(context.window, "BuildShellCommands", []) as IEnumerable;
                var items = enumerable?.Cast<object>().ToList() ?? new List<object>();
                CaptureModeView.TestShowDebugCapture = context.showDebug;
                // A row counts as the debug command when either its Id or its Title matches.
                var present = items.Any(r => CaptureSupportEntry.ReadStringProperty(r, "Id") == "capture.debug-capture" || CaptureSupportEntry.ReadStringProperty(r, "Title") == "Debug Capture");
                var evidence = $"non-CEO ⌘K rows={items.Count} debugCaptureListed={present}";
                // When this flag is false, only an INFO line is written and the failure count is
                // left alone.
                if (CaptureModeView.ShellGatesStopProbe)
                {
                    context.Check("debug-capture-palette", items.Count > 0 && !present, evidence + " (Phase-4 shell: capture.debug-capture listed for the CEO only)");
                }
                else
                {
                    context.log("INFO p4.debug-capture-palette: " + evidence + " — the Phase-3 shell lists every registered command; hiding it needs p4-shell's MainWindow palette filter (the action itself refuses: p4.debug-capture-refused)");
                }
            }
        }

        internal Task HintHotkeysFollowRebindingAsync()
        {
            // Baseline: the default hint must hold the current SelectRegion label followed by the
            // expected phrase.
            var body = this.view.HintBodyFor("WindowCapture");
            var specificAction = context.HotkeyLabel(MacHotkeyAction.SelectRegion);
            var ok = body.Contains(specificAction + " ลากกรอบแล้วแปล", StringComparison.Ordinal);
            // The settings are rebound directly. The hint is rebuilt from them, and only its last
            // line is inspected.
            context.s.Hotkeys.SelectRegion = "Y";
            context.s.Hotkeys.Stop = "K";
            var line = view.HintBodyFor("WindowCapture").Split('\n').Last();
            // Also checks that HotkeyLabel, read after the rebind, gives the same label as the
            // hint line.
            context.Check("hint-hotkeys-follow-rebinding", ok && line.Contains("Y ลากกรอบแล้วแปล", StringComparison.Ordinal) && line.Contains("K หยุด", StringComparison.Ordinal) && line.Contains(context.HotkeyLabel(MacHotkeyAction.SelectRegion) + " ลากกรอบแล้วแปล", StringComparison.Ordinal), $"defaultLineOk={ok} rebound=\"{line}\"");
            context.s.Hotkeys.SelectRegion = context.saved.Item3;
            context.s.Hotkeys.Stop = context.saved.Item4;
            return Task.CompletedTask;
        }

        internal Task TextSourceDefaultsAsync()
        {
            // Prefs with no path and no log give pure defaults: the check expects the clipboard
            // off and app text on.
            var macCapturePrefs = new MacCapturePrefs(null, null);
            var body = this.view.HintBodyFor("WindowCapture");
            var textSourcePrefs = this.view.TextSourcePrefs;
            var item = textSourcePrefs.Item1;
            bool value = textSourcePrefs.Item2;
            // Which hint sentence is expected depends on this profile's clipboard setting, Item1
            // of TextSourcePrefs.
            bool flag = (item ? body.Contains("(Clipboard) ถูกแปลแทน OCR รอบนั้น — ปิดได้ที่ ⌘K", StringComparison.Ordinal) : body.Contains("(Clipboard) แทน OCR — ปิดอยู่ (เหมือน Windows) เปิดได้ที่ ⌘K", StringComparison.Ordinal));
            context.Check("text-source-defaults", !macCapturePrefs.TranslateCopiedText && macCapturePrefs.ReadAppText && flag, $"fresh prefs: clipboard={macCapturePrefs.TranslateCopiedText} (opt-in, Windows skips it while a box is drawn) " + $"accessibility={macCapturePrefs.ReadAppText}; " + $"this profile clipboard={item} appText={value} hintMatches={flag}");
            HotkeySettings settings = new HotkeySettings
            {
                Stop = "K",
                ToggleOverlay = "J"
            };
            var text = MacCaptureHotkeyLabels.For(settings, MacHotkeyAction.Stop);
            var text2 = MacCaptureHotkeyLabels.For(settings, MacHotkeyAction.ToggleOverlay);
            var text3 = MacCaptureHotkeyLabels.For(null!, MacHotkeyAction.Stop);
            // Labels carry the ⌃⌥ prefix, and null settings fall back to S for Stop.
            context.Check("key-labels-follow-rebinding", text == "⌃⌥K" && text2 == "⌃⌥J" && text3 == "⌃⌥S", $"stop={text} toggleOverlay={text2} default stop={text3} " + "(overlay-hidden status, Hook Text footer / chip tooltip)");
            return Task.CompletedTask;
        }

        internal async Task MascotBriefAsync()
        {
            var mascot = this.ctx.Mascot;
            var before = mascot.ActiveCount;
            // The run is marked as running first, because the last check in this probe expects a
            // brief shown while idle to add nothing.
            this.run.SetRunningForTest(true);
            this.run.ShowRegionOcrMascotBriefly("กำลังเริ่ม OCR Region...", 2500);
            var startCount = mascot.ActiveCount;
            var startStatus = mascot.Status;
            // Samples at 1.5 s (still shown) and 2.8 s (gone) fall on either side of the 2500 ms
            // duration.
            await Task.Delay(millisecondsDelay: 1500);
            var stillAt15 = mascot.ActiveCount;
            await Task.Delay(millisecondsDelay: 1300);
            var at30 = mascot.ActiveCount;
            context.Check("mascot-brief-start", startCount == before + 1 && startStatus == "กำลังเริ่ม OCR Region..." && stillAt15 == before + 1 && at30 == before, $"count before={before} atBegin={startCount} at1.5s={stillAt15} at2.8s={at30} status=\"{startStatus}\"");
            // Two successes 300 ms apart must share one mascot entry, with the later status shown.
            // The samples fall 1.0 s and 2.2 s after the second event, on either side of a 1.8 s
            // hold.
            this.run.OnUxForTest(new MacRegionOcrUxEvent("success", "แปลสำเร็จ 2 ข้อความ", 0, 0, 0, 0, 0));
            await Task.Delay(millisecondsDelay: 300);
            this.run.OnUxForTest(new MacRegionOcrUxEvent("success", "แปลสำเร็จ 3 ข้อความ", 0, 0, 0, 0, 0));
            var twice = mascot.ActiveCount;
            var successStatus = mascot.Status;
            await Task.Delay(millisecondsDelay: 1000);
            var at13 = mascot.ActiveCount;
            await Task.Delay(millisecondsDelay: 1200);
            var at25 = mascot.ActiveCount;
            context.Check("mascot-brief-success", twice == before + 1 && successStatus == "แปลสำเร็จ 3 ข้อความ" && at13 == before + 1 && at25 == before, $"count afterTwoSuccesses={twice} at1.3s={at13} at2.5s={at25} status=\"{successStatus}\" (1.8 s hold, Begin/End balanced)");
            this.run.SetRunningForTest(false);
            // After running is cleared, a success event must leave the count at its starting
            // value.
            this.run.OnUxForTest(new MacRegionOcrUxEvent("success", "แปลสำเร็จ", 0, 0, 0, 0, 0));
            var idleCount = mascot.ActiveCount;
            context.Check("mascot-brief-not-when-idle", idleCount == before, $"count={idleCount} (a stray success after Stop never shows the mascot)");
        }

        internal async Task TranslatorGateAsync()
        {
            // Baseline error-tab size; each gate below is judged against it.
            var errorsBefore = this.shell.PanelEntries(ShellPanelTab.Error).Count;
            this.run.SetRunningForTest(false);
            var previewMsg = "Rate limited (retry in 00:00:05) preview-" + context.marker;
            // A gate raised while idle is expected to reach only the log, not the error tab.
            this.view.TranslationForTest.RaiseGateForTest("RATE_LIMITED", previewMsg);
            await CaptureSupportEntry.FlushUiAsync();
            var errorsIdle = this.shell.PanelEntries(ShellPanelTab.Error).Count;
            var logIdle = shell.PanelEntries(ShellPanelTab.Log).Any(e => e.EndsWith(previewMsg, StringComparison.Ordinal));
            // Once running, the same kind of gate must add exactly one error-tab entry.
            this.run.SetRunningForTest(true);
            var runMsg = "Rate limited (retry in 00:00:05) run-" + context.marker;
            this.view.TranslationForTest.RaiseGateForTest("RATE_LIMITED", runMsg);
            await CaptureSupportEntry.FlushUiAsync();
            var errorsAfterRun = this.shell.PanelEntries(ShellPanelTab.Error).Count;
            this.run.SetRunningForTest(false);
            context.Check("translator-gate-preview-no-error-tab", errorsIdle == errorsBefore && logIdle && errorsAfterRun == errorsBefore + 1, $"errors before={errorsBefore} afterPreviewGate={errorsIdle} statusLogged={logIdle} afterRunGate={errorsAfterRun}");
            // Only the two licence codes count as a lapse; rate and fair-use limits do not.
            context.Check("translator-gate-license-codes", MacCaptureTranslation.IsLicenseLapseCode("FORBIDDEN") && MacCaptureTranslation.IsLicenseLapseCode("LICENSE_EXPIRED") && !MacCaptureTranslation.IsLicenseLapseCode("RATE_LIMITED") && !MacCaptureTranslation.IsLicenseLapseCode("FAIR_USE_LIMIT"), "FORBIDDEN / LICENSE_EXPIRED refresh the licence; RATE_LIMITED / FAIR_USE_LIMIT do not");
        }

        internal async Task SlowRoundModalAsync()
        {
            // The driver receives the probes and a reflection handle on MainWindow's non-public
            // CloseHintModal.
            var hint = new CaptureSupportEntry.SlowRoundHintDriver();
            hint.probes = this;
            hint.close = typeof(MainWindow).GetMethod("CloseHintModal", BindingFlags.Instance | BindingFlags.NonPublic);
            this.run.SetRunningForTest(true);
            // Cloud Vision off and the dismissal cleared are the conditions under which the
            // slow-round modal should appear.
            context.s.CloudVisionMode = CloudVisionMode.Off;
            context.s.CloudVisionSlowHintDismissed = false;
            var modalFound = await hint.RaiseAndAnswerAsync(true);
            var combo = this.view.FindControl<ComboBox>("CloudVisionModeCombo");
            // Accepting is expected to switch the mode to AutoOnLocalFail and the advanced combo
            // to show that same name.
            context.Check("slow-round-accept", modalFound.Item1 && modalFound.Item2 == "รอบแปลช้า — แนะนำ Cloud Vision" && modalFound.Item3 == "เปิด Cloud Vision" && modalFound.Item4 == "ใช้แบบฟรีต่อไป" && context.s.CloudVisionMode == CloudVisionMode.AutoOnLocalFail && combo?.SelectedItem as string == "AutoOnLocalFail", $"shown={modalFound.Item1} title=\"{modalFound.Item2}\" buttons=\"{modalFound.Item3}\"/\"{modalFound.Item4}\" mode={context.s.CloudVisionMode} advancedCombo={combo?.SelectedItem}");
            // Mode is now AutoOnLocalFail, so a second slow round must not show the modal.
            var modalFound2 = await hint.RaiseAndAnswerAsync(true);
            context.Check("slow-round-already-auto", !modalFound2.Item1, $"shown={modalFound2.Item1} (Cloud Vision already AutoOnLocalFail)");
            // The mode is set back to Off so the decline path can ask once more.
            context.s.CloudVisionMode = CloudVisionMode.Off;
            var decline = await hint.RaiseAndAnswerAsync(false);
            // After a decline the dismissal is stored, so even with the mode still Off
            // the next slow round must not ask.
            var modalFound3 = await hint.RaiseAndAnswerAsync(true);
            context.Check("slow-round-decline-never-again", decline.Item1 && context.s.CloudVisionSlowHintDismissed && context.s.CloudVisionMode == CloudVisionMode.Off && !modalFound3.Item1, $"shown={decline.Item1} dismissedPersisted={context.s.CloudVisionSlowHintDismissed} mode={context.s.CloudVisionMode} askedAgain={modalFound3.Item1}");
            // Only the running flag is reset; the mode and the stored dismissal stay as the
            // decline left them.
            this.run.SetRunningForTest(false);
        }

        internal async Task DomStopAsync()
        {
            this.shell.SelectMode("WindowCapture");
            // Registering the fake bridge in the shell context lets the view see a browser page it
            // can stop.
            var fakeBridge = new CaptureSupportEntry.FakeBridge();
            this.ctx.Register<IBrowserBridge>(fakeBridge);
            await CaptureSupportEntry.FlushUiAsync();
            // Stop must be disabled while idle and enabled once the bridge reports an active page.
            bool idleEnabled = view.StopEnabledForTest;
            fakeBridge.SetActive(true);
            await CaptureSupportEntry.FlushUiAsync();
            bool activeEnabled = view.StopEnabledForTest;
            // The hotkey path stops asynchronously, so the delay and flush let the stop reach the
            // bridge before the snapshot.
            var handled = this.view.HandleHotkey(HotkeyAction.Stop);
            await Task.Delay(millisecondsDelay: 100);
            await CaptureSupportEntry.FlushUiAsync();
            (string[], bool) tuple = (fakeBridge.Stops.ToArray(), view.StopEnabledForTest);
            // The bridge is reactivated before each remaining route (StopAllAsync, then the
            // capture.stop command) so each has something to stop.
            fakeBridge.SetActive(true);
            await CaptureSupportEntry.FlushUiAsync();
            await this.view.StopAllAsync("user_stop");
            fakeBridge.SetActive(true);
            await CaptureSupportEntry.FlushUiAsync();
            var viaCommand = await this.shell.RunCommandAsync("capture.stop");
            await CaptureSupportEntry.FlushUiAsync();
            // Every route, including StopAllAsync called with "user_stop", must record
            // "user_stop_desktop", for exactly three stops in total.
            context.Check("dom-stop", (!idleEnabled & activeEnabled & handled && tuple.Item1.Length == 1 && tuple.Item1[0] == "user_stop_desktop" && !tuple.Item2) & viaCommand && fakeBridge.Stops.Count == 3 && fakeBridge.Stops.All(r => r == "user_stop_desktop"), $"stopEnabled idle={idleEnabled} whilePageTranslates={activeEnabled} afterStop={tuple.Item2} " + $"hotkeyHandled={handled} capture.stop={viaCommand} stops=[{string.Join(",", fakeBridge.Stops)}] (⌃⌥S, " + "หยุด, capture.stop)");
        }
    }
}
