/*
 * Contracts between the app shell and its mode cards. The shell exposes status, progress, panels,
 * dialogs, commands and file tabs, and raises events when the mode, permissions or hotkeys change.
 * Each mode view supplies titles, hints, hotkey handling and palette commands for its own mode
 * tags. Smaller interfaces cover license info, account dialogs, run state, run-scoped text
 * sources, the text source registry and voice session state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ThaiGameTranslator.App.TextSources;

namespace ThaiGameTranslator.Mac.Shell;

/// <summary>
/// Same seven members, in the same order, as MacHotkeyAction, so the integer values of the two
/// enums match one to one.
/// </summary>
public enum HotkeyAction
{
    SelectRegion,
    Retranslate,
    Stop,
    ToggleOverlay,
    SelectForeground,
    ScreenReadRegion,
    ScreenReadHideFrame
}

public interface IAccountUi
{
    Task ShowUpgradeAsync();

    Task ShowTopUpAsync();

    Task ShowRedeemAsync();
}

public interface ILicenseInfo
{
    bool OwnsVideoEditor { get; }

    string PlanName { get; }

    event Action Changed;

    Task RefreshAsync();
}

/// <summary>
/// Only IsRunning must be implemented; the three proof methods have default bodies that throw
/// NotSupportedException unless an implementer overrides them.
/// </summary>
public interface IModeRunState
{
    bool IsRunning(string modeTag);

    // Self-test proofs that only the video card has; other cards refuse them.
    Task<List<(string Check, bool Passed, string Detail)>> RunCueRecordingCancelCheckAsync(string wav)
        => throw new NotSupportedException();

    Task<string> RunPickerProofAsync(string hex) => throw new NotSupportedException();

    Task<(bool? Revealed, string Detail)> RunSamMaskNoRevealProofAsync(string mask)
        => throw new NotSupportedException();
}

/// <summary>
/// One mode view can serve several mode tags; the per-tag methods take one of those tags, and
/// OnActivated receives the tag that became active.
/// </summary>
public interface IModeView
{
    IReadOnlyList<string> ModeTags { get; }

    string TitleFor(string modeTag);

    string IdleStatusFor(string modeTag);

    string HintBodyFor(string modeTag);

    void OnActivated(string modeTag);

    void OnDeactivated();

    bool HandleHotkey(HotkeyAction action);

    IEnumerable<PaletteCommand> PaletteCommands { get; }
}

/// <summary>
/// BeginRun receives the target process id when a run starts, and EndRun is its counterpart when
/// the run ends.
/// </summary>
public interface IRunScopedTextSource
{
    void BeginRun(int targetPid);

    void EndRun();
}

public interface IShell
{
    void SetStatus(string message);

    /// <summary>
    /// Each argument defaults to null, so a caller can name only the segments it passes.
    /// </summary>
    void SetStatusSegments(string? engine = null, string? language = null, int? queue = null);

    void SetProgress(double? fraction);

    void AppendPanel(ShellPanelTab tab, string message);

    void ShowHint(string title, string body);

    /// <summary>
    /// The default button labels are Thai for OK and cancel.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string body, string ok = "ตกลง", string cancel = "ยกเลิก");

    Task ShowMessageAsync(string title, string body);

    Task RefreshCreditsAsync();

    void SelectMode(string modeTag);

    string ActiveModeTag { get; }

    event Action<string> ModeChanged;

    event Action PermissionsChanged;

    event Action HotkeysChanged;

    /// <summary>
    /// An overload with no defaults that also takes a danger flag.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string body, string ok, string cancel, bool danger);

    Task ShowPermissionsAsync();

    void RestartHotkeys();

    IReadOnlyList<string> PanelEntries(ShellPanelTab tab);

    event Action<ShellPanelTab> PanelChanged;

    /// <summary>
    /// Commands are registered by id with a title and an async action; RunCommandAsync runs one by
    /// id and returns a bool, and Commands lists the registered ids with their titles.
    /// </summary>
    void RegisterCommand(string id, string title, Func<Task> run);

    Task<bool> RunCommandAsync(string id);

    IReadOnlyList<(string Id, string Title)> Commands { get; }

    /// <summary>
    /// The nullable bool result gives three possible values, one for each of the three buttons.
    /// </summary>
    Task<bool?> ChooseAsync(string title, string body, string ok, string alt, string cancel = "ยกเลิก", bool danger = false);

    /// <summary>
    /// A file tab is opened with its path and an async activation callback, and it is closed by the
    /// same path.
    /// </summary>
    void OpenFileTab(string path, Func<Task> activate);

    void CloseFileTab(string path);
}

public interface IShellNotifier
{
    void Notify(string message);
}

public interface ITextSourceRegistry
{
    void Register(ITextSource source);

    IReadOnlyList<ITextSource> Sources { get; }
}

public interface IVoiceSessionState
{
    bool IsRunning { get; }

    event Action Changed;
}

/// <summary>
/// AppendPanel, PanelEntries and PanelChanged are all keyed by one of these tabs.
/// </summary>
public enum ShellPanelTab
{
    Queue,
    Log,
    Transcript,
    Error
}
