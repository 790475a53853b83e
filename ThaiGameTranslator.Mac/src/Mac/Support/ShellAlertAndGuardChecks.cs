/*
 * Runs a fixed series of shell self-checks against a live host and main window, logs each one as
 * PASS, FAIL or SKIP, and returns how many failed. Each check is wrapped by Step, so an exception
 * becomes a logged failure and does not stop the run. The checks run one after another because
 * they share the alert slot, the session, the mascot and static update-installer hooks. Private
 * members are reached through reflection, and each check restores what it changed in a finally
 * block. Ran is awaited after raising session events so that queued Dispatcher work settles before
 * alerts are read.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// <c>--shell-p5-selftest</c> — shell self-checks: account banners, startup
/// permission policy, activity guard, secure input, mascot and update prompts.
/// </summary>
internal static class ShellAlertAndGuardChecks
{
    /// <summary>
    /// Covers public and non-public instance members, so reflection can reach private members such
    /// as _docBusy, _enabled and RaiseAccountStateInvalidating.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The marker is appended to reason strings and to a temp file name. The file name uses
    /// marker[..4], so a marker shorter than four characters makes that check throw, and Step
    /// records it as a failure.
    /// </summary>
    public static async Task<int> RunAsync(MacAppHost host, MainWindow window, string marker)
    {
        var log = host.Logger;
        var failures = 0;
        // Set before any check so that banners and mascot briefs raised here do not open their own
        // windows. This method does not set them back.
        window.SuppressNoticeWindows = true;
        window.Mascot.SuppressWindows = true;
        var alerts = window.Alerts;

        // A null pass is logged as SKIP and not counted; only false adds to failures. The evidence
        // text passes through MacLogPrivacy.Scrub before it is logged.
        void Check(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-shell] check {name}: {(pass == null ? "SKIP" : pass == true ? "PASS" : "FAIL")} {MacLogPrivacy.Scrub(evidence)}");
            if (pass == false) failures++;
        }

        // A thrown exception is reported under the step's name as a FAIL, with the exception type
        // and message as evidence.
        async Task Step(string name, Func<Task> check)
        {
            try { await check(); }
            catch (Exception ex) { Check(name, false, $"threw {ex.GetType().Name}: {ex.Message}"); }
        }

        // The private session event is raised with "logout" and then "login_pending_verification".
        // Each must clear whichever account banner is active at the time. Ran follows each raise
        // so that handlers queued on the Dispatcher have run before Active is read.
        await Step("alerts-dismiss-on-logout", async () =>
        {
            alerts.Show("credit-topup", ShellAlertCenter.Severity.Error,
                "เครดิตไม่พอ", "selftest: account A ran out of credits");
            var before = alerts.Active?.Key;
            // If the method is missing, the null-forgiving lookup makes Invoke throw, and Step
            // counts that as a failure.
            var raise = typeof(SessionService).GetMethod("RaiseAccountStateInvalidating", Any)!;
            raise.Invoke(host.Session, new object[] { "logout" });
            await Ran();
            var afterLogout = alerts.Active?.Key;
            alerts.Show("upgrade-required", ShellAlertCenter.Severity.Warning,
                "ต้องอัปเกรดแพ็กเกจ", "selftest: account A");
            raise.Invoke(host.Session, new object[] { "login_pending_verification" });
            await Ran();
            var afterVerification = alerts.Active?.Key;
            Check("alerts-dismiss-on-logout",
                before == "credit-topup" && afterLogout == null
                    && afterVerification == null,
                $"banner before={before} → AccountStateInvalidating(logout) → {afterLogout ?? "dismissed"}; "
                    + $"ต้องอัปเกรดแพ็กเกจ → (login_pending_verification) → {afterVerification ?? "dismissed"}");
        });

        // Feeds six made-up permission sets to DecideStartupPermissionPrompt and compares each
        // Open result with the expected one. It then checks which permissions the running binary
        // treats as optional and which as required. The work is synchronous, so it returns a
        // completed task.
        await Step("startup-permission-policy", () =>
        {
            // Microphone and speech-recognition are optional and denied in every case, so the
            // decision must ignore them. For example, "only mic / speech declined" expects no
            // prompt even with nothing remembered.
            var denied = Status("microphone", false, true);
            var denied2 = Status("speech-recognition", false, true);
            // Remembered stands for the gap list saved on an earlier launch. "next launch, same
            // gaps" expects no prompt because all three missing required ids are already
            // remembered. "a new required gap" expects a prompt because accessibility and
            // input-monitoring are missing while only screen-recording is remembered.
            var cases = new List<(string Name, IReadOnlyList<MacPermissionStatus> Statuses,
                IReadOnlyList<string>? Remembered, bool Open)>
            {
                ("first run, nothing granted", new[] {
                    Status("screen-recording", false), Status("accessibility", false),
                    Status("input-monitoring", false), denied, denied2 }, null, true),
                ("next launch, same gaps", new[] {
                    Status("screen-recording", false), Status("accessibility", false),
                    Status("input-monitoring", false), denied, denied2 },
                    new[] { "accessibility", "input-monitoring", "screen-recording" }, false),
                ("only mic / speech declined", new[] {
                    Status("screen-recording", true), Status("accessibility", true),
                    Status("input-monitoring", true), denied, denied2 }, null, false),
                ("only mic / speech declined, old list", new[] {
                    Status("screen-recording", true), Status("accessibility", true),
                    Status("input-monitoring", true), denied, denied2 },
                    new[] { "screen-recording" }, false),
                ("grants lost after an ad-hoc update", new[] {
                    Status("screen-recording", false), Status("accessibility", false),
                    Status("input-monitoring", false), denied, denied2 }, null, true),
                ("a new required gap", new[] {
                    Status("screen-recording", true), Status("accessibility", false),
                    Status("input-monitoring", false), denied, denied2 }, new[] { "screen-recording" }, true)
            };
            var details = new List<string>();
            var pass = true;
            foreach (var item in cases)
            {
                var decision = MainWindow.DecideStartupPermissionPrompt(item.Statuses, item.Remembered);
                // A case passes only if Open matches. When every required permission is granted,
                // Remember must also be null.
                var good = decision.Open == item.Open;
                // A grant that never happened must not end up in the list.
                if (item.Statuses.Where(p => !p.Optional).All(p => p.Granted))
                    good &= decision.Remember == null;
                pass &= good;
                details.Add($"{item.Name}: open={decision.Open}{(good ? "" : $" WANT {item.Open}")} "
                    + $"remember=[{string.Join(",", decision.Remember ?? Array.Empty<string>())}]");
            }

            // What this very binary will actually see right now.
            var live = MacPermissions.ReadAll();
            // The ids are sorted so that the joined string can be compared directly. If
            // HotkeyTapNeedsAccessibility returns true, only microphone may be optional; otherwise
            // accessibility and input-monitoring must be optional too.
            var optional = live.Where(p => p.Optional).Select(p => p.Id).OrderBy(x => x).ToList();
            var required = MacPermissions.ReadRequired().Select(p => p.Id).ToList();
            // A null delegate counts as false, which selects the longer expected optional list.
            var hotkeyTap = MacPermissions.HotkeyTapNeedsAccessibility?.Invoke() ?? false;
            // The live list must also leave out speech-recognition entirely, never require
            // microphone, and require screen-recording.
            pass &= string.Join(",", optional) == (hotkeyTap
                ? "microphone"
                : "accessibility,input-monitoring,microphone") && !required.Contains("microphone")
                    && !live.Any(p => p.Id == "speech-recognition") && required.Contains("screen-recording");
            // Used only for its Why text in the evidence; it does not affect pass.
            var live0 = MainWindow.DecideStartupPermissionPrompt(live, null);
            Check("startup-permission-policy", pass, string.Join(" | ", details)
                + $" | optional=[{string.Join(",", optional)}] required=[{string.Join(",", required)}] "
                + $"| this binary now: {live0.Why}");
            return Task.CompletedTask;
        });

        // Drives an activity guard through four states: idle, voice on, document busy, and idle
        // again. The injected factory records the options of each begin call.
        await Step("app-nap-guard", async () =>
        {
            await Ran();
            var begins = new List<string>();
            // The factory records the options in hex and then calls the real
            // MacProcessActivity.Begin, so the guard holds a real process activity.
            var guard = window.CreateActivityGuardForTest((options, reason) =>
            {
                begins.Add($"0x{options:X}");
                return MacProcessActivity.Begin(options, reason, host.Logger.Info);
            });
            // The current voice state is saved so that finally can register it again after the
            // fake replaces it.
            var voice = window.Context.Get<IVoiceSessionState>();
            var fake = new ShellRoutingAndNoticeChecks.FakeVoiceState();
            var document = window.Views.OfType<DocumentModeView>().FirstOrDefault();
            // The document lane is probed through its private _docBusy field. This is done only
            // when the view does not implement IModeRunState, because such lanes report their busy
            // state themselves.
            var gateField = document?.GetType().GetField("_docBusy", Any);
            var steps = new List<string>();
            try
            {
                guard.Evaluate("selftest idle");
                var idle = (guard.Held, window.BusyLanes().Count);
                steps.Add($"idle: held={idle.Held} busy={idle.Count}");

                window.Context.Register<IVoiceSessionState>(fake);
                fake.Set(true);
                guard.Evaluate("selftest voice on");
                // Voice must be held with HeldFor "voice" and options equal to the expected
                // constant declared below.
                var voiced = (guard.Held, guard.HeldFor, guard.HeldOptions);
                steps.Add($"voice: held={voiced.Held} for={voiced.Item2} options=0x{voiced.HeldOptions:X}");
                // Voice is switched off before the document step, so that only _docBusy decides
                // Held there.
                fake.Set(false);

                bool? worked = null;
                ulong heldOptions = 0;
                if (document != null && gateField != null && document is not IModeRunState)
                {
                    gateField.SetValue(document, true);
                    guard.Evaluate("selftest document on");
                    // The document lane must be held for "document" with options 0x00EF_FFFF, a
                    // different value from the voice lane.
                    worked = guard.Held && guard.HeldFor == "document";
                    heldOptions = guard.HeldOptions;
                    gateField.SetValue(document, false);
                    steps.Add($"document job (private _docBusy): held={worked} options=0x{heldOptions:X}");
                }
                else
                {
                    steps.Add(document is IModeRunState
                        ? "document: IModeRunState (lane reports itself)"
                        : "document: no _docBusy — not probed");
                }

                guard.Evaluate("selftest idle again");
                var released = !guard.Held;
                steps.Add($"idle again: released={released} begins={guard.Begins} ends={guard.Ends} "
                    + $"activities=[{string.Join(",", begins)}]");
                // Same value as the realtime constant in the next check.
                const ulong expected = 0xFF_00EF_FFFFuL;
                var bad = window.BusyProbeProblems();
                // Begins == Ends shows that every activity begun was ended. BusyProbeProblems
                // lists probed members that could not be found, and that list must be empty.
                // worked stays null when the document lane was not probed, and null is accepted.
                Check("app-nap-guard",
                    !idle.Held && idle.Count == 0
                        && voiced.Held && voiced.Item2 == "voice" && voiced.HeldOptions == expected
                        && released && (worked == null || (worked == true && heldOptions == 0x00EF_FFFFuL))
                        && guard.Begins == guard.Ends && (idle.Held || begins.Count >= 1)
                        && bad.Count == 0, string.Join(" | ", steps)
                    + $" | stop-gap busy flags in use: [{string.Join(",", window.BusyProbeLanesInUse())}] "
                    + "(lanes with IModeRunState need none)"
                    + (bad.Count == 0 ? " | every probed member present" : " | MISSING: " + string.Join("; ", bad)));
            }
            finally
            {
                // The guard is disposed first. The original voice state is re-registered only if
                // there was one, and _docBusy is cleared again in case an exception came between
                // setting it and resetting it.
                guard.Dispose();
                if (voice != null) window.Context.Register(voice);
                if (document != null && gateField != null && document is not IModeRunState)
                    gateField.SetValue(document, false);
            }
        });

        // Begins activities directly, outside the guard. pmset must list the reason while the
        // user-initiated activity is held and must stop listing it after the activity ends.
        await Step("app-nap-activity-real", async () =>
        {
            const ulong userInitiated = 0x00FF_FFFFuL;
            const ulong realtime = 0xFF_00EF_FFFFuL;
            // The marker makes the reason unique, so pmset cannot match an assertion left by
            // another run.
            var reason = "CyvoVik selftest " + marker;
            using var probe = MacProcessActivity.Begin(userInitiated, reason, host.Logger.Info);
            var held = await PmsetHasAsync(reason);
            probe?.Dispose();
            // gone is true only if every poll misses the reason, which takes about one second of
            // polling.
            var gone = !await PmsetHasAsync(reason);
            // The realtime variant is checked only for a non-null, active token, not through
            // pmset.
            var rt = MacProcessActivity.Begin(realtime, reason + " rt", host.Logger.Info);
            var realtimeOk = rt != null && rt.IsActive;
            rt?.Dispose();
            Check("app-nap-activity-real", probe != null && held && gone && realtimeOk,
                $"beginActivity(UserInitiated) token={(probe == null ? "null" : "ok")} pmset shows \"{reason}\"={held} → after endActivity gone={gone}; "
                + $"realtime variant (idle sleep allowed, latency-critical) token={realtimeOk}");
        });

        // Passes an explicit on/off flag and holder to EvaluateSecureInputAsync; the live IsOn
        // value is only reported. The banner must appear in a free slot and go when secure input
        // turns off. It must not replace a billing banner, though the status text must mention
        // Secure Input. It must take the slot on the next evaluation after billing is dismissed,
        // clear on logout and come back next tick. Turning secure input off must leave an
        // unrelated banner in place.
        await Step("secure-input-banner", async () =>
        {
            var before = alerts.Active;
            // The banner that was showing is kept in before and shown again at the end.
            alerts.Dismiss();              // probe the free slot
            var live = SecureInputMonitor.IsOn();
            // The local function always returns a fixed holder name, which the banner message must
            // contain inside curly quotes.
            string? holder() => "1Password";
            await window.EvaluateSecureInputAsync(true, holder);
            var shown = alerts.Active;
            await window.EvaluateSecureInputAsync(false, null);
            var after = alerts.Active;
            var plain = shown?.Key == "hotkeys-secure-input" && shown.Title == "คีย์ลัดทั่วระบบหยุดชั่วคราว"
                && shown.Message.Contains("“1Password”", StringComparison.Ordinal) && after == null;

            alerts.Show("credit-topup", ShellAlertCenter.Severity.Error,
                "เครดิตไม่พอ", "selftest: top up");
            await window.EvaluateSecureInputAsync(true, holder);
            var duringBilling = alerts.Active?.Key;
            // The status text is read while the billing banner still holds the slot.
            var status = window.ShellStatusText.Text ?? "";
            alerts.Dismiss("credit-topup");
            await window.EvaluateSecureInputAsync(true, holder);
            var afterBilling = alerts.Active?.Key;

            typeof(SessionService).GetMethod("RaiseAccountStateInvalidating", Any)!
                .Invoke(host.Session, new object[] { "logout" });
            await Ran();
            var afterLogout = alerts.Active?.Key;
            await window.EvaluateSecureInputAsync(true, holder);
            var reshown = alerts.Active?.Key;
            alerts.Dismiss();

            alerts.Show("upgrade-required", ShellAlertCenter.Severity.Warning, "ต้องอัปเกรดแพ็กเกจ", "selftest");
            await window.EvaluateSecureInputAsync(false, null);
            var kept = alerts.Active?.Key;
            alerts.Dismiss();

            const string key = "hotkeys-secure-input";
            var pass = plain && duringBilling == "credit-topup"
                && status.Contains("Secure Input", StringComparison.Ordinal)
                && afterBilling == key && afterLogout == null && reshown == key && kept == "upgrade-required";
            // The message is cut to at most 40 characters; when shown is null, the whole
            // expression is null.
            Check("secure-input-banner", pass,
                $"free slot: on → \"{shown?.Title}\" (\"{shown?.Message[..Math.Min(40, shown.Message.Length)]}…\") → off → {after?.Key ?? "dismissed"} "
                + $"| เครดิตไม่พอ showing + on → slot={duringBilling} (not replaced) status=\"{status}\" "
                + $"| billing dismissed, still on → next tick {afterBilling ?? "none"} "
                + $"| AccountStateInvalidating → {afterLogout ?? "dismissed"} → next tick {reshown ?? "none"} "
                + $"| ต้องอัปเกรดแพ็กเกจ + secure input off → {kept ?? "gone"} (kept) "
                + $"| live IsSecureEventInputEnabled={live} (banner before={before?.Key ?? "none"})");
            // Restores the earlier banner with its remaining seconds and actions.
            if (before != null) alerts.Show(before.Key, before.Severity, before.Title, before.Message, before.RemainingSeconds, before.Actions);
        });

        // A second brief shortly after the first must land on screen rather
        // than lose its count.
        await Step("mascot-brief-race", async () =>
        {
            // Runs 150 rounds of two briefs with the same tag: a zero-duration first brief, then a
            // 60,000 ms second brief. Odd rounds wait 1 ms between them. After 3 ms exactly one
            // brief must be active, and BriefEnds must have grown by exactly 150, one for each
            // first brief.
            var mascot = window.Mascot;
            // _enabled is forced on so that briefs show whatever the setting is. Its earlier value
            // is restored in finally.
            var enabledField = typeof(MacMascotService).GetField("_enabled", Any)!;
            var enabledBefore = (bool)enabledField.GetValue(mascot)!;
            enabledField.SetValue(mascot, true);
            var bad = 0;
            var endsBefore = mascot.BriefEnds;
            try
            {
                for (var i = 0; i < 150; i++)
                {
                    // ForceHide at the top of each round resets the minimum-on gate, so every
                    // round starts the same way.
                    mascot.ForceHide();                    // fresh min-on gate
                    mascot.ArmForNewWork();
                    mascot.ShowBriefly("กำลังเริ่ม OCR Region...", 0, null, null, "RegionOcrBrief");
                    if (i % 2 == 1) await Task.Delay(1);
                    mascot.ShowBriefly("แปลสำเร็จ 2 ข้อความ", 60_000, null, null, "RegionOcrBrief");
                    await Task.Delay(3);
                    if (mascot.ActiveCount != 1) bad++;
                }
            }
            finally
            {
                mascot.ForceHide();
                enabledField.SetValue(mascot, enabledBefore);
            }
            var ends = mascot.BriefEnds - endsBefore;
            Check("mascot-brief-race", bad == 0 && ends == 150,
                $"{150} rounds: second brief lost its count in {bad} (want 0); " +
                $"first-brief Ends ran {ends}× (want exactly {150})");
        });

        // Skipped when a real downloaded update is pending, so that it is not overwritten.
        // Otherwise a dummy .dmg is written to the temp folder and marked ready as 9.9.9, and the
        // offer is started. The check waits up to 300 × 30 ms for the hint modal, cancels it with
        // a click, and expects the offer task to finish within 10 s.
        await Step("update-prompt-macos-note", async () =>
        {
            if (ShellUpdateNotice.Ready != null)
            {
                Check("update-prompt-macos-note", null, "a real downloaded update is waiting — left alone");
                return;
            }
            var media = Path.Combine(Path.GetTempPath(), "CyvoVik-9.9.9-note" + marker[..4] + ".dmg");
            await File.WriteAllTextAsync(media, "selftest");
            try
            {
                // Closes any open hint modal first, so that IsVisible reflects only the new
                // prompt.
                Invoke(window, "CloseHintModal", false);
                ShellUpdateNotice.SetReady(media, "9.9.9");
                var offer = window.OfferUpdateInstallAsync();
                for (var i = 0; i < 300 && !window.HintModalHost.IsVisible; i++)
                    await Task.Delay(30);                   // ~9 s
                var shown = window.HintModalHost.IsVisible;
                var title = window.HintModalTitle.Text;
                var body = window.LastUpdatePromptBody ?? "";
                // The cancel click is what lets the offer task finish.
                window.HintModalCancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var winner = await Task.WhenAny(offer, Task.Delay(TimeSpan.FromSeconds(10)));
                var finished = winner == offer;
                if (!shown || !finished)
                {
                    Check("update-prompt-macos-note", false,
                        $"prompt shown within 9 s={shown} offer finished after ภายหลัง={finished}");
                    return;
                }
                var signature = new MacUpdateInstaller(host).RunningSignature();
                // The expected note depends on the running signature. Not bundled, ad-hoc and
                // Developer ID builds must include two specific Thai phrases; any other signature
                // needs a "บน macOS:" section.
                var noted = signature is MacSignatureKind.NotBundled or MacSignatureKind.AdHoc or MacSignatureKind.DeveloperId
                    ? body.Contains("ลาก CyvoVik", StringComparison.Ordinal) && body.Contains("อนุญาตสิทธิ์", StringComparison.Ordinal)
                    : body.Contains("บน macOS:", StringComparison.Ordinal);
                Check("update-prompt-macos-note", title == "พร้อมติดตั้งอัปเดต"
                    && body.StartsWith("ดาวน์โหลด", StringComparison.Ordinal) && noted,
                    $"signature={signature} prompt=\"{body.Replace('\n', ' ')}\"");
            }
            finally
            {
                // The ready notice is cleared even on failure, and any error from deleting the
                // temp file is ignored.
                ShellUpdateNotice.Clear();
                try { File.Delete(media); } catch { /* best effort */ }
            }
        });

        // Swaps in a write probe that blocks until the event is set and lowers the timeout to 500
        // ms. InstallExplanation must then return within 3000 ms with both expected phrases.
        await Step("update-write-probe-timeout", async () =>
        {
            // A write probe that never answers must give way to its deadline
            // and an explanation, not wedge the offer.
            using var never = new ManualResetEventSlim(false);
            var timeoutBefore = MacUpdateInstaller.WriteProbeTimeout;
            MacUpdateInstaller.WriteProbeForTest = _ =>
            {
                never.Wait();
                return true;
            };
            MacUpdateInstaller.WriteProbeTimeout = TimeSpan.FromMilliseconds(500);
            try
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Task.Run keeps the blocking probe off the calling thread, so the stopwatch
                // measures the timeout path.
                var note = await Task.Run(() => new MacUpdateInstaller(host)
                    .InstallExplanation(MacSignatureKind.LocalIdentity));
                var elapsed = watch.ElapsedMilliseconds;
                // No bundle path outside a deployed run — nothing to measure.
                Check("update-write-probe-timeout",
                    MacUpdateInstaller.RunningBundlePath() == null ? null
                        : elapsed < 3000
                            && note.Contains("ติดตั้งทับให้อัตโนมัติไม่ได้", StringComparison.Ordinal)
                            && note.Contains("ไม่ทันเวลา", StringComparison.Ordinal),
                    $"blocked probe → explanation after {elapsed} ms: \"{note.Replace('\n', ' ')}\"");
            }
            finally
            {
                // The static hooks are restored first. never.Set then frees the blocked probe
                // thread before the using scope disposes the event.
                MacUpdateInstaller.WriteProbeForTest = null;
                MacUpdateInstaller.WriteProbeTimeout = timeoutBefore;
                never.Set();
            }
        });

        // Only FAIL results are counted; SKIPs are not.
        return failures;
    }

    /// <summary>Waits for Dispatcher jobs already queued when the check began.</summary>
    private static Task Ran() => Dispatcher.UIThread.InvokeAsync(delegate { }, DispatcherPriority.Background).GetTask();

    /// <summary>
    /// Builds a status whose id is also its name, marked Granted or Denied, with Optional set from
    /// the argument.
    /// </summary>
    private static MacPermissionStatus Status(string id, bool granted, bool optional = false)
        => new(id, id, granted ? MacPermissionState.Granted : MacPermissionState.Denied, "", true) { Optional = optional };

    /// <summary>Whether pmset shows the power-management reason string.</summary>
    private static async Task<bool> PmsetHasAsync(string reason)
    {
        // Runs "pmset -g assertions" up to ten times, 100 ms apart, and returns true on the first
        // output that contains the reason.
        for (var i = 0; i < 10; i++)
        {
            var psi = new ProcessStartInfo("/usr/bin/pmset")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };
            psi.ArgumentList.Add("-g");
            psi.ArgumentList.Add("assertions");
            using var process = Process.Start(psi)!;
            // Standard output is read to the end before the wait for exit, so a full pipe cannot
            // block the child process.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (output.Contains(reason, StringComparison.Ordinal)) return true;
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Chooses the first method that matches by name and parameter count only, not by parameter
    /// types, and throws if none matches.
    /// </summary>
    private static object? Invoke(object target, string method, params object[] args)
        => target.GetType()
            .GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length)
            .Invoke(target, args);
}
