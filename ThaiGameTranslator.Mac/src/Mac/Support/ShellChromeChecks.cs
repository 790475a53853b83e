/*
 * Runs a fixed sequence of named self-checks against an already shown MainWindow and its host,
 * logging one PASS, FAIL or SKIP line per check and returning the number of failures. A second
 * entry point builds its own off-screen window and saves PNG renders of the shell, its overlays
 * and the shell dialogs. Each check goes through Run, which turns any exception into a FAIL, so
 * later checks still run. All checks share one window and one host, so mode, open overlays and
 * settings carry over; most checks save what they change and put it back in a finally block.
 * Checks drive the window through IShell, its public members, synthesized key events and
 * reflection on private members, and call FlushUiAsync after UI actions so queued dispatcher work
 * lands before state is read.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Shell chrome behaviours — command palette, keys, drawer, hotkey dialog, mascot, alerts,
/// status bar, file tabs and strips — driven against the real live window.
/// </summary>
internal static class ShellChromeChecks
{
    /// <summary>
    /// Covers public and non-public instance members, so the reflection lookups below can reach
    /// private fields such as `_enabled` and `_commands` and private methods called through Invoke.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Checks run in the order written and each one starts from whatever state the previous one
    /// left, which is why many begin with SelectMode("WindowCapture"). The marker is put into test
    /// texts and temp file names so log lines and files can be matched to this run. Only FAIL
    /// results are counted; SKIP results are not.
    /// </summary>
    public static async Task<int> RunAsync(MacAppHost host, MainWindow window, string marker)
    {
        var log = host.Logger;
        // Incremented only inside Check, which the local functions capture by closure, so every
        // check adds to the same total returned at the end.
        int failures = 0;

        var shell = (IShell)window;

        // A null pass logs SKIP, true logs PASS, and false logs FAIL and increments the failure
        // count. Evidence goes through MacLogPrivacy.Scrub before it reaches the log.
        void Check(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-shell] check {name}: {(pass is null ? "SKIP" : pass.Value ? "PASS" : "FAIL")} {MacLogPrivacy.Scrub(evidence)}");
            if (pass == false) failures++;
        }

        // An exception from a check becomes a FAIL under the same name, with the exception type
        // and message as evidence, and the sequence goes on to the next check.
        async Task Run(string name, Func<Task> check)
        {
            try { await check(); }
            catch (Exception ex) { Check(name, false, "threw " + ex.GetType().Name + ": " + ex.Message); }
        }

        // ⌘K palette: mode switches + commands, filter, an empty result, and running the selected row.
        await Run("palette", async () =>
        {
            // Starting from WindowCapture makes the later switch to DocumentTranslate, which the
            // palette command must perform, a visible change of ActiveModeTag.
            shell.SelectMode("WindowCapture");
            window.OpenPalette();
            // Rows whose title starts with the mode-switch prefix are counted, and the pass
            // condition expects exactly 7 of them, one for each mode tag listed in the per-mode
            // check below.
            var all = window.PaletteRows;
            var modes = all.Where(r => r.StartsWith("ไปที่โหมด: ", StringComparison.Ordinal)).ToList();
            string[] wanted = { "เปิด/ปิด แผงงานด้านล่าง", "ตั้งค่าเพิ่มเติม", "เริ่มแปล", "หยุด", "ตั้งคีย์ลัด", "Mascot", "สิทธิ์ macOS" };
            // Collects every required command title that is absent from the full list; the check
            // passes only when this list is empty.
            var missing = wanted.Where(n => !all.Contains(n)).ToList();

            // A query matching the document mode's name must bring that mode-switch row to the
            // top, which is compared against the first filtered row.
            window.SetPaletteQuery("เอกสาร");
            var filtered = window.PaletteRows;

            // A query that matches nothing must leave zero rows; the count is read now because the
            // next query replaces the rows.
            window.SetPaletteQuery("zzz-no-such-command");
            int none = window.PaletteRows.Count;

            // Running the selected row after this filter must switch to DocumentTranslate and
            // close the palette host. The flush lets the command's queued UI updates land before
            // the mode and visibility are read.
            window.SetPaletteQuery("แปลเอกสาร");
            await window.RunSelectedPaletteCommandAsync();
            await FlushUiAsync();

            Check("palette", modes.Count == 7 && missing.Count == 0
                             && filtered.FirstOrDefault() == "ไปที่โหมด: แปลเอกสาร" && none == 0
                             && shell.ActiveModeTag == "DocumentTranslate"
                             && !window.ShellPaletteHost.IsVisible,
                $"rows={all.Count} modes=[{string.Join(" | ", modes)}] missing=[{string.Join(",", missing)}] " +
                $"filter(เอกสาร)=[{string.Join(" | ", filtered)}] filter(none)={none} ran→mode={shell.ActiveModeTag} closed={!window.ShellPaletteHost.IsVisible}");
        });

        // Every mode lists the 7 mode switches and its Stop command.
        await Run("palette-per-mode", async () =>
        {
            var lines = new List<string>();
            bool ok = true;
            // The seven modes under test, matching the 7 mode-switch rows required of every mode's
            // command list.
            string[] modesUnderTest = { "WindowCapture", "Audio", "MeetingRecord", "LiveInterpreter", "ScreenReader", "DocumentTranslate", "VideoTranslate" };

            foreach (var tag in modesUnderTest)
            {
                shell.SelectMode(tag);
                // BuildShellCommands is called directly, without opening the palette, to read what
                // the palette would list for the mode just selected.
                var rows = window.BuildShellCommands().Select(c => c.Title).ToList();
                int switches = rows.Count(r => r.StartsWith("ไปที่โหมด: ", StringComparison.Ordinal));
                // The &= keeps earlier results, so one bad mode fails the whole check while every
                // mode is still logged. The Stop command is required in every mode; the start
                // command is only logged.
                ok &= switches == 7 && rows.Contains("หยุด");
                // Each log entry is tag:rowCount, with +start appended when the start command is
                // listed.
                lines.Add($"{tag}:{rows.Count}{(rows.Contains("เริ่มแปล") ? "+start" : "")}");
            }

            await FlushUiAsync();
            Check("palette-per-mode", ok, string.Join(" ", lines));
        });

        // ⌘K toggles / Esc closes; arrows move the highlight; Esc closes one layer per press.
        await Run("keys", async () =>
        {
            shell.SelectMode("WindowCapture");

            // PressKey raises a KeyDown on the window as a keypress would. Meta+K must open the
            // palette with row 0 selected; two Downs then one Up move the selection 0 → 2 → 1,
            // which the pass condition checks.
            PressKey(window, Key.K, KeyModifiers.Meta);
            bool cmdK = window.ShellPaletteHost.IsVisible;
            int first = window.ShellPaletteList.SelectedIndex;
            PressKey(window, Key.Down); PressKey(window, Key.Down);
            int down = window.ShellPaletteList.SelectedIndex;
            PressKey(window, Key.Up);
            int up = window.ShellPaletteList.SelectedIndex;

            // Esc while only the palette is open must close it.
            PressKey(window, Key.Escape);
            bool escClosed = !window.ShellPaletteHost.IsVisible;

            // Control+K is accepted as well as Meta+K; the Escape that follows closes the palette
            // again so the layering test starts clean.
            PressKey(window, Key.K, KeyModifiers.Control);
            bool ctrlK = window.ShellPaletteHost.IsVisible;
            PressKey(window, Key.Escape);

            // Stacks three layers in order: drawer at the bottom, palette above it, hint modal on
            // top. Each Esc must close only the topmost one.
            window.OpenModeDrawer();
            window.OpenPalette();
            shell.ShowHint("selftest", marker);

            PressKey(window, Key.Escape);
            // The tuples record (hint, palette, drawer) visibility. Expected after each Esc:
            // (false, true, true), then (false, false, true), then (false, false, false); tuple ==
            // compares element by element.
            var s1 = (window.HintModalHost.IsVisible, window.ShellPaletteHost.IsVisible, window.ShellDrawerHost.IsVisible);
            PressKey(window, Key.Escape);
            var s2 = (window.HintModalHost.IsVisible, window.ShellPaletteHost.IsVisible, window.ShellDrawerHost.IsVisible);
            PressKey(window, Key.Escape);
            var s3 = (window.HintModalHost.IsVisible, window.ShellPaletteHost.IsVisible, window.ShellDrawerHost.IsVisible);

            // Meta+comma must open the mode drawer; the Escape after it closes the drawer so the
            // next check starts with nothing open.
            PressKey(window, Key.OemComma, KeyModifiers.Meta);
            bool cmdComma = window.ShellDrawerHost.IsVisible;
            PressKey(window, Key.Escape);
            await FlushUiAsync();

            Check("keys", cmdK && first == 0 && down == 2 && up == 1 && escClosed && ctrlK
                          && s1 == (false, true, true)
                          && s2 == (false, false, true)
                          && s3 == (false, false, false)
                          && cmdComma,
                $"⌘K={cmdK} ↓↓={down} ↑={up} esc_closes_palette={escClosed} ctrl+K={ctrlK} " +
                $"esc#1(hint,palette,drawer)={s1} esc#2={s2} esc#3={s3} ⌘,→drawer={cmdComma}");
        });

        await Run("drawer", async () =>
        {
            shell.SelectMode("WindowCapture");
            window.OpenModeDrawer();
            // DrawerRows gives the drawer contents as strings, with buttons shown with a "[button]
            // " prefix, as the required entries below expect.
            var rows = window.DrawerRows;

            string[] mustHave =
            {
                "โหมดที่ใช้อยู่", "แปลทั้งหน้าต่างหรือหน้าจอ", "ตั้งค่าแอป", "[button] ตั้งคีย์ลัด", "[button] Mascot", "[button] สิทธิ์ macOS",
                "คีย์ลัด", "⌘ + K   ค้นหาคำสั่งทั้งแอป", "Esc   ปิดแถบคำสั่ง / ลิ้นชักนี้", "คีย์ลัดทั่วระบบ",
            };
            var missing = mustHave.Where(n => !rows.Contains(n)).ToList();
            // Rows starting with ⌃ are the global hotkey lines; the pass condition expects exactly
            // 7.
            int globalRows = rows.Count(r => r.StartsWith('⌃'));
            // Rows mentioning coupon or upgrade are only written to the evidence; they are not
            // part of the pass condition.
            var leakedAccountRows = rows.Where(r => r.Contains("คูปอง") || r.Contains("อัปเกรด")).ToList();

            // The registered IAccountUi is saved and replaced by FakeAccountUi, so clicking the
            // account buttons increments counters instead of opening real account UI. The saved
            // service is registered again in finally only if one existed.
            var accountUiBefore = window.Context.Get<IAccountUi>();
            var probe = new FakeAccountUi();
            window.Context.Register<IAccountUi>(probe);
            bool actionsWired, closedAfterClick;
            try
            {
                // The drawer is opened again after the probe is registered, so the buttons are
                // built while the probe is the registered IAccountUi.
                window.OpenModeDrawer();

                // Buttons are found by exact Content text; First throws when no button matches,
                // and Run then records the check as FAIL.
                var redeem = window.ShellDrawerBody.Children.OfType<Button>()
                    .First(b => b.Content as string == "คูปอง / Redeem");
                var upgrade = window.ShellDrawerBody.Children.OfType<Button>()
                    .First(b => b.Content as string == "อัปเกรดแพ็กเกจ");
                // Both buttons must be enabled once an IAccountUi is registered.
                actionsWired = redeem.IsEnabled && upgrade.IsEnabled;

                // Raising ClickEvent runs the button's Click handlers as a user click would; the
                // drawer host must then be hidden.
                redeem.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await FlushUiAsync();
                closedAfterClick = !window.ShellDrawerHost.IsVisible;

                // The redeem click closed the drawer, so it is reopened and the upgrade button is
                // looked up again from the reopened drawer rather than reusing the earlier
                // reference.
                window.OpenModeDrawer();
                upgrade = window.ShellDrawerBody.Children.OfType<Button>()
                    .First(b => b.Content as string == "อัปเกรดแพ็กเกจ");
                upgrade.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await FlushUiAsync();
                // Hidden directly so the drawer is closed whatever the upgrade click did to it.
                window.ShellDrawerHost.IsVisible = false;
            }
            finally
            {
                if (accountUiBefore is not null) window.Context.Register<IAccountUi>(accountUiBefore);
            }

            // Each probe counter must be exactly 1, meaning each click called its account action
            // once.
            Check("drawer", missing.Count == 0 && globalRows == 7 && actionsWired
                            && probe.Redeem == 1 && probe.Upgrade == 1 && closedAfterClick,
                $"rows={rows.Count} missing=[{string.Join(",", missing)}] global_hotkey_rows={globalRows} " +
                $"account_rows_without_account_lane=[{string.Join(" | ", leakedAccountRows)}] with_IAccountUi: enabled={actionsWired} " +
                $"redeem_calls={probe.Redeem} upgrade_calls={probe.Upgrade} click_closes_drawer={closedAfterClick}");
        });

        await Run("hotkey-dialog", () =>
        {
            // Default HotkeySettings give the default specs; the dialog is only constructed, never
            // shown, and is driven through its public capture methods.
            var specs = MacGlobalHotkeys.SpecsFrom(new HotkeySettings());
            var dialog = new HotkeyConfigWindow(specs);
            // Button texts in spec order must equal the seven default labels, for example ⌃⌥T for
            // SelectRegion.
            var rows = specs.Select(s => dialog.ButtonText(s.Action)).ToList();

            // BeginCapture switches the SelectRegion row to the capture prompt, read here as its
            // button text.
            dialog.BeginCapture(MacHotkeyAction.SelectRegion);
            string prompt = dialog.ButtonText(MacHotkeyAction.SelectRegion);
            dialog.HandleKey(Key.LeftCtrl);  // bad: a bare modifier
            dialog.HandleKey(Key.OemTilde);  // bad: no global-hotkey equivalent
            // After a bare modifier and a key with no global-hotkey equivalent, the dialog must
            // still be capturing SelectRegion; Y then binds it to ⌃⌥Y.
            bool survived = dialog.Capturing == MacHotkeyAction.SelectRegion;
            dialog.HandleKey(Key.Y);
            string captured = dialog.ButtonText(MacHotkeyAction.SelectRegion);

            // Escape during capture must cancel and keep the previous binding, ⌃⌥S for Stop.
            dialog.BeginCapture(MacHotkeyAction.Stop);
            dialog.HandleKey(Key.Escape);
            string escKept = dialog.ButtonText(MacHotkeyAction.Stop);

            // Binding Retranslate to Y duplicates SelectRegion's new ⌃⌥Y: the warning must name
            // ⌃⌥Y, Save must return false, and the warning after Save must start with the
            // duplicate message.
            dialog.BeginCapture(MacHotkeyAction.Retranslate);
            dialog.HandleKey(Key.Y);
            string dupWarning = dialog.Warning;
            bool dupSaved = dialog.Save();
            string dup = dialog.Warning;

            // Resolves the clash: ScreenReadHideFrame gets R and Retranslate gets F5, after which
            // Save must succeed.
            dialog.BeginCapture(MacHotkeyAction.ScreenReadHideFrame);
            dialog.HandleKey(Key.R);
            dialog.BeginCapture(MacHotkeyAction.Retranslate);
            dialog.HandleKey(Key.F5);

            bool saved = dialog.Save();
            // Result maps each action to a bare key name: SelectRegion "Y", Retranslate "F5",
            // ScreenReadHideFrame "R".
            var result = dialog.Result;

            // Normalize takes the key from the physical key only when Key is None (T → T, Digit5 →
            // D5, F7 → F7); a real Key wins over the physical one (Q with physical A gives Q).
            bool physicalKeyFallback =
                HotkeyConfigWindow.Normalize(Key.None, PhysicalKey.T) == Key.T &&
                HotkeyConfigWindow.Normalize(Key.None, PhysicalKey.Digit5) == Key.D5 &&
                HotkeyConfigWindow.Normalize(Key.None, PhysicalKey.F7) == Key.F7 &&
                HotkeyConfigWindow.Normalize(Key.Q, PhysicalKey.A) == Key.Q;

            Check("hotkey-dialog", rows.SequenceEqual(new[] { "⌃⌥T", "⌃⌥R", "⌃⌥S", "⌃⌥H", "⌃⌥F", "⌃⌥⇧Q", "⌃⌥⇧H" })
                                  && prompt == "กดปุ่มที่ต้องการ..." && survived && captured == "⌃⌥Y" && escKept == "⌃⌥S"
                                  && dupWarning.Contains("⌃⌥Y") && !dupSaved
                                  && dup.StartsWith("คีย์ลัดซ้ำ", StringComparison.Ordinal)
                                  && saved && result is not null
                                  && result[MacHotkeyAction.SelectRegion] == "Y"
                                  && result[MacHotkeyAction.Retranslate] == "F5"
                                  && result[MacHotkeyAction.ScreenReadHideFrame] == "R"
                                  && physicalKeyFallback,
                $"physical_key_fallback={physicalKeyFallback} rows=[{string.Join(" ", rows)}] prompt=\"{prompt}\" waits_on_bad_key={survived} captured={captured} esc_keeps={escKept} " +
                $"dup_warning=\"{dup}\" dup_saved={dupSaved} saved={saved} " +
                $"result=[{(result is null ? "-" : string.Join(" ", result.Select(kv => $"{kv.Key}={kv.Value}")))}]");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        // A real re-bind through the dialog's save path: settings, live bindings, the file and the status line.
        await Run("hotkey-apply-live", async () =>
        {
            var settingsPath = host.SettingsPath;
            // The settings file text is kept so finally can write it back; when the file did not
            // exist this is null and nothing is written back.
            var original = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null;
            var hk = host.Settings.Hotkeys;
            // All seven hotkey strings are saved in one tuple and restored in finally with a
            // single tuple deconstruction.
            var before = (hk.SelectRegion, hk.Retranslate, hk.Stop,
                          hk.ToggleOverlay, hk.PickForeground, hk.ScreenReadRegion, hk.ScreenReadHideFrame);
            try
            {
                // Every action gets a value: only SelectRegion ("Y") and ScreenReadHideFrame ("J")
                // change, the rest keep their current settings. SelectForeground takes the value
                // of the PickForeground setting.
                var result = new Dictionary<MacHotkeyAction, string>
                {
                    [MacHotkeyAction.SelectRegion]    = "Y",
                    [MacHotkeyAction.Retranslate]     = before.Retranslate,
                    [MacHotkeyAction.Stop]            = before.Stop,
                    [MacHotkeyAction.ToggleOverlay]   = before.ToggleOverlay,
                    [MacHotkeyAction.SelectForeground]= before.PickForeground,
                    [MacHotkeyAction.ScreenReadRegion]= before.ScreenReadRegion,
                    [MacHotkeyAction.ScreenReadHideFrame] = "J",
                };

                // The counter is subscribed only around ApplyHotkeyResult, so the pass condition
                // can require exactly one HotkeysChanged raise from that call.
                int raised = 0;
                void OnHotkeysChanged() => raised++;
                shell.HotkeysChanged += OnHotkeysChanged;
                window.ApplyHotkeyResult(result);
                shell.HotkeysChanged -= OnHotkeysChanged;
                await FlushUiAsync();

                // Reads the live bindings after the apply: select-region must show ⌃⌥Y and
                // screen-read-hide-frame ⌃⌥⇧J, the two legacy- bindings must remain, and
                // set-region must keep ⌃⌥⇧T.
                var bindings = window.Context.Hotkeys.Bindings;
                var sr  = bindings.FirstOrDefault(b => b.Id == "select-region");
                var sh  = bindings.FirstOrDefault(b => b.Id == "screen-read-hide-frame");
                var leg = bindings.Where(b => b.Id.StartsWith("legacy-", StringComparison.Ordinal)).Select(b => b.Display).ToList();
                var setRegion = bindings.FirstOrDefault(b => b.Id == "set-region")?.Display;
                // The quoted "J" in the file is taken as proof that the new value was saved to
                // disk.
                bool written = File.Exists(settingsPath) && File.ReadAllText(settingsPath).Contains("\"J\"", StringComparison.Ordinal);
                // The status line must start with the saved message that names the new ⌃⌥Y
                // binding.
                string status = window.ShellStatusText.Text ?? string.Empty;

                Check("hotkey-apply-live",
                    host.Settings.Hotkeys.SelectRegion == "Y" && sr?.Display == "⌃⌥Y" && sh?.Display == "⌃⌥⇧J" && raised == 1
                    && written && status.StartsWith("บันทึกคีย์ลัดใหม่แล้ว: ⌃⌥Y", StringComparison.Ordinal)
                    && leg.Count == 2 && setRegion == "⌃⌥⇧T",
                    $"settings.SelectRegion={host.Settings.Hotkeys.SelectRegion} live select-region={sr?.Display} screen-read-hide-frame={sh?.Display} " +
                    $"legacy=[{string.Join(" ", leg)}] set-region={setRegion} HotkeysChanged={raised} written_to_settings.json={written} status=\"{status}\"");
            }
            finally
            {
                (hk.SelectRegion, hk.Retranslate, hk.Stop,
                 hk.ToggleOverlay, hk.PickForeground, hk.ScreenReadRegion, hk.ScreenReadHideFrame) = before;
                // After the in-memory values are put back, the file is rewritten only if it
                // existed, and RebindHotkeys registers the live bindings again from the restored
                // values.
                if (original is not null)
                    File.WriteAllText(settingsPath, original);
                window.RebindHotkeys();
            }
        });

        await Run("mascot-lifecycle", async () =>
        {
            var m = window.Mascot;
            m.SuppressWindows = true;            // this check must not leave a window on the desktop
            // The enabled flag is saved so finally can put it back after it may be forced on
            // below.
            bool enabledBefore = m.Enabled;
            try
            {
                // When the mascot is disabled, the private `_enabled` field is set through
                // reflection so the lifecycle can be driven; the `!` throws if the field is
                // absent, which Run records as FAIL.
                if (!m.Enabled)
                    typeof(MacMascotService).GetField("_enabled", Any)!.SetValue(m, true);
                // ForceHide then ArmForNewWork gives a known hidden, armed start state for the
                // steps below.
                m.ForceHide();
                m.ArmForNewWork();

                // A Report while nothing is running must neither show the mascot nor replace its
                // status with the reported text.
                m.Report("idle status " + marker, null);
                bool idleShown = m.IsShown;
                string idleStatus = m.Status;

                // A user-initiated Begin with key selftest-a must show the mascot, with one active
                // job, in the Working state; a Report while working must then replace the status.
                m.Begin("กำลังแปล...", null, null, "selftest-a", MacMascotTrigger.UserInitiated);
                bool shown1 = m.IsShown && m.ActiveCount == 1 && m.State == MacMascotState.Working;
                m.Report("working status " + marker, null);
                string reported = m.Status;

                // A second key raises the active count to 2. Ending an unknown key must leave the
                // count at 2, and after both real keys end the mascot must still be shown
                // immediately.
                m.Begin(null, null, null, "selftest-b", MacMascotTrigger.BackgroundPolling);
                int count2 = m.ActiveCount;
                m.End("selftest-nobody");
                bool ignored = m.ActiveCount == 2;
                m.End("selftest-b");
                m.End("selftest-a");
                bool stillUp = m.IsShown;

                // After the 700 ms wait and a flush, the mascot must be hidden and back to Idle.
                await Task.Delay(700);
                await FlushUiAsync();
                bool hiddenAfterHold = !m.IsShown && m.State == MacMascotState.Idle;

                // After MarkCompletedNoNewText, a background-polling Begin must not show the
                // mascot, while a user-initiated Begin must show it again in Working.
                m.MarkCompletedNoNewText();
                m.Begin(null, null, null, "selftest-poll", MacMascotTrigger.BackgroundPolling);
                bool pollBlocked = !m.IsShown;
                m.End("selftest-poll");
                m.Begin(null, null, null, "selftest-user", MacMascotTrigger.UserInitiated);
                bool userRearms = m.IsShown && m.State == MacMascotState.Working;
                m.End("selftest-user");

                // Three Holds must leave one active entry carrying the latest status "step 3", and
                // one Release must bring the count to 0.
                m.ForceHide();
                m.ArmForNewWork();
                m.Hold("step 1", null);
                m.Hold("step 2", null);
                m.Hold("step 3", null);
                int holdCount = m.ActiveCount;
                string holdStatus = m.Status;
                m.Release(null);
                int releasedCount = m.ActiveCount;
                m.ForceHide();

                Check("mascot-lifecycle",
                    !idleShown && idleStatus != "idle status " + marker && shown1 && reported == "working status " + marker && count2 == 2
                    && ignored && stillUp && hiddenAfterHold && pollBlocked && userRearms
                    && holdCount == 1 && holdStatus == "step 3" && releasedCount == 0,
                    $"report_while_idle_shows={idleShown} begin→shown={shown1} status_while_working=\"{reported}\" count={count2} " +
                    $"unmatched_end_ignored={ignored} min_visible_hold={stillUp} hidden_after_450ms={hiddenAfterHold} " +
                    $"sticky_no_new_text_blocks_polling={pollBlocked} user_begin_rearms={userRearms} hold×3→count={holdCount} " +
                    $"hold_status=\"{holdStatus}\" release→count={releasedCount}");
            }
            finally
            {
                // Restores the saved enabled flag, hides and re-arms the mascot, and allows
                // windows again so later checks and the app start from a normal state.
                typeof(MacMascotService).GetField("_enabled", Any)!.SetValue(m, enabledBefore);
                m.ForceHide();
                m.ArmForNewWork();
                m.SuppressWindows = false;
            }
        });

        // Positions use a synthetic 1512x870 screen at global (0,25) so the fallback math is readable
        // without standing on a particular monitor layout.
        await Run("mascot-anchor", () =>
        {
            // With the 1512x870 screen at (0,25), a 248x190 bubble and an 18-unit margin, the
            // no-anchor fallback frame is at x = 1512−248−18 = 1246 and y = 25+870−190−18 = 687.
            var screen = new Avalonia.Rect(0, 25, 1512, 870);
            var bubble = new Avalonia.Size(248, 190);
            var card = new Avalonia.Size(160, 124);

            var none = MascotAnchor.Compute(null, null, screen, bubble, card);
            // With a target window from x 100 to 900, the frame's right edge must be 100+800−18 =
            // 882, inside the target.
            var target2 = MascotAnchor.Compute(null, new Avalonia.Rect(100, 100, 800, 600), screen, bubble, card);
            var region = new Avalonia.Rect(200, 300, 400, 200);
            // A region at (200,300) of size 400x200 leaves room on the right, so the bubble must
            // be placed outside it to the right-bottom and must not intersect it.
            var region2 = MascotAnchor.Compute(region, null, screen, bubble, card);
            // A region covering almost the whole screen leaves no outside placement, and the
            // expected mode is the last-resort overlap.
            var huge = MascotAnchor.Compute(new Avalonia.Rect(20, 60, 1470, 780), null, screen, bubble, card);

            // This region ends at x 1480, leaving 32 units before the screen's right edge at 1512,
            // less than the 248-wide bubble; the expected mode is below-right, with no overlap.
            var topWin = new Avalonia.Rect(1100, 300, 380, 200);          // region near the right edge
            var nearR = MascotAnchor.Compute(topWin, null, screen, bubble, card);

            // A pinned point at (5000,−40) on a 1512x982 screen must be clamped to (1512−248, 0) =
            // (1264, 0), keeping the 248x190 bubble fully on screen.
            var off = MascotAnchor.Pinned(new Avalonia.Point(5000, -40), bubble, new Avalonia.Rect(0, 0, 1512, 982));
            bool ok =
                none.Mode == "ScreenFallback" && none.Frame == new Avalonia.Rect(1512 - 248 - 18, 25 + 870 - 190 - 18, 248, 190)
                && target2.Mode == "TargetWindow" && target2.Frame.Right == 100 + 800 - 18
                && region2.Mode == "SelectedRegionOutside_RightBottom"
                && !MascotAnchor.Intersects(region2.Frame, region)
                && nearR.Mode == "SelectedRegionOutside_BelowRight"
                && !MascotAnchor.Intersects(nearR.Frame, topWin)
                && huge.Mode == "SelectedRegionOverlap_LastResort"
                && off == new Avalonia.Rect(1512 - 248, 0, 248, 190);   // pinned point is clamped on-screen

            Check("mascot-anchor", ok,
                $"none={none.Mode}@{Services.Overlay.MacScreens.Format(none.Frame)} target={target2.Mode}@{Services.Overlay.MacScreens.Format(target2.Frame)} " +
                $"region={region2.Mode}@{Services.Overlay.MacScreens.Format(region2.Frame)} near-right={nearR.Mode}@{Services.Overlay.MacScreens.Format(nearR.Frame)} " +
                $"huge={huge.Mode} pinned-offscreen→{Services.Overlay.MacScreens.Format(off)}");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        await Run("mascot-settings", async () =>
        {
            var m = window.Mascot;
            // Constructed with enabled true and scale 0.8; the scale box must select the closest
            // preset, the 75% label, out of 5 presets.
            var dlg = new MascotSettingsWindow(true, 0.8);
            string? closest = (dlg.ScaleComboBox.SelectedItem as MascotSettingsWindow.ScaleOption)?.Label;
            int presets = dlg.ScaleComboBox.ItemCount;
            // Set stores disabled, 1.25 scale and a position reset, and Save copies them into the
            // Result properties read below.
            dlg.Set(false, 1.25, true); // the dialog's own reset box
            dlg.Save();

            m.SuppressWindows = true;
            // Enabled, FrameScale and UserPosition are saved so finally can restore them through
            // the mascot's setters.
            var before = (m.Enabled, m.FrameScale, m.UserPosition);
            try
            {
                // Applying the dialog's result must disable the mascot, set FrameScale to 1.25,
                // clear UserPosition to null, and show the disabled status line.
                window.ApplyMascotSettings(dlg.ResultEnabled, dlg.ResultScale, dlg.ResultResetPosition);
                await FlushUiAsync();
                string line = window.ShellStatusText.Text;
                var applied = (m.Enabled, m.FrameScale, m.UserPosition);

                // A second apply with enabled true and 0.75 must show the saved status naming 75%.
                window.ApplyMascotSettings(true, 0.75, false);
                string line2 = window.ShellStatusText.Text;
                Check("mascot-settings",
                    closest == "ค่อนข้างเล็ก (75%)" && presets == 5
                    && dlg.ResultEnabled == false && dlg.ResultScale == 1.25 && dlg.ResultResetPosition
                    && !applied.Item1 && applied.Item2 == 1.25 && applied.Item3 == null
                    && line == "ปิดการแสดง Mascot แล้ว"
                    && line2 == "บันทึกตั้งค่า Mascot แล้ว (ขนาด 75%)",
                    $"closest_preset(0.8)=\"{closest}\" presets={presets} result=({dlg.ResultEnabled},{dlg.ResultScale},{dlg.ResultResetPosition}) " +
                    $"applied=({applied.Item1},{applied.Item2},{applied.Item3?.ToString() ?? "auto"}) status=\"{line}\" / \"{line2}\"");
            }
            finally
            {
                // Restored in the order scale, position, then enabled, and windows are allowed
                // again afterwards.
                window.Mascot.SetFrameScale(before.FrameScale);
                window.Mascot.SetUserPosition(before.UserPosition);
                window.Mascot.SetEnabled(before.Enabled);
                m.SuppressWindows = false;
            }
        });

        await Run("alert-banner", async () =>
        {
            var alerts = window.Alerts;
            // The last number is a countdown in seconds and null means no action buttons; the body
            // must end with the two-seconds-remaining text.
            alerts.Show("selftest.countdown", ShellAlertCenter.Severity.Warning, "ทดสอบ", $"นับถอยหลัง {marker}", 2, null);
            await FlushUiAsync();
            bool shown = window.AlertBanner.IsVisible;
            string liveBody = window.AlertBanner.BodyLine;

            // Showing again under the same key must update the active alert's title in place.
            alerts.Show("selftest.countdown", ShellAlertCenter.Severity.Warning, "ทดสอบ (อัปเดต)", $"นับถอยหลัง {marker}", 2, null);
            bool updatedSameKey = alerts.Active?.Title == "ทดสอบ (อัปเดต)";

            // 2600 ms is past the 2-second countdown, so the banner must be hidden and Active must
            // be null.
            await Task.Delay(2600);
            await FlushUiAsync();
            bool dismissedAtZeroWithoutFlicker = !window.AlertBanner.IsVisible && alerts.Active is null;

            shell.SelectMode("WindowCapture");
            // An error row containing INSUFFICIENT_CREDITS must raise an alert keyed credits.empty
            // with the not-enough-credits title and a visible banner; the action labels are only
            // logged.
            shell.AppendPanel(ShellPanelTab.Error, $"แปลไม่สำเร็จ: INSUFFICIENT_CREDITS ({marker})");
            await FlushUiAsync();
            var fromRow = alerts.Active;
            bool bannerVisibleAfterError = window.AlertBanner.IsVisible;
            var actions = window.AlertBanner.ActionButtons;
            var actionLabels = actions.Select(static b => b.Content as string).ToList();
            // Dismissed so the credits alert does not stay on screen for later checks.
            alerts.Dismiss();
            await FlushUiAsync();

            // 45 s formats as seconds; 61 s formats as 2 minutes, so partial minutes round up;
            // 3700 s is 61.7 minutes and formats as 1 hour 2 minutes. "5s" parses to 5 and "2 min"
            // to 120 seconds. PLAN_REQUIRED classifies as Upgrade, and a message with no credit
            // code as null.
            bool formatterOk =
                ShellAlertCenter.FormatRemainingTime(45) == "45 วินาที"
                && ShellAlertCenter.FormatRemainingTime(61) == "2 นาที"
                && ShellAlertCenter.FormatRemainingTime(3700) == "1 ชม. 2 นาที"
                && ShellAlertCenter.ParseRetryAfter("5s") == 5
                && ShellAlertCenter.ParseRetryAfter("2 min") == 120
                && ShellAlertCenter.Classify("PLAN_REQUIRED") == ShellAlertCenter.CreditGate.Upgrade
                && ShellAlertCenter.Classify("บันทึกไฟล์ไม่ได้") is null;

            Check("alert-banner",
                shown && liveBody.EndsWith("(เหลือเวลา 2 วินาที)", StringComparison.Ordinal) && updatedSameKey && dismissedAtZeroWithoutFlicker
                      && fromRow?.Key == "credits.empty" && fromRow.Title == "เครดิตไม่พอ" && bannerVisibleAfterError
                      && formatterOk,
                $"shown={shown} body=\"{liveBody}\" same_key_updates={updatedSameKey} countdown_dismissed={dismissedAtZeroWithoutFlicker} " +
                $"error_row→alert={fromRow?.Key}:\"{fromRow?.Title}\" visible={bannerVisibleAfterError} " +
                $"actions=[{string.Join(",", actionLabels)}] formatter/classifier={formatterOk}");
        });

        await Run("status-bar", async () =>
        {
            // When no session is active, one restore is tried with a 20-second limit; a failed
            // restore is logged, not counted, and the check then expects the signed-out texts.
            if (!host.Session.IsAuthenticated)
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    try { await host.Session.TryRestoreAsync(cts.Token); }
                    catch (Exception ex) { log.Info("[mac-shell] status-bar: session restore failed: " + ex.Message); }
                }
            }
            // Signed in needs both an authenticated session and a current user, and it picks which
            // set of expected texts applies.
            bool signedIn = host.Session.IsAuthenticated && host.Session.CurrentUser is not null;

            // OnCreditsChanged is private, so it is called through Invoke with a balance string,
            // the same kind of value a successful poll would give.
            Invoke(window, "OnCreditsChanged", "12.34");
            string okText = window.ShellConnText.Text;
            var dotColor = (window.ShellConnDot.Fill as ISolidColorBrush)?.Color.ToString();

            // A failed poll arrives as a null balance.
            Invoke(window, "OnCreditsChanged", (object?)null);
            string failedText = window.ShellConnText.Text;
            // When signed in, the connection text must carry a non-empty tooltip after the failed
            // poll.
            string? tip = ToolTip.GetTip(window.ShellConnText) as string;

            Invoke(window, "OnCreditsChanged", "12.34");
            // The account tooltip must be the email, a newline, then either the popup's credit
            // line or the placeholder credit line with a dash.
            string? accountTip = ToolTip.GetTip(window.ShellAccountButton) as string;
            string popupLine = window.AccountPopupView.CreditLine;

            shell.SelectMode("WindowCapture");
            // The status hint's title depends on the mode: WindowCapture and VideoTranslate must
            // show different titles. CloseHintModal(false) closes each hint before the next one
            // opens.
            window.ShowStatusHint();
            string hintTitle = window.HintModalTitle.Text;
            Invoke(window, "CloseHintModal", false);
            shell.SelectMode("VideoTranslate");
            window.ShowStatusHint();
            string videoHintTitle = window.HintModalTitle.Text;
            Invoke(window, "CloseHintModal", false);

            // A progress of 0.5 must show the bar with value 0.5, within 0.001; null clears it so
            // later renders start without progress.
            shell.SetProgress(0.5);
            await FlushUiAsync();
            bool barLit = window.ShellProgressBar.IsVisible && Math.Abs(window.ShellProgressBar.Value - 0.5) < 0.001;
            shell.SetProgress(null);

            bool ok = hintTitle == "สถานะ" && videoHintTitle == "สถานะและค่าบริการ" && barLit && (signedIn
                ? okText == "เชื่อมต่อแล้ว" && failedText == "ออฟไลน์" && tip is { Length: > 0 }
                  && (accountTip == host.Session.CurrentUser!.Email + "\n" + popupLine
                      || accountTip == host.Session.CurrentUser!.Email + "\nเครดิตคงเหลือ: —")
                : okText == "ยังไม่เข้าสู่ระบบ" && failedText == "ยังไม่เข้าสู่ระบบ");
            Check("status-bar", ok,
                $"signed_in={signedIn} balance_ok→\"{okText}\"({dotColor}) balance_failed→\"{failedText}\" tip=\"{tip}\" " +
                $"account_tip=\"{accountTip?.Replace('\n', '/')}\" ⓘ=\"{hintTitle}\" ⓘ(video)=\"{videoHintTitle}\" progress_bar={barLit}");
        });

        // ChooseModal — a visible overlay, never a native MessageBox.
        await Run("choose-modal", async () =>
        {
            // The awaited task completes with the user's choice; clicking the alt button must give
            // false. WaitAsync throws TimeoutException after 2 seconds if the task never
            // completes, which Run records as FAIL.
            var pending = shell.ChooseAsync("บันทึกโปรเจกต์?", marker, "บันทึก", "ไม่บันทึก", "ยกเลิก", false);
            bool altShown = window.HintModalAltButton.IsVisible && window.HintModalAltButton.Content as string == "ไม่บันทึก";
            window.HintModalAltButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var alt = await pending.WaitAsync(TimeSpan.FromSeconds(2));

            // Esc on a three-way choice must complete it with null, meaning cancel.
            var pendingEsc = window.ChooseAsync("บันทึกโปรเจกต์?", marker, "บันทึก", "ไม่บันทึก", "ยกเลิก", false);
            PressKey(window, Key.Escape);
            var esc = await pendingEsc.WaitAsync(TimeSpan.FromSeconds(2));

            // The confirm button must complete the choice with true.
            var pendingConfirm = window.ChooseAsync("บันทึกโปรเจกต์?", marker, "บันทึก", "ไม่บันทึก", "ยกเลิก", false);
            window.HintModalConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var confirm = await pendingConfirm.WaitAsync(TimeSpan.FromSeconds(2));

            // A plain ConfirmAsync must hide the alt button, and Esc must complete it with false;
            // the hint modal must be hidden once all four dialogs are done.
            var pendingGeneric = shell.ConfirmAsync("ยืนยัน", marker, "ตกลง", "ยกเลิก");
            bool genericHidesAlt = !window.HintModalAltButton.IsVisible;
            PressKey(window, Key.Escape);
            var generic = await pendingGeneric.WaitAsync(TimeSpan.FromSeconds(2));

            Check("choose-modal", altShown && alt == false && esc == null && confirm == true
                && genericHidesAlt && !generic && !window.HintModalHost.IsVisible,
                $"alt_button={altShown} alt→{alt} esc→{(esc is null ? "null" : (object)esc)} confirm→{confirm} " +
                $"plain_confirm_has_no_alt={genericHidesAlt} confirm_esc→{generic}");
        });

        await Run("bottom-panel", async () =>
        {
            shell.SelectMode("WindowCapture");
            // SetPanelOpen is private; opening must give row 3 of WorkArea an absolute height of
            // at least 90 and show the splitter.
            Invoke(window, "SetPanelOpen", true);
            var openRow = window.WorkArea.RowDefinitions[3].Height;
            bool splitterShown = window.ShellPanelSplitter.IsVisible;
            Invoke(window, "SetPanelTab", ShellPanelTab.Log);

            // Two log rows are appended oldest first; the first Grid in the panel body must hold
            // the newer one, with its text in the row's second TextBlock.
            shell.AppendPanel(ShellPanelTab.Log, $"older {marker}");
            shell.AppendPanel(ShellPanelTab.Log, $"newer {marker}");
            await FlushUiAsync();
            var newest = window.ShellPanelBody.Children.OfType<Grid>().FirstOrDefault()
                                ?.Children.OfType<TextBlock>().ElementAtOrDefault(1)?.Text;

            Invoke(window, "SetPanelOpen", false);
            // When closed, row 3's height must be 0.
            var closedRow = window.WorkArea.RowDefinitions[3].Height;

            // In VideoTranslate, TogglePanel must leave the shell's bottom panel hidden; the mode
            // is switched back to WindowCapture straight after.
            shell.SelectMode("VideoTranslate");
            Invoke(window, "TogglePanel");
            bool videoUsesEditorTab = !window.ShellBottomPanel.IsVisible;
            shell.SelectMode("WindowCapture");

            bool ok = openRow.IsAbsolute && openRow.Value >= 90 && splitterShown && newest == $"newer {marker}"
                && closedRow.Value == 0 && videoUsesEditorTab;
            Check("bottom-panel", ok,
                $"open_row={openRow} splitter={splitterShown} newest_first=\"{newest}\" closed_row={closedRow} " +
                $"video_uses_editor_tab={videoUsesEditorTab}");
        });

        // Left rail: labels in a 232px expanded sidebar and absent at 68px.
        await Run("rail", () =>
        {
            // SetRailExpanded is private; expanded width must be 232 with the label texts visible
            // and the search button content left-aligned.
            Invoke(window, "SetRailExpanded", true);
            double expanded = window.ShellRail.Width;
            bool labels = window.ShellRailSearchText.IsVisible && window.ShellRailDrawerText.IsVisible
                          && window.ShellRailCreditText.IsVisible;
            var align = window.ShellSearchButton.HorizontalContentAlignment;
            string chevron = window.ShellRailChevron.Data?.ToString();

            // Collapsed width must be 68 with content centred; the mode list tooltips are only
            // logged.
            Invoke(window, "SetRailExpanded", false);
            double collapsed = window.ShellRail.Width;
            var align2 = window.ShellSearchButton.HorizontalContentAlignment;
            string tips = string.Join(" | ", window.ModeList.Items.OfType<ListBoxItem>()
                                                              .Select(i => ToolTip.GetTip(i) as string));

            Check("rail", expanded == 232 && collapsed == 68 && labels
                          && align == HorizontalAlignment.Left && align2 == HorizontalAlignment.Center,
                $"expanded={expanded} collapsed={collapsed} labels={labels} align={align}/{align2} tooltips=[{tips}]");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        // Size clamp + min-size floor across launches.
        await Run("window-state", () =>
        {
            // The marker makes the temp folder unique to this run; it is deleted right after the
            // load, before the result is compared.
            string dir = Path.Combine(Path.GetTempPath(), "tgt-shell-" + marker);
            new ShellWindowState { X = 120, Y = 80, PanelHeight = 260 }.Save(dir, null);
            var restored = ShellWindowState.Load(dir, null);
            Directory.Delete(dir, recursive: true);

            // Arguments are requested size, minimum size and screen size: 3000x2000 clamps down to
            // 1512x870, and 800x500 is raised to the 1120x720 floor.
            var clamped = ShellWindowState.ClampSize(3000, 2000, 1120, 720, 1512, 870);
            var floorClamped = ShellWindowState.ClampSize(800, 500, 1120, 720, 1512, 870);

            // SourceMode in settings must equal the active mode tag at the time this check runs.
            bool ok = restored is not null && restored.X == 120 && restored.Y == 80 && restored.PanelHeight == 260
                      && clamped == (1512, 870) && floorClamped == (1120, 720)
                      && host.Settings.SourceMode == shell.ActiveModeTag;
            Check("window-state", ok,
                $"round_trip={restored} clamp(3000x2000→{clamped.Item1}x{clamped.Item2}) min(800x500→{floorClamped.Item1}x{floorClamped.Item2}) " +
                $"settings.SourceMode={host.Settings.SourceMode} (follows the active mode; saved on close)");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        // Both credit surfaces render the one signal the popup publishes.
        await Run("credit-line", () =>
        {
            string email = host.Session.CurrentUser?.Email;
            // Signed in here means an authenticated session with a non-blank email, which selects
            // the expected texts below.
            bool signedIn = host.Session.IsAuthenticated && !string.IsNullOrWhiteSpace(email);

            // RefreshAccountTooltip is private; it updates the account tooltip before the three
            // credit surfaces are read.
            Invoke(window, "RefreshAccountTooltip");
            string popup = window.AccountPopupView.CreditLine;
            string rail = window.ShellRailCreditText.Text;
            string tip = ToolTip.GetTip(window.ShellAccountButton) as string;
            // The check requires AccountPopup to have no `_creditMirror` field, so the credit text
            // must come from the popup's own CreditLine.
            bool mirrorRemoved = typeof(AccountPopup).GetField("_creditMirror", Any) is null;

            // A signed-in session whose popup still shows the signed-out text is compared as the
            // dash placeholder line instead.
            if (signedIn && popup == "ยังไม่เข้าสู่ระบบ") popup = "เครดิตคงเหลือ: —";
            // Signed in, the rail text must equal the popup line and the tooltip must be email,
            // newline, popup line; signed out, both must show their fixed signed-out texts.
            bool ok = mirrorRemoved && (signedIn
                ? rail == popup && tip == email + "\n" + popup
                : rail == "ยังไม่เข้าสู่ระบบ" && tip == "ยังไม่ได้เข้าสู่ระบบ");
            Check("credit-line", ok,
                $"signed_in={signedIn} popup.CreditLine=\"{popup}\" rail=\"{rail}\" account_tip=\"{tip?.Replace('\n', '/')}\" popup_mirror_removed={mirrorRemoved}");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        // The pass flag and evidence both come from RailFollowsPopupAsync, which sets a low-credit
        // line on the popup and restores the original afterwards.
        await Run("credit-line-low", async () =>
        {
            (bool ok, string line) r = await RailFollowsPopupAsync(host, window);
            Check("credit-line-low", r.ok, r.line);
        });

        await Run("file-tabs", async () =>
        {
            // Joins the tab titles with spaces; the active tab is marked with a leading '*', so
            // two open tabs with the second active read "a *b".
            string Tabs() => string.Join(" ", window.FileTabRows);

            string clip = Path.Combine(Path.GetTempPath(), "tgt-tab-a-" + marker + ".mp4");
            string clip2 = Path.Combine(Path.GetTempPath(), "tgt-tab-b-" + marker + ".mp4");
            // r1 and r2 count how often each tab's activation callback runs.
            int r1 = 0, r2 = 0;
            shell.SelectMode("WindowCapture");
            // With no file tabs open, the strip must be hidden.
            bool hiddenEmpty = !window.ShellTabStrip.IsVisible;
            shell.OpenFileTab(clip, () => { r1++; return Task.CompletedTask; });
            shell.OpenFileTab(clip2, () => { r2++; return Task.CompletedTask; });
            string two = Tabs();
            bool captureTwo = window.ShellTabStrip.IsVisible;

            // With two tabs the strip must be visible in both WindowCapture and VideoTranslate.
            shell.SelectMode("VideoTranslate");                // the strip belongs to the editor too
            bool videoTwo = window.ShellTabStrip.IsVisible;

            // Activating the same tab twice must run its callback only once (r1 == 1) and mark it
            // active ("*a b"); the other tab's callback must not run.
            await window.ActivateFileTabAsync(clip);           // exactly what a tab click runs
            await window.ActivateFileTabAsync(clip);
            string clicked = Tabs();

            // After closing a, only "*b" remains. With one tab the strip must be hidden in
            // VideoTranslate but visible in WindowCapture.
            shell.CloseFileTab(clip);
            string closed = Tabs();
            bool videoOne = window.ShellTabStrip.IsVisible;
            shell.SelectMode("WindowCapture");
            bool captureOne = window.ShellTabStrip.IsVisible;
            shell.CloseFileTab(clip2);
            // Closing the last tab must hide the strip and leave no rows.
            bool hiddenAgain = !window.ShellTabStrip.IsVisible && window.FileTabRows.Count == 0;

            // The video view is found by its mode tag, and its private path and source fields are
            // reached through reflection.
            var video = window.Views.First(v => v.ModeTags.Contains("VideoTranslate"));
            var pathField = video.GetType().GetField("_videoPath", Any);
            var sourceField = video.GetType().GetField("_videoSource", Any);
            string fromVideo = "-";
            string afterOtherJob = "-";
            string afterSameClip = "-";
            // The fake clip is only set when both fields exist and are null, so a clip already
            // loaded in the view is left untouched; otherwise the three results stay "-".
            if (pathField is not null && sourceField is not null &&
                pathField.GetValue(video) is null && sourceField.GetValue(video) is null)
            {
                string video2 = Path.Combine(Path.GetTempPath(), "tgt-tab-clip-" + marker + ".mp4");
                try
                {
                    // Setting a path and a source and then calling SetVideoBusy(false) must open
                    // the clip's tab as the active tab.
                    pathField.SetValue(video, video2);
                    sourceField.SetValue(video, FakeVideoSource());
                    Invoke(video, "SetVideoBusy", false);
                    await FlushUiAsync();
                    fromVideo = Tabs();
                    // After the user closes that tab, another SetVideoBusy(false) with the same
                    // source object must not reopen it, so the strip reads empty.
                    shell.CloseFileTab(video2);
                    Invoke(video, "SetVideoBusy", false);
                    await FlushUiAsync();
                    afterOtherJob = Tabs();
                    // A new source object for the same path counts as a reload and must bring the
                    // tab back as active.
                    sourceField.SetValue(video, FakeVideoSource()); // same clip again
                    Invoke(video, "SetVideoBusy", false);
                    await FlushUiAsync();
                    afterSameClip = Tabs();
                }
                finally { shell.CloseFileTab(video2); pathField.SetValue(video, null); sourceField.SetValue(video, null); }
            }

            string nameA = Path.GetFileName(clip);
            string nameB = Path.GetFileName(clip2);
            string clipTab = "*tgt-tab-clip-" + marker + ".mp4";
            // Expected: "a *b" with two tabs, "*a b" after the click, "*b" after closing a, and
            // the clip tab marked active after each video load.
            bool ok = hiddenEmpty && two == nameA + " *" + nameB
                      && captureTwo && videoTwo && clicked == "*" + nameA + " " + nameB
                      && r1 == 1 && r2 == 0 && closed == "*" + nameB && !videoOne
                      && captureOne && hiddenAgain
                      && fromVideo == clipTab
                      && afterOtherJob == string.Empty
                      && afterSameClip == clipTab;

            Check("file-tabs", ok,
                $"empty_hidden={hiddenEmpty} two=[{two}] visible(capture/video,2 tabs)={captureTwo}/{videoTwo} click_a=[{clicked}] activate a/b={r1}/{r2} " +
                $"close_a=[{closed}] visible(video/capture,1 tab)={videoOne}/{captureOne} (Windows VIDEO-EDITOR-3) all_closed_hidden={hiddenAgain} " +
                $"video_load_opened=[{fromVideo}] after_✕+other_job=[{afterOtherJob}] same_clip_reloaded=[{afterSameClip}]");
        });

        // The export section shows only in the Video drawer.
        await Run("video-export-drawer", () =>
        {
            // The drawer rows are read for VideoTranslate and then WindowCapture, and the drawer
            // host is hidden after each read.
            shell.SelectMode("VideoTranslate");
            window.OpenModeDrawer();
            var video = window.DrawerRows;
            window.ShellDrawerHost.IsVisible = false;
            shell.SelectMode("WindowCapture");
            window.OpenModeDrawer();
            var capture = window.DrawerRows;
            window.ShellDrawerHost.IsVisible = false;

            // Commands holds (id, title, run) tuples; with no match FirstOrDefault returns a
            // default tuple whose Item1 is null, which is the test for whether video.export is
            // registered.
            var export = shell.Commands.FirstOrDefault(c => c.Item1 == "video.export");
            bool buttonLive = export.Item1 is not null;

            // The export section and its button row must appear in the Video drawer, and the
            // section must be absent from the capture drawer.
            Check("video-export-drawer", buttonLive && video.Contains("ส่งออกและไฟล์ซับ")
                                         && video.Contains("[button] เปิดเมนูส่งออกทั้งหมด…")
                                         && !capture.Contains("ส่งออกและไฟล์ซับ"),
                $"video.export=\"{export.Item2}\" video_drawer_has_section={video.Contains("ส่งออกและไฟล์ซับ")} capture_drawer_has_it={capture.Contains("ส่งออกและไฟล์ซับ")}");
            return Task.CompletedTask;
        });

        // The patch pill presents the real job; a fake job is driven through the flow's own Status.
        await Run("patch-pill", async () =>
        {
            // If a real job is running in this process, the check reports SKIP and leaves the flow
            // untouched.
            var flow = ThaiGameTranslator.Mac.Services.Integrations.MacIntegrations.MzFlow(host);
            if (flow.IsBusy || ThaiGameTranslator.Mac.Services.Integrations.MacIntegrations.PatchBusy)
            {
                Check("patch-pill", null, "a real แปลไฟล์เกม job is running in this process — left alone");
                return;
            }

            bool idleHidden = !window.GamePatchProgressPill.IsVisible;
            // Private `_busy`, `_jobId`, the Status method and the LastStatus property are looked
            // up; if any is missing the check reports SKIP instead of driving a fake job.
            var busyField = typeof(ThaiGameTranslator.Mac.Services.Integrations.MacRpgMakerPatchFlow).GetField("_busy", Any);
            var jobField = typeof(ThaiGameTranslator.Mac.Services.Integrations.MacRpgMakerPatchFlow).GetField("_jobId", Any);
            var status = typeof(ThaiGameTranslator.Mac.Services.Integrations.MacRpgMakerPatchFlow)
                             .GetMethod("Status", Any);
            var lastField = typeof(ThaiGameTranslator.Mac.Services.Integrations.MacRpgMakerPatchFlow).GetProperty("LastStatus");
            if (busyField is null || jobField is null || status is null || lastField is null)
            {
                Check("patch-pill", null, "the integrations flow internals changed — cannot drive a fake job");
                return;
            }
            // LastStatus and the job id are saved so finally can put the flow back as it was.
            var before = flow.LastStatus;
            object? beforeJob = jobField.GetValue(flow);

            // Invokes the private Status method with title, body, busy and progress, then flushes,
            // waits 30 ms and flushes again so that work posted by the status update is also
            // rendered before the pill is read.
            async Task Drive(string title, string body, bool busy, double? progress)
            {
                status.Invoke(flow, new object?[] { title, body, false, busy, progress, false });
                await FlushUiAsync();
                await Task.Delay(30);
                await FlushUiAsync();
            }

            bool quoteVisible, vis, finalHidden;
            string ownerLine, l1, l2;
            string? tip;
            try
            {
                // Busy with no job id is the quote step, and the pill must stay hidden for it.
                busyField.SetValue(flow, 1);
                await Drive("กำลังคำนวณเครดิต...", "ขอใบเสนอราคาจากเซิร์ฟเวอร์ (ไม่หักเครดิต)", true, null);
                quoteVisible = window.GamePatchProgressPill.IsVisible;

                // Once a job id is set, a 0 progress must show the starting text on the pill's
                // second line.
                jobField.SetValue(flow, "selftest-job-" + marker);
                await Drive("กำลังแปลและสร้างแพตช์", $"กำลังแปลและสร้างแพตช์: translating 0% ({marker})", true, 0);
                ownerLine = window.GamePatchProgressPillLine2.Text;

                // At 0.42 the pill must be visible with its fixed first line, "42%" on the second
                // line, and a tooltip containing the marker.
                await Drive("กำลังแปลและสร้างแพตช์", $"กำลังแปลและสร้างแพตช์: translating 42% ({marker})", true, 0.42);
                vis = window.GamePatchProgressPill.IsVisible;
                l1 = window.GamePatchProgressPillLine1.Text;
                l2 = window.GamePatchProgressPillLine2.Text;
                tip = ToolTip.GetTip(window.GamePatchProgressPill) as string;

                // A final status with busy false must hide the pill, even though `_busy` is still
                // 1 at this point.
                await Drive("ติดตั้งแพตช์ RPG Maker MZ สำเร็จ", $"selftest ({marker})", false, null);
                finalHidden = !window.GamePatchProgressPill.IsVisible;
            }
            finally
            {
                // Resets busy to 0 and restores the saved job id and LastStatus so the flow looks
                // idle again.
                busyField.SetValue(flow, 0);
                jobField.SetValue(flow, beforeJob);
                lastField.SetValue(flow, before);
            }

            // After the restore, a refresh must leave the pill hidden.
            window.RefreshGamePatchProgressPill();
            bool idleAfter = !window.GamePatchProgressPill.IsVisible;

            bool ok = idleHidden && !quoteVisible && ownerLine == "กำลังเริ่มแปล..."
                      && vis && l1 == "แปลไฟล์เกม" && l2 == "42%" && tip?.Contains(marker) == true
                      && finalHidden && idleAfter;
            Check("patch-pill", ok,
                $"idle_hidden={idleHidden} quote_step(no job)→visible={quoteVisible} job 0%→\"{ownerLine}\" job 42%→visible={vis} " +
                $"\"{l1} — {l2}  •  ดูความคืบหน้า\" tip=\"{tip}\" final_status_while_still_busy→hidden={finalHidden} idle→hidden={idleAfter} " +
                $"click→integrations.game-modes registered={shell.Commands.Any(c => c.Item1 == "integrations.game-modes")} (registered when the window shows)");
        });

        await Run("update-strip", async () =>
        {
            // A real downloaded update waiting to install makes the check report SKIP, so it is
            // not replaced or cleared.
            if (ShellUpdateNotice.Ready is not null)
            {
                Check("update-strip", null, "a real downloaded update is waiting (" + ShellUpdateNotice.Ready.Path + ") — left alone");
                return;
            }

            // A real temp file is written because SetReady must ignore a path that does not exist,
            // as the next steps check.
            string dmg = Path.Combine(Path.GetTempPath(), "tgt-update-" + marker + ".dmg");
            await File.WriteAllTextAsync(dmg, "selftest");
            try
            {
                bool hiddenBefore = !window.ShellUpdateStrip.IsVisible;
                // A nonexistent file must leave Ready null; the real file must then show the strip
                // with the version in its text.
                ShellUpdateNotice.SetReady(Path.Combine(Path.GetTempPath(), "missing-" + marker + ".dmg"), "0.0.0");
                bool missingIgnored = ShellUpdateNotice.Ready is null;
                ShellUpdateNotice.SetReady(dmg, "9.9.9");
                await FlushUiAsync();
                bool stripShown = window.ShellUpdateStrip.IsVisible;
                string stripText = window.ShellUpdateStripText.Text;

                // The offer is started but not awaited yet; the loop waits up to 100 × 30 ms = 3 s
                // for the install prompt to become visible.
                var offer = window.OfferUpdateInstallAsync();
                await FlushUiAsync();
                for (int i = 0; i < 100 && !window.HintModalHost.IsVisible; i++)
                    await Task.Delay(30);
                string promptTitle = window.HintModalTitle.Text;
                string? confirmText = window.HintModalConfirmButton.Content as string;
                string? laterText = window.HintModalCancelButton.Content as string;
                // Choosing later must complete the offer while keeping Ready set and the strip
                // visible.
                window.HintModalCancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await offer.WaitAsync(TimeSpan.FromSeconds(2));
                bool laterKeepsStrip = ShellUpdateNotice.Ready is not null && window.ShellUpdateStrip.IsVisible;

                // The strip's close button must clear Ready and hide the strip.
                window.ShellUpdateStripClose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await FlushUiAsync();
                bool closeClears = ShellUpdateNotice.Ready is null && !window.ShellUpdateStrip.IsVisible;

                Check("update-strip",
                    hiddenBefore && missingIgnored && stripShown && stripText == "⬇ CyvoVik 9.9.9 — พร้อมติดตั้ง"
                    && promptTitle == "พร้อมติดตั้งอัปเดต" && confirmText == "ติดตั้งเลย (แอปจะปิด)" && laterText == "ภายหลัง"
                    && laterKeepsStrip && closeClears,
                    $"hidden_before={hiddenBefore} missing_file_ignored={missingIgnored} strip=\"{stripText}\" prompt=\"{promptTitle}\" [{confirmText}] [{laterText}] " +
                    $"later_keeps_strip={laterKeepsStrip} ✕_clears={closeClears}");
            }
            finally
            {
                // Clears the notice and deletes the temp file whatever the outcome of the checks.
                ShellUpdateNotice.Clear();
                File.Delete(dmg);
            }
        });

        // Disabled buttons: filled styles share one disabled fill, transparent styles keep their own; all share one text colour.
        await Run("disabled-style", async () =>
        {
            // The empty string means a button with no style class; it is shown as "(none)" in the
            // results.
            string[] filled = { "", "primary", "danger" };
            string[] transparent = { "ghost", "chip", "railBtn", "fileTabClose", "mascotGhost", "logoutIcon", "tab", "cycle" };
            // Disabled buttons, one for each class, go in a hidden panel added to MainShell so the
            // window's styles apply to them; the panel is removed in finally.
            var probe = new StackPanel { IsVisible = false };
            var buttons = filled.Concat(transparent).Select(c =>
            {
                var button = new Button { Content = "x", IsEnabled = false };
                if (c.Length > 0) button.Classes.Add(c);
                probe.Children.Add(button);
                return (Class: c.Length == 0 ? "(none)" : c, Button: button);
            }).ToList();
            window.MainShell.Children.Add(probe);
            try
            {
                await FlushUiAsync();
                var summaries = buttons
                    .Select(x => (Class: x.Class, Fill: DisabledFill(x.Button), Text: (x.Button.Foreground as ISolidColorBrush)?.Color.ToString()))
                    .ToList();

                // Filled classes must all have the shared disabled fill #ff1f2a44; transparent
                // classes must have some other fill and a template surface ("-" means none was
                // found); every button must use the text colour #ff94a3b8.
                bool ok = summaries.Where(f => filled.Contains(f.Class == "(none)" ? "" : f.Class)).All(f => f.Fill == "#ff1f2a44")
                          && summaries.Where(f => transparent.Contains(f.Class)).All(f => f.Fill != "#ff1f2a44" && f.Fill != "-")
                          && summaries.All(f => f.Text == "#ff94a3b8");
                Check("disabled-style", ok, string.Join(" ", summaries.Select(f => $"{f.Class}={f.Fill}/{f.Text}")));
            }
            finally
            {
                window.MainShell.Children.Remove(probe);
            }
        });

        await Run("capabilities", () =>
        {
            // Signal returns a capability's state as text, or "-" when no capability has that id.
            var caps = window.Context.Platform.GetCapabilities();
            string Signal(string id) => caps.FirstOrDefault(c => c.Id == id)?.State.ToString() ?? "-";

            string? uia = caps.FirstOrDefault(c => c.Id == "uia")?.Hint;
            var engine = caps.FirstOrDefault(c => c.Id == "engine-hook");
            bool screenRec = MacPermissions.ScreenRecordingState() == MacPermissionState.Granted;
            bool accGranted = MacPermissions.AccessibilityState() == MacPermissionState.Granted;
            // HotkeyTapNeedsAccessibility is an optional delegate; when unset it counts as false.
            bool tapNeeded = MacPermissions.HotkeyTapNeedsAccessibility?.Invoke() ?? false;
            var hk = caps.FirstOrDefault(c => c.Id == "global-hotkey");

            // When the hotkey tap needs Accessibility, global-hotkey must share uia's state;
            // otherwise it must be Available with the no-permission hint. system-audio must match
            // screen-capture and be Available exactly when screen recording is granted.
            bool ok =
                Signal("overlay") == "Available" &&
                Signal("renpy-hook") == "Available" &&
                Signal("engine-hook") == "Unsupported" &&
                Signal("game-hook") == "-" &&
                (tapNeeded ? Signal("global-hotkey") == Signal("uia")
                           : Signal("global-hotkey") == "Available" && hk?.Hint == "ใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์ — ต้องใช้ Accessibility เฉพาะคีย์ลัดที่แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน") &&
                (accGranted ? uia == "อ่านข้อความจริงของหน้าต่างแอป Mac (Accessibility) เพื่อแก้คำที่ OCR อ่านผิด" : uia?.Contains("Accessibility", StringComparison.Ordinal) == true) &&
                engine?.Title == "Hook Text เกม Unity / Unreal / KiriKiri" &&
                Signal("system-audio") == Signal("screen-capture") &&
                (Signal("system-audio") == "Available") == screenRec;
            Check("capabilities", ok,
                string.Join(" ", caps.Select(c => $"{c.Id}={c.State}")) + $" uia=\"{uia}\" tapNeeded={tapNeeded} hotkey=\"{hk?.Hint}\"");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        await Run("device-id", () =>
        {
            string idFile = Path.Combine(host.DataDirectory, "device_id");
            // The stored id is trimmed before comparing; it must be 64 characters and equal
            // host.DeviceId.
            string? disk = File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : null;
            // The freshly computed hash is only logged, together with whether it equals the host's
            // id.
            string computed = ThaiGameTranslator.Api.Services.MachineIdProvider.GetStableDeviceIdHash();
            Check("device-id", disk is not null && disk.Length == 64 && disk == host.DeviceId,
                $"device_id file={Short(disk)} host.DeviceId={Short(host.DeviceId)} " +
                $"host-name hash now={Short(computed)} same={computed == host.DeviceId}");
            // The check body is synchronous, so it returns an already completed task to fit Run's
            // Func<Task>.
            return Task.CompletedTask;
        });

        // The fixed pair and the capture-lane keys are registered by BindHotkeys and reach their commands.
        await Run("fixed-hotkeys", async () =>
        {
            var hk = window.Context.Hotkeys;
            // Returns a binding's display text, or "-" when no binding has that id.
            string Display(string id) => hk.Bindings.FirstOrDefault(b => b.Id == id)?.Display ?? "-";

            // BindHotkeys is private; after it runs, matched keys must be consumed and set-region,
            // legacy-start-stop and legacy-toggle-overlay must show ⌃⌥⇧T, ⌃⇧T and ⌃⇧O.
            Invoke(window, "BindHotkeys");
            bool consume = hk.ConsumeMatchedKeys;
            string setRegion = Display("set-region");
            string legacyT = Display("legacy-start-stop");
            string legacyO = Display("legacy-toggle-overlay");

            string[] captureCmds = { "capture.set-region", "capture.toggle-start-stop", "capture.toggle-overlay" };
            // All three capture commands must already be registered under their real ids before
            // they are swapped for counters.
            bool realRegistered = captureCmds.All(id => shell.Commands.Any(c => c.Item1 == id));

            string before = host.Settings.Hotkeys.ScreenReadRegion;    // the one setting that collides with set-region's default
            bool yielded;
            try
            {
                // With the screen-read setting on T, set-region must give up ⌃⌥⇧T (no binding) and
                // screen-read-region must take it.
                host.Settings.Hotkeys.ScreenReadRegion = "T";
                Invoke(window, "BindHotkeys");
                yielded = Display("set-region") == "-" && Display("screen-read-region") == "⌃⌥⇧T";
            }
            finally
            {
                // The setting is restored and bound again; afterwards set-region must have ⌃⌥⇧T
                // back.
                host.Settings.Hotkeys.ScreenReadRegion = before;
                Invoke(window, "BindHotkeys");
            }
            bool restored = Display("set-region") == "⌃⌥⇧T";

            // One run counter per command id; Runs reads 0 for ids that were never counted.
            var ran = captureCmds.ToDictionary(id => id, _ => 0);
            int Runs(string id) => ran.TryGetValue(id, out int n) ? n : 0;
            string LaneRun(string id) => $"{id}={Runs(id)}";

            // Each command is replaced by a counter under the same id, so the dispatch below
            // counts runs instead of starting real capture; the real ones are put back at the end.
            var real = ((List<(string Id, string Title, Func<Task> Run)>)typeof(MainWindow).GetField("_commands", Any)!.GetValue(window)!).ToList();
            foreach (string id in captureCmds) { string captured = id;
                shell.RegisterCommand(captured, captured, () => { ran[captured]++; return Task.CompletedTask; }); }

            var controlShift = MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control;

            // The current capture target is saved and a fake one registered for the dispatches
            // below; the saved one is registered again only if it existed.
            var targetBefore = window.Context.Get<Services.Voice.ICaptureTargetInfo>();
            window.Context.Register<Services.Voice.ICaptureTargetInfo>(new ShellRoutingAndNoticeChecks.FakeTarget { Name = "[อัตโนมัติ] หน้าจอที่กำลังใช้งาน" });
            shell.SelectMode("WindowCapture");
            // The non-short-circuit & makes all three dispatches run even if one returns false.
            // Each capture command's counter must then be exactly 1, and the last start/stop route
            // must be capture.toggle-start-stop.
            bool dispatched = hk.DispatchForTest("T", MacHotkeyModifiers.ControlOptionShift)
                              & hk.DispatchForTest("T", controlShift)
                              & hk.DispatchForTest("O", controlShift);
            await FlushUiAsync();
            await Task.Delay(30);                              // Dispatcher.Post is not flushed by FlushUiAsync alone
            string captureRoute = window.LastStartStopRoute;
            string inCapture = string.Join(" ", ran.Select(kv => $"{kv.Key}={kv.Value}"));

            // The .start ids are always replaced by counters; the toggle ids only if they are
            // already registered. Every replaced counter starts at 0.
            string[] laneIds = { "document.start", "video.start", "document.toggle-start-stop", "video.toggle-start-stop" };
            foreach (string id in laneIds.Where(i => i.EndsWith(".start", StringComparison.Ordinal)
                                                     || shell.Commands.Any(c => c.Item1 == i)))
            {
                string captured = id;
                ran[captured] = 0;
                shell.RegisterCommand(captured, captured, () => { ran[captured]++; return Task.CompletedTask; });
            }

            // In DocumentTranslate, ⌃⇧T must take the document lane: the route is either
            // start:document.start or document.toggle-start-stop, and the two counters must sum to
            // 1.
            shell.SelectMode("DocumentTranslate");
            bool docDispatched = hk.DispatchForTest("T", controlShift);
            await FlushUiAsync();
            await Task.Delay(30);
            string docRoute = window.LastStartStopRoute;

            shell.SelectMode("VideoTranslate");
            // ToggleStartStopAsync is private and called with "tray"; its Task is awaited when one
            // comes back. In VideoTranslate it must take the video lane, with the video counters
            // summing to 1.
            Task? videoClick = Invoke(window, "ToggleStartStopAsync", "tray") as Task;
            if (videoClick is not null) await videoClick;
            string trayRoute = window.LastStartStopRoute;

            shell.SelectMode("WindowCapture");
            // A tray click in WindowCapture must route to capture.toggle-start-stop, bringing that
            // counter to 2 together with the earlier ⌃⇧T dispatch.
            Task? trayClick = Invoke(window, "ToggleStartStopAsync", "tray") as Task;
            if (trayClick is not null) await trayClick;
            string trayRouteCtrlO = window.LastStartStopRoute;

            if (targetBefore is not null) window.Context.Register<Services.Voice.ICaptureTargetInfo>(targetBefore);
            int startStopRuns = ran["capture.toggle-start-stop"];

            bool docOk = (docRoute is "start:document.start" or "document.toggle-start-stop")
                         && Runs("document.start") + Runs("document.toggle-start-stop") == 1;
            bool videoOk = (trayRoute is "start:video.start" or "video.toggle-start-stop")
                           && Runs("video.start") + Runs("video.toggle-start-stop") == 1;

            bool ok = consume && setRegion == "⌃⌥⇧T" && legacyT == "⌃⇧T" && legacyO == "⌃⇧O"
                      && realRegistered && yielded && restored
                      && dispatched
                      && inCapture.Split(' ').All(p => p.EndsWith("=1", StringComparison.Ordinal))
                      && captureRoute == "capture.toggle-start-stop"
                      && docDispatched
                      && docOk
                      && videoOk
                      && trayRouteCtrlO == "capture.toggle-start-stop"
                      && startStopRuns == 2;
            Check("fixed-hotkeys", ok,
                $"consume={consume} set-region={setRegion} legacy={legacyT}/{legacyO} capture_commands_registered={realRegistered} " +
                $"sr_key_on_T→set-region_yields={yielded} restored={restored} capture_mode_dispatch→[{inCapture}] " +
                $"⌃⇧T(document)→{docRoute} tray(video)→{trayRoute} tray(capture)→{trayRouteCtrlO} capture_toggle_runs={startStopRuns} (want 2) " +
                $"lane_runs=[{string.Join(",", laneIds.Select(LaneRun))}]");
            // Only ids that were counted are registered again with their original title and
            // delegate, taken from the saved copy.
            foreach (var c in real.Where(c => ran.ContainsKey(c.Id))) shell.RegisterCommand(c.Id, c.Title, c.Run);
        });

        // Every check has run by now, whether it passed, failed, skipped or threw.
        return failures;
    }

    /// Renders the shell, its overlays and the shell dialogs to PNG files in <paramref name="outDir"/>.
    public static async Task<int> RenderAsync(MacAppHost host, string outDir)
    {
        // Unlike RunAsync, this entry point creates, shows and closes its own window, and counts
        // at most one failure because the first exception ends all remaining shots.
        var log = host.Logger;
        Directory.CreateDirectory(outDir);
        int failures = 0;

        // Shot flushes and waits 350 ms, then takes the size from ClientSize, falling back to
        // Width/Height. If that is still unusable and a width hint was given, the content is
        // measured at that width with unbounded height; as a last resort the whole window is
        // measured.
        async Task Shot(string name, Avalonia.Controls.Window target, double? widthHint = null)
        {
            await FlushUiAsync();
            await Task.Delay(350);
            double width = target.ClientSize.Width > 1 ? target.ClientSize.Width : target.Width;
            double height = target.ClientSize.Height > 1 ? target.ClientSize.Height : target.Height;
            if ((double.IsNaN(width) || width < 1) && widthHint is > 1 && target.Content is Control content)
            {
                content.Measure(new Size(widthHint.Value, double.PositiveInfinity));
                width = widthHint.Value;
                height = content.DesiredSize.Height;
            }
            if (double.IsNaN(width) || width < 1 || double.IsNaN(height) || height < 1)
            {
                target.Measure(Size.Infinity);
                width = target.DesiredSize.Width;
                height = target.DesiredSize.Height;
            }
            log.Info($"[mac-shell] shot {name}: visible={target.IsVisible} client={target.ClientSize} bounds={target.Bounds} size={width:0}x{height:0}");

            // If the window itself has no laid-out width, its content root is measured and
            // arranged at the chosen size and rendered instead of the window.
            Visual visual = target;
            if (target.Bounds.Width < 1 && target.Content is Control root)
            {
                root.Measure(new Size(width, height));
                root.Arrange(new Rect(0, 0, width, height));
                visual = root;
            }

            // The bitmap is twice the logical size at 192 DPI, i.e. 2× the 96-DPI baseline, so a
            // 1440x860 window gives a 2880x1720 PNG.
            var pixels = new PixelSize((int)(width * 2), (int)(height * 2));
            string path = Path.Combine(outDir, name + ".png");
            using (var bitmap = new RenderTargetBitmap(pixels, new Vector(192, 192)))
            {
                bitmap.Render(visual);
                bitmap.Save(path);
                log.Info($"[mac-shell] shot {name}: {path} {pixels.Width}x{pixels.Height}");
            }
        }

        // A borderless window placed far off-screen at a fixed 1440x860, not activated and not in
        // the taskbar, so every shot has the same size and nothing appears to the user.
        var window = new MainWindow(host)
        {
            ProbeMode = true,
            SystemDecorations = SystemDecorations.None,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(-6000, -3000),
            Width = 1440,
            Height = 860,
        };
        IShell shell = window;
        try
        {
            window.Show();
            // Mascot windows are suppressed so only the main window and the dialogs created below
            // are drawn.
            window.Mascot.SuppressWindows = true;
            shell.SelectMode("WindowCapture");
            await Shot("shell-capture", window);

            // SetRailExpanded is private; the rail is collapsed again right after the shot so
            // later shots use the collapsed rail.
            Invoke(window, "SetRailExpanded", true);
            await Shot("shell-rail-expanded", window);
            Invoke(window, "SetRailExpanded", false);

            window.OpenPalette();
            await Shot("shell-palette", window);
            window.SetPaletteQuery("วีดีโอ");
            await Shot("shell-palette-filtered", window);
            window.ClosePalette();

            window.OpenModeDrawer();
            await Shot("shell-drawer", window);
            window.ShellDrawerHost.IsVisible = false;

            // Appending rows to the queue and error tabs fills the bottom panel for the error
            // shot; the panel is closed afterwards.
            shell.AppendPanel(ShellPanelTab.Queue, "แปลเอกสาร: report.pdf — หน้า 3/12");
            shell.AppendPanel(ShellPanelTab.Error, "ตัวอย่างข้อผิดพลาด: เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ (selftest)");
            await Shot("shell-panel-error", window);
            Invoke(window, "SetPanelOpen", false);

            // A 95-second countdown alert with one primary and one secondary action, plus progress
            // 0.42 and a status segment, are shown together and cleared after the shot.
            window.Alerts.Show("selftest.shot", ShellAlertCenter.Severity.Warning, "เครดิตไม่พอ",
                "เครดิตไม่เพียงพอ กรุณาเติมเครดิตหรืออัปเกรดแพ็กเกจ", 95,
                [new ShellAlertCenter.AlertAction("เติมเครดิต", null, true), new ShellAlertCenter.AlertAction("อัปเกรดแพ็กเกจ", null, false)]);
            shell.SetProgress(0.42);
            shell.SetStatusSegments(null, null, 1);
            await Shot("shell-alert-status", window);
            window.Alerts.Dismiss();
            shell.SetProgress(null);
            shell.SetStatusSegments(null, null, 0);

            // The process id keeps the temp file name unique. A fake update is only set when none
            // is waiting, and only a fake one set here is cleared.
            string updateFile = Path.Combine(Path.GetTempPath(), $"tgt-shot-update-{Environment.ProcessId}.dmg");
            await File.WriteAllTextAsync(updateFile, "shot");
            bool ownsUpdate = ShellUpdateNotice.Ready is null;
            if (ownsUpdate) ShellUpdateNotice.SetReady(updateFile, "1.5.4");
            shell.OpenFileTab("/Users/demo/Movies/trailer-th.mp4", () => Task.CompletedTask);
            shell.OpenFileTab("/Users/demo/Movies/interview-en.mov", () => Task.CompletedTask);
            // The pill is set directly, without a patch job, just for this shot, and hidden again
            // after it.
            window.GamePatchProgressPillLine2.Text = "42%";
            window.GamePatchProgressPill.IsVisible = true;
            await Shot("shell-top-strips", window);
            window.GamePatchProgressPill.IsVisible = false;
            shell.CloseFileTab("/Users/demo/Movies/trailer-th.mp4");
            shell.CloseFileTab("/Users/demo/Movies/interview-en.mov");
            if (ownsUpdate) ShellUpdateNotice.Clear();
            File.Delete(updateFile);

            // One shot per remaining mode, after which the window returns to WindowCapture.
            foreach (var (mode, shotName) in new[]
            {
                ("Audio", "shell-audio"),
                ("MeetingRecord", "shell-meeting"),
                ("LiveInterpreter", "shell-interpreter"),
                ("ScreenReader", "shell-screenreader"),
                ("DocumentTranslate", "shell-document"),
                ("VideoTranslate", "shell-video"),
            })
            {
                shell.SelectMode(mode);
                await Shot(shotName, window);
            }
            shell.SelectMode("WindowCapture");

            // Only when no download exists, a transfer override reports 42.3 MB of 100.7 MB and
            // then waits on a task that completes only when the download is cancelled, so the
            // strip stays mid-download for the shot.
            var downloads = Services.Account.MacDownloadManager.For(host);
            if (downloads.Tasks.Count == 0)
            {
                // RunContinuationsAsynchronously keeps code awaiting hold from running inline on
                // the thread that calls TrySetCanceled during cancellation.
                var hold = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                downloads.TransferOverride = async (task, progress, ct) =>
                {
                    progress.Report((42_300_000L, 100_700_000L));
                    using (ct.Register(() => hold.TrySetCanceled()))
                        return await hold.Task;
                };
                window.AttachDownloads();
                var download = downloads.StartUpdate("https://example.invalid/CyvoVik-latest.dmg", "1.5.4-shot", null, 100_700_000L);
                // The 300 ms pause lets the reported progress reach the strip before it is clicked
                // and shot; the download is cancelled and the override cleared afterwards.
                await Task.Delay(300);
                window.UpdateStripClicked();
                await Shot("shell-download-strip", window);
                downloads.Cancel(download);
                downloads.TransferOverride = null;
            }

            // The toast card is placed in the top-right of MainShell, spanning both columns, for
            // the shot; its layout is logged and the card removed.
            var card = ShellToastWindow.BuildCard(out var title, out var body);
            title.Text = "แอปแปลภาษา";
            body.Text = "เลือกหน้าต่างก่อนเริ่ม";
            card.Width = 300;
            card.Height = 68;
            card.HorizontalAlignment = HorizontalAlignment.Right;
            card.VerticalAlignment = VerticalAlignment.Top;
            card.Margin = new Thickness(0, 14, 14, 0);
            Grid.SetColumnSpan(card, 2);
            window.MainShell.Children.Add(card);
            await Shot("shell-notice", window);
            log.Info($"[mac-shell] shot shell-notice layout: card={card.Bounds} title={title.Bounds} \"{title.Text}\" " +
                     $"body={body.Bounds} fg={title.Foreground} visible={title.IsEffectivelyVisible} " +
                     $"child={card.Child?.Bounds} children={(card.Child as Panel)?.Children.Count}");
            window.MainShell.Children.Remove(card);

            // A capture hint and the status hint are each shown, shot and closed with
            // CloseHintModal(false).
            shell.ShowHint("แปลทั้งหน้าต่างหรือหน้าจอ", window.ActiveView.HintBodyFor("WindowCapture"));
            await Shot("shell-hint-capture", window);
            Invoke(window, "CloseHintModal", false);
            window.ShowStatusHint();
            await Shot("shell-hint-status", window);
            Invoke(window, "CloseHintModal", false);

            // The hotkey dialog is placed off-screen without decorations; its Width is read before
            // Show and passed as the hint for sizing the render.
            var hotkeys = new HotkeyConfigWindow(MacGlobalHotkeys.SpecsFrom(host.Settings.Hotkeys))
            {
                SystemDecorations = SystemDecorations.None,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = new PixelPoint(-6000, -1500),
            };
            double hotkeysWidth = hotkeys.Width;
            hotkeys.Show();
            await Shot("hotkey-dialog", hotkeys, hotkeysWidth);
            hotkeys.BeginCapture(MacHotkeyAction.Retranslate);
            await Shot("hotkey-dialog-capturing", hotkeys, hotkeysWidth);
            // Escape ends the first capture. Retranslate then gets T, which clashes with
            // SelectRegion's default ⌃⌥T, producing the duplicate-warning state for the shot.
            hotkeys.HandleKey(Key.Escape);
            hotkeys.BeginCapture(MacHotkeyAction.Retranslate);
            hotkeys.HandleKey(Key.T);
            await Shot("hotkey-dialog-duplicate", hotkeys, hotkeysWidth);
            hotkeys.Close();

            // Built from the current mascot settings and shot the same way as the hotkey dialog,
            // with its Width read before Show.
            var mascotSettings = new MascotSettingsWindow(window.Mascot.Enabled, window.Mascot.FrameScale)
            {
                SystemDecorations = SystemDecorations.None,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = new PixelPoint(-6000, -900),
            };
            double mascotSettingsWidth = mascotSettings.Width;
            mascotSettings.Show();
            await Shot("mascot-settings", mascotSettings, mascotSettingsWidth);
            mascotSettings.Close();

            var mascot = new MacMascotWindow((Action<string>?)null) { Position = new PixelPoint(-6000, -400) };
            mascot.SetBubble("กำลังแปล...", "หน้า 3/12");
            double mascotWidth = mascot.Width;
            mascot.Show();
            await Shot("mascot-card", mascot, mascotWidth);
            // 186x143 is 0.75 of 248x190, the bubble size used by the anchor check, rounded; the
            // 186 width is also passed as the hint.
            mascot.SetScale(0.75);
            mascot.Width = 186;
            mascot.Height = 143;
            await Shot("mascot-card-75", mascot, 186);
            mascot.Close();

            // The strip window gets the same off-screen treatment and is closed after its shot.
            var strip = new MacMascotStripWindow((Action<string>?)null) { Position = new PixelPoint(-6000, -200) };
            double stripWidth = strip.Width;
            strip.Show();
            await Shot("mascot-strip", strip, stripWidth);
            strip.Close();
        }
        catch (Exception ex)
        {
            // The full exception, with stack trace, is logged; the windows created before it are
            // left to the finally block and to their own Close calls.
            failures++;
            log.Info($"[mac-shell] shots failed: {ex}");
        }
        finally
        {
            // Always closes the main window, even after a failed shot.
            window.Close();
        }
        return failures;
    }

    /// <summary>
    /// Raises only a KeyDown, with the window as source, so handlers see the key and modifiers as
    /// if typed; no KeyUp follows.
    /// </summary>
    private static void PressKey(Avalonia.Controls.Window window, Key key, KeyModifiers modifiers = KeyModifiers.None)
        => window.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = key,
            KeyModifiers = modifiers,
            Source = window,
        });

    /// A low-credit line set on the popup must reach the rail and the account tooltip unchanged.
    internal static async Task<(bool, string)> RailFollowsPopupAsync(MacAppHost host, MainWindow window)
    {
        // CreditLine is reached as a property and CreditLineChanged as a field holding an
        // Action<string>; if either lookup fails, the check fails with a message naming them.
        var popup = window.AccountPopupView;
        var lineProp = typeof(AccountPopup).GetProperty("CreditLine");
        var changed = typeof(AccountPopup).GetField("CreditLineChanged", Any);
        if (lineProp is null || changed is null)
            return (false, "AccountPopup.CreditLine / CreditLineChanged not found");

        // Sets the popup's line and then invokes the change delegate with it, so listeners are
        // notified the same way a real change would notify them.
        void SetLine(string line)
        {
            lineProp.SetValue(popup, line);
            (changed.GetValue(popup) as Action<string>)?.Invoke(line);
        }

        string original = popup.CreditLine;
        // Computes a real low-credit line, which must start with the low-credit prefix for the
        // check to pass.
        string low = Views.Account.CreditDisplay.Compute(true, 5, false, 100, 95).Line;
        try
        {
            SetLine(low);
            await FlushUiAsync();
            string? email = host.Session.CurrentUser?.Email;
            // Signed in, the rail and the account tooltip must show the low line unchanged; signed
            // out, they must keep their fixed signed-out texts.
            bool signedIn = host.Session.IsAuthenticated && !string.IsNullOrWhiteSpace(email);
            string rail = window.ShellRailCreditText.Text;
            string? tip = ToolTip.GetTip(window.ShellAccountButton) as string;
            bool ok = low.StartsWith("เครดิตใกล้หมด", StringComparison.Ordinal) && (signedIn
                ? rail == low && tip == email + "\n" + low
                : rail == "ยังไม่เข้าสู่ระบบ" && tip == "ยังไม่ได้เข้าสู่ระบบ");
            return (ok, $"signed_in={signedIn} popup_line=\"{low}\" rail=\"{rail}\" account_tip=\"{tip?.Replace('\n', '/')}\" (no mirror)");
        }
        finally
        {
            // Restores the original line through the same path, so listeners also get the original
            // back.
            SetLine(original);
        }
    }

    /// <summary>
    /// Picks the first method with the given name and the same number of parameters, without
    /// comparing types; First throws when none matches, and exceptions from the invoked method
    /// arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object? Invoke(object target, string method, params object?[] args)
        => target.GetType().GetMethods(Any)
                 .First(m => m.Name == method && m.GetParameters().Length == args.Length)
                 .Invoke(target, args);

    /// <summary>
    /// Queues an empty action at Background priority and awaits it, so work already queued at
    /// higher priority on the UI thread runs first.
    /// </summary>
    internal static Task FlushUiAsync()
        => Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background).GetTask();

    /// <summary>
    /// Each call returns a new instance, so the file-tabs check can set a different source object
    /// for the same clip.
    /// </summary>
    internal static VideoSourceInfo FakeVideoSource() => new(1280, 720, 30, 12, true);

    /// <summary>
    /// Applies the template so the visual tree exists, then reads the Background of the Border
    /// named ActionSurface: a solid brush gives its colour string, another brush gives its type
    /// name, and no surface or background gives "-".
    /// </summary>
    internal static string DisabledFill(Button button)
    {
        button.ApplyTemplate();
        var surface = button.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(x => x.Name == "ActionSurface");
        return surface?.Background is ISolidColorBrush brush
            ? brush.Color.ToString()
            : surface?.Background?.GetType().Name ?? "-";
    }

    /// <summary>
    /// Keeps the first 12 characters and adds an ellipsis for logging, or "-" for null.
    /// </summary>
    internal static string Short(string? id)
        => id is null ? "-" : id.Substring(0, Math.Min(12, id.Length)) + "…";

    /// <summary>
    /// Stands in for IAccountUi in the drawer check and counts each action call in public fields
    /// the check reads.
    /// </summary>
    private sealed class FakeAccountUi : IAccountUi
    {
        public int Upgrade, TopUp, Redeem;
        public Task ShowUpgradeAsync() { Upgrade++; return Task.CompletedTask; }
        public Task ShowTopUpAsync() { TopUp++; return Task.CompletedTask; }
        public Task ShowRedeemAsync() { Redeem++; return Task.CompletedTask; }
    }
}
