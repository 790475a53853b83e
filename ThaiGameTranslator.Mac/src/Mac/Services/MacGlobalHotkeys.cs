using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>macOS global hotkeys. Chords that Carbon <c>RegisterEventHotKey</c> can express are
/// registered there; the remaining chords (and every chord when Carbon is switched off with
/// <c>TGT_HOTKEYS=tap</c>) are matched by a <b>CGEventTap</b> running on its own thread.</summary>
/// <remarks>
/// <para>The event tap reads an immutable key table that is rebuilt and published by reference on every
/// change. In consume mode a matched key-down is swallowed, and so is the release of that same key, so a
/// swallowed down never leaves an unmatched up behind. A tap that macOS disables (timeout or user input)
/// is re-enabled at once.</para>
/// <para>Carbon registrations are made only on the main thread; chords whose modifiers are exactly
/// <c>⌥</c> or <c>⌃⌥</c> (see <see cref="CarbonCanExpress"/>) or whose registration fails fall back to the
/// event tap.</para>
/// </remarks>
public sealed partial class MacGlobalHotkeys : IDisposable
{
    // CGEventFlags
    private const ulong FlagShift = 1uL << 17;      // kCGEventFlagMaskShift
    private const ulong FlagControl = 1uL << 18;    // kCGEventFlagMaskControl
    private const ulong FlagAlternate = 1uL << 19;  // kCGEventFlagMaskAlternate
    private const ulong FlagCommand = 1uL << 20;    // kCGEventFlagMaskCommand

    private const ulong ModifierMask = FlagShift | FlagControl | FlagAlternate | FlagCommand;

    // CGEventType values
    private const uint EventKeyDown = 10;
    private const uint EventKeyUp = 11;
    private const uint EventTapDisabledByTimeout = 0xFFFFFFFE; // kCGEventTapDisabledByTimeout
    private const uint EventTapDisabledByUserInput = 0xFFFFFFFF; // kCGEventTapDisabledByUserInput
    private const int FieldAutorepeat = 8;   // kCGKeyboardEventAutorepeat
    private const int FieldKeycode = 9;      // kCGKeyboardEventKeycode

    // CGEventTapLocation / place / options
    private const uint SessionEventTap = 1;
    private const uint HeadInsertEventTap = 0;
    private const uint ActiveFilter = 0;   // kCGEventTapOptionDefault
    private const uint ListenOnly = 1;     // kCGEventTapOptionListenOnly

    // CFRunLoopRunInMode return values
    private const int RunLoopRunFinished = 1; // kCFRunLoopRunFinished

    private const double RunLoopSliceSeconds = 0.25;

    private const string HIToolbox = "/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private sealed class TapSession
    {
        public readonly MacGlobalHotkeys Owner;
        public readonly bool Consume;
        public readonly ManualResetEventSlim Started = new();
        // Keys whose down was swallowed, so that their matching up is swallowed as well.
        public readonly ConcurrentDictionary<ushort, byte> SwallowedDown = new();
        public volatile bool StopRequested;
        public IntPtr Tap;
        public IntPtr RunLoop;
        public Thread? Thread;

        public TapSession(MacGlobalHotkeys owner, bool consume)
        {
            Owner = owner;
            Consume = consume;
        }
    }

    private static readonly Dictionary<string, MacHotkeyAction> ActionIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["select-region"] = MacHotkeyAction.SelectRegion,
        ["retranslate"] = MacHotkeyAction.Retranslate,
        ["stop"] = MacHotkeyAction.Stop,
        ["toggle-overlay"] = MacHotkeyAction.ToggleOverlay,
        ["toggle-window"] = MacHotkeyAction.ToggleOverlay,
        ["pick-foreground"] = MacHotkeyAction.SelectForeground,
        ["select-foreground"] = MacHotkeyAction.SelectForeground,
        ["screen-read-region"] = MacHotkeyAction.ScreenReadRegion,
        ["screen-read-hide-frame"] = MacHotkeyAction.ScreenReadHideFrame,
    };

    private static readonly Dictionary<string, ushort> KeyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = 0, ["S"] = 1, ["D"] = 2, ["F"] = 3, ["H"] = 4, ["G"] = 5, ["Z"] = 6, ["X"] = 7,
        ["C"] = 8, ["V"] = 9, ["B"] = 11, ["Q"] = 12, ["W"] = 13, ["E"] = 14, ["R"] = 15,
        ["Y"] = 16, ["T"] = 17, ["O"] = 31, ["U"] = 32, ["I"] = 34, ["P"] = 35, ["L"] = 37,
        ["J"] = 38, ["K"] = 40, ["N"] = 45, ["M"] = 46,
        ["D1"] = 18, ["D2"] = 19, ["D3"] = 20, ["D4"] = 21, ["D5"] = 23, ["D6"] = 22, ["D7"] = 26,
        ["D8"] = 28, ["D9"] = 25, ["D0"] = 29,
        ["Space"] = 49, ["Return"] = 36, ["Enter"] = 36, ["Tab"] = 48, ["Escape"] = 53,
        ["Left"] = 123, ["Right"] = 124, ["Down"] = 125, ["Up"] = 126,
        ["F1"] = 122, ["F2"] = 120, ["F3"] = 99, ["F4"] = 118, ["F5"] = 96, ["F6"] = 97, ["F7"] = 98,
        ["F8"] = 100, ["F9"] = 101, ["F10"] = 109, ["F11"] = 103, ["F12"] = 111,
    };

    private readonly Action<Action> _postToUi;
    private readonly Action<string>? _log;
    private readonly Dictionary<string, (MacHotkeyBinding Binding, Action? Handler)> _byId = new(StringComparer.Ordinal);
    // Rebuilt on every change and published by reference; the event tap and the Carbon callback
    // read it without taking a lock.
    private volatile Dictionary<(ushort Code, ulong Flags), (MacHotkeyBinding Binding, Action? Handler)> _table = new();

    // Carbon RegisterEventHotKey registrations, one per (code, modifiers). Chords Carbon cannot
    // express or refuses are matched by the event tap instead (see SyncCarbon).
    private static int _nextCarbonId;
    private static int _liveTapThreads;
    private const uint CarbonSignature = 0x5447_5448; // 'TGTH'
    private const uint KEventClassKeyboard = 0x6B657962; // 'keyb'
    private const uint KEventHotKeyPressed = 5;          // kEventHotKeyPressed
    private const uint KEventParamDirectObject = 0x2D2D_2D2D; // '----'
    private const uint TypeEventHotKeyID = 0x686B6964;   // 'hkid'
    private const uint HotKeyExclusive = 1;              // kEventHotKeyExclusive (option)
    private const int NoErr = 0;
    private const int EventNotHandledErr = -9874;        // OSStatus eventNotHandledErr
    internal const int EventHotKeyExistsErr = -9878;     // OSStatus eventHotKeyExistsErr — the chord is already registered
    private const uint CarbonCmdKey = 1 << 8;            // cmdKey
    private const uint CarbonShiftKey = 1 << 9;          // shiftKey
    private const uint CarbonOptionKey = 1 << 11;        // optionKey
    private const uint CarbonControlKey = 1 << 12;       // controlKey
    private readonly Dictionary<(ushort Code, MacHotkeyModifiers Mods), (IntPtr Ref, uint Id)> _carbonRegs = new();
    // Last RegisterEventHotKey status of each chord Carbon refused.
    private readonly Dictionary<(ushort Code, MacHotkeyModifiers Mods), int> _carbonFailures = new();
    private IntPtr _carbonHandler;
    private GCHandle _carbonSelf;
    private volatile Dictionary<uint, (ushort Code, ulong Flags)> _carbonById = new();
    private volatile Dictionary<(ushort Code, ulong Flags), (MacHotkeyBinding Binding, Action? Handler)> _tapTable = new();
    private volatile TapSession? _session;
    private volatile bool _disposed;
    private volatile bool _consume;
    /// <summary>
    /// Setting TGT_HOTKEYS=tap, in any case, sends every chord through the event tap.
    /// </summary>
    private bool _useCarbon = !string.Equals(
        Environment.GetEnvironmentVariable("TGT_HOTKEYS"), "tap", StringComparison.OrdinalIgnoreCase);
    private volatile bool _tapIsActive;
    private volatile MacHotkeyState _state;
    private volatile string? _error;
    private bool _started;
    private long _seen, _matched, _fired, _autorepeatIgnored, _reenabled, _swallowed, _carbonFired;

    public MacGlobalHotkeys(Action<Action> postToUi, Action<string>? log = null)
    {
        _postToUi = postToUi;
        _log = log;
    }

    /// <summary>
    /// Once started, the state reads Running whenever no tap is needed, since Carbon alone then
    /// carries every chord. Otherwise it reflects the tap.
    /// </summary>
    public MacHotkeyState State => _started && !_disposed && !TapNeeded ? MacHotkeyState.Running : _state;

    /// <summary>
    /// The error is shown only when the state is not Running.
    /// </summary>
    public string? Error => State == MacHotkeyState.Running ? null : _error;

    /// <summary>Whether chords are registered through Carbon <c>RegisterEventHotKey</c>. When off
    /// (also the <c>TGT_HOTKEYS=tap</c> opt-out) every chord goes through the event tap.</summary>
    public bool UseCarbonHotKeys
    {
        get => _useCarbon;
        set
        {
            if (_useCarbon == value)
                return;
            _useCarbon = value;
            // Before Start the switch is only recorded. Start's sync applies it.
            if (_started && !_disposed)
                SyncMechanisms();
        }
    }

    /// <summary>The key event tap is needed: Carbon is off, or some bound chord is not held by Carbon.</summary>
    public bool TapNeeded => !_useCarbon || _tapTable.Count > 0;

    /// <summary>A key event tap is currently installed and running.</summary>
    public bool UsesEventTap => _session != null && _state == MacHotkeyState.Running;

    /// <summary>How many chords are currently registered through Carbon
    /// <c>RegisterEventHotKey</c>.</summary>
    public int CarbonRegisteredCount => _carbonRegs.Count;

    /// <summary>Ids of the bound chords handled by the event tap instead of Carbon, sorted ordinally;
    /// all bound ids when Carbon is off.</summary>
    public IReadOnlyList<string> TapFallbackIds =>
        _started && _useCarbon
            ? _tapTable.Values.Select(v => v.Binding.Id).OrderBy(x => x, StringComparer.Ordinal).ToList()
            : (_useCarbon ? (IReadOnlyList<string>)new List<string>() : _byId.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList());

    public string Mechanism =>
        !_started || _disposed ? "none" :
        _useCarbon ? (_tapTable.Count > 0 ? (_carbonRegs.Count > 0 ? "carbon+tap" : "tap") : "carbon") :
        "tap";

    public IReadOnlyList<MacHotkeyBinding> Bindings => _byId.Values.Select(x => x.Binding).ToList();

    /// <summary>Raised on the UI thread after any binding fired.</summary>
    public event Action<MacHotkeyBinding>? HotkeyFired;

    public event Action<MacHotkeyAction>? ActionFired;

    public string CountersLine =>
        $"[hotkey] state={State} bindings={_byId.Count} seen={Interlocked.Read(ref _seen)} " +
        $"matched={Interlocked.Read(ref _matched)} fired={Interlocked.Read(ref _fired)} " +
        $"autorepeat_ignored={Interlocked.Read(ref _autorepeatIgnored)} " +
        $"reenabled={Interlocked.Read(ref _reenabled)} " +
        $"mode={(_tapIsActive ? "consume" : "listen")} swallowed={Interlocked.Read(ref _swallowed)} " +
        $"mech={Mechanism} carbon={_carbonRegs.Count} carbon_fired={Interlocked.Read(ref _carbonFired)} " +
        $"tap_combos={(_started && _useCarbon ? _tapTable.Count : _byId.Count)}" +
        (Error is null ? string.Empty : " error=" + Error);

    /// <summary>Stops the event tap, releases every Carbon registration and failure record, then
    /// starts again with the same bindings.</summary>
    public MacHotkeyState Restart()
    {
        // The tap is stopped and Carbon released before the failure records are cleared and
        // _started reset. Start then rebuilds everything from _byId.
        StopThread();
        _state = MacHotkeyState.Stopped;
        _error = null;
        UnregisterAllCarbon();
        _carbonFailures.Clear();
        _started = false;
        return Start();
    }

    /// <summary>Swallow matched key-downs (and their releases) instead of only listening. Changing it
    /// while a tap runs restarts the tap, which reads the value once when it is created.</summary>
    public bool ConsumeMatchedKeys
    {
        get => _consume;
        set
        {
            if (_consume == value)
                return;
            _consume = value;
            // A change while a tap runs restarts it. With no tap the value is simply used by the
            // next session.
            if (_session != null)
                RestartTap();
        }
    }

    // ---- binding ---------------------------------------------------------------------------

    /// <summary>Stable ids of the actions.</summary>
    public static string IdFor(MacHotkeyAction action) => action switch
    {
        MacHotkeyAction.SelectRegion => "select-region",
        MacHotkeyAction.Retranslate => "retranslate",
        MacHotkeyAction.Stop => "stop",
        MacHotkeyAction.ToggleOverlay => "toggle-overlay",
        MacHotkeyAction.SelectForeground => "pick-foreground",
        MacHotkeyAction.ScreenReadRegion => "screen-read-region",
        MacHotkeyAction.ScreenReadHideFrame => "screen-read-hide-frame",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    /// <summary>Maps an id or alias (case-insensitive, trimmed) to its action.</summary>
    public static bool TryGetAction(string? id, out MacHotkeyAction action)
    {
        // The out value is a placeholder. It is meaningful only when the method returns true.
        action = MacHotkeyAction.SelectRegion;
        return id is not null && ActionIds.TryGetValue(id.Trim(), out action);
    }

    /// <summary>Binds a hotkey with the ⌃⌥ modifiers. An action alias is normalised to its stable id;
    /// a chord already held by another binding is taken over, and the previous holder is named in the
    /// log. An unknown key name is skipped with a log line.</summary>
    public bool Bind(string id, string label, string keyName, Action? handler)
        => Bind(id, label, keyName, MacHotkeyModifiers.ControlOption, handler);

    /// <inheritdoc cref="Bind(string, string, string, Action?)"/>
    public bool Bind(string id, string label, string keyName, MacHotkeyModifiers modifiers, Action? handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // An alias is stored under its stable id. For example, "toggle-window" is bound as
        // "toggle-overlay", so a later Unbind by either name finds it.
        MacHotkeyAction? known = TryGetAction(id, out var found) ? found : null;
        var action = known.HasValue ? IdFor(known.Value) : id;
        if (!string.Equals(action, id, StringComparison.Ordinal))
            _log?.Invoke($"[hotkey] {id} คือคีย์ลัด {action} — ผูกแทนที่ของเดิม");
        // The key name is trimmed and KeyCode left 0. BindCore resolves the code before anything
        // is stored.
        if (!BindCore(new MacHotkeyBinding(action, label, (keyName ?? string.Empty).Trim(), 0, modifiers) { Action = known }, handler, replaceExisting: true))
            return false;
        PublishTable();
        return true;
    }

    /// <summary>Removes a binding; unknown ids (after alias normalisation) no-op. Returns whether one was found.</summary>
    public bool Unbind(string id)
    {
        var action = TryGetAction(id, out var known) ? IdFor(known) : id;
        if (!_byId.Remove(action))
            return false;
        PublishTable();
        return true;
    }

    public void Clear()
    {
        _byId.Clear();
        PublishTable();
    }

    /// <summary>Binds every action from the settings. A chord already held by another action binding
    /// is left with its holder; any other holder is replaced. Returns the conflicts found in the settings.</summary>
    public IReadOnlyList<MacHotkeyConflict> BindSettings(HotkeySettings settings, Action<MacHotkeyAction>? handler = null)
    {
        // Drop the previous binding set first, so rebinding one key onto another's
        // combination moves the binding instead of tripping over a stale entry.
        foreach (var stale in _byId.Where(kv => kv.Key is not null).Select(kv => kv.Key).ToList())
            _byId.Remove(stale);
        var specs = SpecsFrom(settings);
        var conflicts = FindConflicts(settings).ToList();
        foreach (var spec in specs)
        {
            var action = spec.Action;
            var binding = new MacHotkeyBinding(spec.Id, spec.Label, spec.KeyName, 0, spec.Modifiers) { Action = action };
            // With no handler given, fire is null, and Fire raises ActionFired with the action
            // instead.
            Action? fire = handler is null ? null : () => handler(action);
            if (!TryGetKeyCode(binding.KeyName, out var code))
                continue;
            // _byId was emptied above, so the only possible holder is an earlier spec from this
            // same loop. The first action in spec order keeps the chord, as FindConflicts reports
            // with names[0].
            var holder = _byId.Values.FirstOrDefault(x => x.Binding.KeyCode == code && x.Binding.Modifiers == binding.Modifiers);
            if (holder.Binding is { Action: not null })
                _log?.Invoke($"[hotkey] {binding.Display} ถูกใช้โดย {holder.Binding.Id} อยู่แล้ว — ไม่ผูก {binding.Id}");
            else
            {
                if (holder.Binding is not null)
                {
                    _log?.Invoke($"[hotkey] {binding.Display} ของ {holder.Binding.Id} ถูกแทนด้วยคีย์ลัดจากการตั้งค่า {binding.Id}");
                    _byId.Remove(holder.Binding.Id);
                }
                _byId[binding.Id] = (binding with { KeyCode = code }, fire);
            }
        }
        PublishTable();
        foreach (var conflict in conflicts)
            _log?.Invoke($"[hotkey] conflict {conflict.Kind} {conflict.Combo}: {conflict.Message}");
        _log?.Invoke("[hotkey] bound settings: " + string.Join(" · ", specs.Select(s => $"{s.Display}={s.Id}")));
        return conflicts;
    }

    /// <inheritdoc cref="BindSettings"/>
    public IReadOnlyList<MacHotkeyConflict> Rebind(HotkeySettings settings, Action<MacHotkeyAction>? handler = null)
        => BindSettings(settings, handler);

    private bool BindCore(MacHotkeyBinding binding, Action? handler, bool replaceExisting)
    {
        if (!TryGetKeyCode(binding.KeyName, out var code))
        {
            _log?.Invoke($"[hotkey] ไม่รู้จักปุ่ม \"{binding.KeyName}\" ของคีย์ลัด {binding.Id} — ข้ามไป");
            return false;
        }
        binding = binding with { KeyCode = code };
        // A holder with the same id is excluded, so rebinding an id to its own chord is not a
        // clash. The dictionary assignment below replaces it.
        var holder = _byId.Values.FirstOrDefault(x => x.Binding.KeyCode == code && x.Binding.Modifiers == binding.Modifiers && x.Binding.Id != binding.Id);
        if (holder.Binding is not null)
        {
            if (!replaceExisting)
            {
                _log?.Invoke($"[hotkey] {binding.Display} ถูกใช้โดย {holder.Binding.Id} อยู่แล้ว — ไม่ผูก {binding.Id}");
                return false;
            }
            _log?.Invoke($"[hotkey] {binding.Display} ถูกใช้โดย {holder.Binding.Id} อยู่แล้ว — {binding.Id} ทับของเดิม");
            _byId.Remove(holder.Binding.Id);
        }
        _byId[binding.Id] = (binding, handler);
        return true;
    }

    /// <summary>Rebuilds the key → binding table, publishes it by reference and re-syncs the
    /// Carbon registrations and the event tap.</summary>
    private void PublishTable()
    {
        var next = new Dictionary<(ushort, ulong), (MacHotkeyBinding, Action?)>();
        foreach (var (binding, handler) in _byId.Values)
            next[(binding.KeyCode, ToCgFlags(binding.Modifiers))] = (binding, handler);
        _table = next;
        SyncMechanisms();
    }

    /// <summary>Test seam: runs the dispatcher step of a key-down (lookup by code + modifiers, count
    /// matched, fire) without a CGEvent. Unknown key names return false.</summary>
    internal bool DispatchForTest(string keyName, MacHotkeyModifiers modifiers)
    {
        if (!TryGetKeyCode(keyName, out var code))
            return false;
        var key = (code, ToCgFlags(modifiers));
        // Same lookup, same key shape as the live dispatcher (_table is keyed by code+flags).
        if (!_table.TryGetValue(key, out var hit))
            return false;
        Interlocked.Increment(ref _matched);
        Fire(hit.Binding, hit.Handler);
        return true;
    }

    /// <summary>The binding specs for every action in the settings.</summary>
    public static IReadOnlyList<MacHotkeySpec> SpecsFrom(HotkeySettings settings)
    {
        // A key name that cannot be resolved falls back to the shipped default.
        var s = settings ?? new HotkeySettings();
        var defaults = new HotkeySettings();
        return
        [
            Spec(MacHotkeyAction.SelectRegion, "เลือกพื้นที่แปล / Quick Translate", s.SelectRegion, defaults.SelectRegion, MacHotkeyModifiers.ControlOption),
            Spec(MacHotkeyAction.Retranslate, "แปลกรอบเดิมอีกครั้ง", s.Retranslate, defaults.Retranslate, MacHotkeyModifiers.ControlOption),
            Spec(MacHotkeyAction.Stop, "หยุดการแปล", s.Stop, defaults.Stop, MacHotkeyModifiers.ControlOption),
            Spec(MacHotkeyAction.ToggleOverlay, "ซ่อน/แสดง Overlay", s.ToggleOverlay, defaults.ToggleOverlay, MacHotkeyModifiers.ControlOption),
            Spec(MacHotkeyAction.SelectForeground, "เลือกหน้าต่างที่ใช้งานอยู่ (Foreground)", s.PickForeground, defaults.PickForeground, MacHotkeyModifiers.ControlOption),
            Spec(MacHotkeyAction.ScreenReadRegion, "เลือกกรอบอ่านอัตโนมัติ (กดซ้ำเพื่อหยุด)", s.ScreenReadRegion, defaults.ScreenReadRegion, MacHotkeyModifiers.ControlOptionShift),
            Spec(MacHotkeyAction.ScreenReadHideFrame, "ซ่อน/แสดงกรอบอ่านอัตโนมัติ", s.ScreenReadHideFrame, defaults.ScreenReadHideFrame, MacHotkeyModifiers.ControlOptionShift),
        ];
    }

    private static MacHotkeySpec Spec(MacHotkeyAction action, string label, string key, string defaultKey, MacHotkeyModifiers mods)
    {
        var name = (key ?? string.Empty).Trim();
        // An unresolved name falls back to the default key. For example, a setting of "?" binds
        // the action's default key, and FindConflicts reports it as UnknownKey.
        return new MacHotkeySpec(action, IdFor(action), label, TryGetKeyCode(name, out _) ? name : defaultKey, mods, defaultKey);
    }

    /// <summary>Unknown key names and chords used by more than one action in the settings.</summary>
    public static IReadOnlyList<MacHotkeyConflict> FindConflicts(HotkeySettings settings)
    {
        var s = settings ?? new HotkeySettings();
        var conflicts = new List<MacHotkeyConflict>();
        var ids = new[]
        {
            ("select-region", s.SelectRegion), ("retranslate", s.Retranslate), ("stop", s.Stop),
            ("toggle-overlay", s.ToggleOverlay), ("pick-foreground", s.PickForeground),
            ("screen-read-region", s.ScreenReadRegion), ("screen-read-hide-frame", s.ScreenReadHideFrame),
        };
        var specs = SpecsFrom(settings);
        foreach (var (id, key) in ids)
        {
            if (!TryGetKeyCode((key ?? string.Empty).Trim(), out _))
            {
                var spec = specs.First(x => x.Id == id);
                conflicts.Add(new MacHotkeyConflict(MacHotkeyConflictKind.UnknownKey, spec.Display, [id],
                    $"ไม่รู้จักปุ่ม \"{key}\" — ใช้ {spec.Display} แทน"));
            }
        }
        foreach (var group in specs.GroupBy(x => (KeyCodeOrMax(x.KeyName), x.Modifiers)).Where(g => g.Count() > 1))
        {
            var names = group.Select(x => x.Id).ToList();
            conflicts.Add(new MacHotkeyConflict(MacHotkeyConflictKind.Duplicate, group.First().Display, names,
                $"ปุ่ม {group.First().Display} ถูกใช้ซ้ำมากกว่าหนึ่งคำสั่ง ({string.Join(", ", names)}) — ใช้ได้เฉพาะ {names[0]}"));
        }
        return conflicts;
    }

    private static int KeyCodeOrMax(string name) => TryGetKeyCode(name, out var code) ? code : int.MaxValue;

    // ---- normalization ----------------------------------------------------------------------

    /// <summary>Resolves a key name (case-insensitive, trimmed) to its macOS virtual keycode. A single
    /// digit is read as the matching <c>D0</c>..<c>D9</c> key.</summary>
    public static bool TryGetKeyCode(string? keyName, out ushort code)
    {
        code = 0;
        if (string.IsNullOrWhiteSpace(keyName))
            return false;
        var trimmed = keyName.Trim();
        // A bare digit maps to its D-name. For example, "5" becomes "D5", keycode 23.
        if (trimmed.Length == 1 && char.IsDigit(trimmed[0]))
            trimmed = "D" + trimmed;
        return KeyCodes.TryGetValue(trimmed, out code);
    }

    /// <summary>Display string such as “⌃⌥B” for logs/errors.</summary>
    public static string DisplayFor(MacHotkeyModifiers modifiers, string keyName)
    {
        var mods = (modifiers.HasFlag(MacHotkeyModifiers.Control) ? "⌃" : string.Empty)
                 + (modifiers.HasFlag(MacHotkeyModifiers.Option) ? "⌥" : string.Empty)
                 + (modifiers.HasFlag(MacHotkeyModifiers.Shift) ? "⇧" : string.Empty)
                 + (modifiers.HasFlag(MacHotkeyModifiers.Command) ? "⌘" : string.Empty);
        // This reverses the digit mapping for display. For example, ControlOption with "D5" shows
        // as "⌃⌥5".
        var key = keyName.Length == 2 && keyName[0] == 'D' && char.IsDigit(keyName[1]) ? keyName[1].ToString() : keyName;
        return mods + key;
    }

    /// <summary>
    /// Example: ControlOption gives (1&lt;&lt;18)|(1&lt;&lt;19) = 0xC0000. Tap and table lookups
    /// must use this same form.
    /// </summary>
    private static ulong ToCgFlags(MacHotkeyModifiers m) =>
        (m.HasFlag(MacHotkeyModifiers.Shift) ? FlagShift : 0)
        | (m.HasFlag(MacHotkeyModifiers.Control) ? FlagControl : 0)
        | (m.HasFlag(MacHotkeyModifiers.Option) ? FlagAlternate : 0)
        | (m.HasFlag(MacHotkeyModifiers.Command) ? FlagCommand : 0);

    // ---- tap thread ------------------------------------------------------------------------

    /// <summary>Starts the hotkeys: registers Carbon chords and installs the event tap only when a
    /// chord needs it. Returns the resulting state.</summary>
    public MacHotkeyState Start()
    {
        if (_disposed)
            return State;
        if (_started)
            return State;
        _started = true;
        _error = null;
        SyncMechanisms();
        if (_session == null)
            _log?.Invoke(CountersLine);
        return State;
    }

    private MacHotkeyState StartTap()
    {
        if (_disposed || _session != null)
            return _state;
        // Consume is copied into the session once. A later change to ConsumeMatchedKeys therefore
        // needs RestartTap.
        var session = new TapSession(this, _consume);
        _session = session;
        _state = MacHotkeyState.Stopped;
        _error = null;
        session.Thread = new Thread(() => Run(session)) { IsBackground = true, Name = "mac-global-hotkeys" };
        session.Thread.Start();
        // Start blocks for at most 3 s waiting for the tap thread to report. With no report the
        // state becomes Failed, though the session stays installed.
        if (!session.Started.Wait(TimeSpan.FromSeconds(3)))
        {
            _state = MacHotkeyState.Failed;
            _error = "event tap ไม่ตอบกลับภายใน 3 วินาที";
        }
        // Consume mode counts as active only when the tap actually runs. A failed tap reports
        // listen in the counters line.
        _tapIsActive = session.Consume && _state == MacHotkeyState.Running;
        _log?.Invoke(CountersLine);
        return _state;
    }

    /// <summary>The tap thread: installs the key event tap on its own run loop, reports the state
    /// once, then runs the loop in short slices until the session is stopped.</summary>
    private unsafe void Run(TapSession session)
    {
        Interlocked.Increment(ref _liveTapThreads);
        GCHandle handle = GCHandle.Alloc(session);
        IntPtr tap = IntPtr.Zero, source = IntPtr.Zero, runLoop = IntPtr.Zero, mode = IntPtr.Zero;
        try
        {
            tap = CGEventTapCreate(SessionEventTap, HeadInsertEventTap, session.Consume ? ActiveFilter : ListenOnly,
                (1uL << (int)EventKeyDown) | (1uL << (int)EventKeyUp),
                (IntPtr)(delegate* unmanaged<IntPtr, uint, IntPtr, IntPtr, IntPtr>)&OnEvent, GCHandle.ToIntPtr(handle));
            if (tap == IntPtr.Zero)
            {
                // macOS refuses the tap without Accessibility; with it, the refusal is a failure.
                SetStateFrom(session, MacPermissions.AccessibilityState() == MacPermissionState.Granted
                    ? MacHotkeyState.Failed : MacHotkeyState.PermissionMissing);
                return;
            }
            session.Tap = tap;
            source = CFMachPortCreateRunLoopSource(IntPtr.Zero, tap, IntPtr.Zero);
            runLoop = CFRunLoopGetCurrent();
            mode = MacObjc.GlobalObject("kCFRunLoopDefaultMode");
            lock (session)
            {
                if (session.StopRequested) return;
                session.RunLoop = CFRetain(runLoop);
            }
            CFRunLoopAddSource(runLoop, source, mode);
            CGEventTapEnable(tap, true);
            SetStateFrom(session, MacHotkeyState.Running);
            while (!session.StopRequested)
            {
                if (CFRunLoopRunInMode(mode, RunLoopSliceSeconds, 0) == RunLoopRunFinished)
                    Thread.Sleep(TimeSpan.FromSeconds(RunLoopSliceSeconds));
            }
        }
        catch (Exception ex)
        {
            SetStateFrom(session, MacHotkeyState.Failed, "event tap ใช้ไม่ได้: " + ex.Message);
        }
        finally
        {
            try
            {
                if (tap != IntPtr.Zero)
                {
                    CGEventTapEnable(tap, false);
                    if (source != IntPtr.Zero) CFRunLoopRemoveSource(runLoop, source, mode);
                    CFMachPortInvalidate(tap);
                    if (source != IntPtr.Zero) CFRelease(source);
                    CFRelease(tap);
                }
            }
            catch { /* the native side is already gone */ }
            handle.Free();
            Interlocked.Decrement(ref _liveTapThreads);
        }
    }

    /// <summary>Installs the Carbon hot-key pressed handler once; false when Carbon refuses it.</summary>
    private unsafe bool EnsureCarbonHandler()
    {
        if (_carbonHandler != IntPtr.Zero)
            return true;
        try
        {
            if (!_carbonSelf.IsAllocated)
                _carbonSelf = GCHandle.Alloc(this);
            var spec = new EventTypeSpec { EventClass = KEventClassKeyboard, EventKind = KEventHotKeyPressed };
            int status = InstallEventHandler(GetEventDispatcherTarget(),
                (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, int>)&OnCarbonHotKey, 1, &spec,
                GCHandle.ToIntPtr(_carbonSelf), out _carbonHandler);
            if (status == NoErr && _carbonHandler != IntPtr.Zero)
                return true;
            _log?.Invoke($"[hotkey] InstallEventHandler status={status} — every binding uses the event tap");
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[hotkey] InstallEventHandler threw {ex.GetType().Name}: {ex.Message}");
        }
        RemoveCarbonHandler();
        return false;
    }

    /// <summary>Stops the event tap and starts it again when it is still needed.</summary>
    private void RestartTap()
    {
        StopThread();
        _state = MacHotkeyState.Stopped;
        _error = null;
        if (!_disposed && (!_started || TapNeeded))
            StartTap();
    }

    /// <summary>Keeps the Carbon registrations in step with the bound set, starts the event tap when a
    /// chord needs it and stops it once every chord is held by Carbon. Before <see cref="Start"/> the
    /// whole table is the tap table.</summary>
    private void SyncMechanisms()
    {
        if (!_started || _disposed)
        {
            // Before Start, or after Dispose, no Carbon registration exists, so the tap table is
            // the whole table.
            _tapTable = _table;
            return;
        }
        SyncCarbon();
        // Once any chord falls back, or Carbon is off, the tap is started. When Carbon holds
        // everything, a running tap is stopped.
        if (TapNeeded)
        {
            if (_session == null)
                StartTap();
        }
        else if (_session != null)
        {
            StopThread();
            _state = MacHotkeyState.Stopped;
            _log?.Invoke("[hotkey] event tap stopped — every binding is held by Carbon RegisterEventHotKey");
        }
    }

    /// <summary>False for chords whose modifiers are exactly ⌥ or ⌃⌥; those stay on the event tap.</summary>
    internal static bool CarbonCanExpress(MacHotkeyModifiers mods) =>
        (mods & ~MacHotkeyModifiers.Control) != MacHotkeyModifiers.Option;

    /// <summary>
    /// Example: ControlOption gives (1&lt;&lt;12)|(1&lt;&lt;11) = 0x1800 in Carbon's modifier bits.
    /// </summary>
    private static uint ToCarbonMods(MacHotkeyModifiers m) =>
        (m.HasFlag(MacHotkeyModifiers.Command) ? CarbonCmdKey : 0)
        | (m.HasFlag(MacHotkeyModifiers.Shift) ? CarbonShiftKey : 0)
        | (m.HasFlag(MacHotkeyModifiers.Option) ? CarbonOptionKey : 0)
        | (m.HasFlag(MacHotkeyModifiers.Control) ? CarbonControlKey : 0);

    private static bool IsMainThread()
    {
        try
        {
            return OperatingSystem.IsMacOS() && pthread_main_np() != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Registers the Carbon-expressible chords (main thread only), unregisters those no longer
    /// wanted and rebuilds the tap table from the chords Carbon does not hold.</summary>
    private void SyncCarbon()
    {
        var want = new Dictionary<(ushort Code, MacHotkeyModifiers Mods), MacHotkeyBinding>();
        // Carbon registration runs only on the main thread. Called from anywhere else, every chord
        // is left for the tap table.
        var canRegister = _useCarbon && IsMainThread();
        if (_useCarbon && !canRegister)
            _log?.Invoke("[hotkey] Carbon RegisterEventHotKey skipped: not on the main thread — every binding uses the event tap");
        if (canRegister)
        {
            foreach (var (binding, _) in _byId.Values)
            {
                if (CarbonCanExpress(binding.Modifiers))
                    want[(binding.KeyCode, binding.Modifiers)] = binding;
            }
        }
        // Registrations no longer wanted are released before new ones are made. When Carbon cannot
        // be used, want is empty, so every registration goes.
        foreach (var key in _carbonRegs.Keys.Where(k => !want.ContainsKey(k)).ToList())
        {
            try { UnregisterEventHotKey(_carbonRegs[key].Ref); } catch { }
            _carbonRegs.Remove(key);
        }
        // Without an installed handler a registration could never fire. Nothing new is registered
        // then, and every remaining chord falls to the tap.
        if (want.Count > 0 && !EnsureCarbonHandler())
            want.Clear();
        var added = new List<string>();
        var refused = new List<string>();
        foreach (var (key, binding) in want)
        {
            // Chords already registered are kept with their existing id, so repeated syncs do not
            // re-register them.
            if (_carbonRegs.ContainsKey(key))
                continue;
            var id = (uint)Interlocked.Increment(ref _nextCarbonId);
            int status;
            IntPtr hotKeyRef;
            try
            {
                status = RegisterEventHotKey(key.Code, ToCarbonMods(key.Mods),
                    new EventHotKeyID { Signature = CarbonSignature, Id = id },
                    GetEventDispatcherTarget(), HotKeyExclusive, out hotKeyRef);
            }
            catch (Exception ex)
            {
                // int.MinValue marks a thrown call in the failure record, apart from any real
                // OSStatus.
                status = int.MinValue;
                hotKeyRef = IntPtr.Zero;
                _log?.Invoke($"[hotkey] RegisterEventHotKey {binding.Display} threw {ex.GetType().Name}: {ex.Message}");
            }
            // Both a zero status and a non-null ref are required. Anything else is recorded as a
            // refusal and the chord stays on the tap.
            if (status == NoErr && hotKeyRef != IntPtr.Zero)
            {
                _carbonRegs[key] = (hotKeyRef, id);
                _carbonFailures.Remove(key);
                added.Add(binding.Display + "=" + binding.Id);
            }
            else
            {
                _carbonFailures[key] = status;
                refused.Add($"{binding.Display}={binding.Id} status={status}{(status == EventHotKeyExistsErr ? " (another app holds it)" : string.Empty)}");
            }
        }
        // The id lookup is rebuilt and published whole for the Carbon callback, which reads it
        // without a lock.
        _carbonById = _carbonRegs.ToDictionary(kv => kv.Value.Id, kv => (kv.Key.Code, ToCgFlags(kv.Key.Mods)));
        var carbonKeys = new HashSet<(ushort, ulong)>(_carbonById.Values);
        var tapTable = new Dictionary<(ushort Code, ulong Flags), (MacHotkeyBinding Binding, Action? Handler)>();
        // The tap table holds exactly the bound chords Carbon does not hold, so no chord fires
        // through both paths.
        foreach (var (key, entry) in _table)
        {
            if (!carbonKeys.Contains(key))
                tapTable[key] = entry;
        }
        _tapTable = tapTable;
        // With no registrations left, the handler and its GCHandle are released.
        if (_carbonRegs.Count == 0)
            RemoveCarbonHandler();
        if (added.Count > 0 || refused.Count > 0)
        {
            _log?.Invoke($"[hotkey] carbon RegisterEventHotKey registered={_carbonRegs.Count}"
                + (added.Count > 0 ? " new=[" + string.Join(" ", added) + "]" : string.Empty)
                + (refused.Count > 0 ? " refused=[" + string.Join(" ", refused) + "]" : string.Empty)
                + " tap_fallback=["
                + string.Join(" ", tapTable.Values.Select(v => v.Binding.Display + "=" + v.Binding.Id))
                + "]");
        }
    }

    private void RemoveCarbonHandler()
    {
        if (_carbonHandler != IntPtr.Zero)
        {
            try { RemoveEventHandler(_carbonHandler); } catch { }
            _carbonHandler = IntPtr.Zero;
        }
        if (_carbonSelf.IsAllocated)
            _carbonSelf.Free();
    }

    // Non-zero on the process's main thread.
    [DllImport("/usr/lib/libSystem.B.dylib")]
    private static extern int pthread_main_np();

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern int RegisterEventHotKey(uint keyCode, uint modifiers, EventHotKeyID id,
        IntPtr target, uint options, out IntPtr hotKeyRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern int UnregisterEventHotKey(IntPtr hotKeyRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern IntPtr GetEventDispatcherTarget();

    private struct EventHotKeyID
    {
        public uint Signature;
        public uint Id;
    }

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern unsafe int InstallEventHandler(IntPtr target,
        IntPtr handler, nuint numTypes, EventTypeSpec* list, IntPtr userData, out IntPtr handlerRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern int RemoveEventHandler(IntPtr handlerRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern unsafe int GetEventParameter(IntPtr evt, uint name, uint desiredType,
        IntPtr actualType, nuint bufferSize, IntPtr actualSize, void* data);

    // Used by SimulateCarbonPressForTest to build a synthetic hot-key event.
    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern int CreateEvent(IntPtr allocator, uint classId, uint kind,
        double when, uint attributes, out IntPtr evt);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern unsafe int SetEventParameter(IntPtr evt, uint name, uint type,
        nuint size, void* data);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern int SendEventToEventTarget(IntPtr evt, IntPtr target);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern int PostEventToQueue(IntPtr queue, IntPtr evt, short priority);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern IntPtr GetMainEventQueue();

    [DllImport("/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox")]
    private static extern void ReleaseEvent(IntPtr evt);

    [DllImport(CoreGraphics)]
    private static extern IntPtr CGEventTapCreate(uint tap, uint place, uint options, ulong eventsOfInterest,
        IntPtr callback, IntPtr userInfo);

    [DllImport(CoreGraphics)]
    private static extern void CGEventTapEnable(IntPtr tap, [MarshalAs(UnmanagedType.I1)] bool enable);

    [DllImport(CoreGraphics)]
    private static extern long CGEventGetIntegerValueField(IntPtr handle, int field);

    [DllImport(CoreGraphics)]
    private static extern ulong CGEventGetFlags(IntPtr handle);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFMachPortCreateRunLoopSource(IntPtr allocator, IntPtr port, IntPtr order);

    [DllImport(CoreFoundation)]
    private static extern void CFMachPortInvalidate(IntPtr port);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFRunLoopGetCurrent();

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopAddSource(IntPtr runLoop, IntPtr source, IntPtr mode);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopRemoveSource(IntPtr runLoop, IntPtr source, IntPtr mode);

    [DllImport(CoreFoundation)]
    private static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, byte returnAfterSourceHandled);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopStop(IntPtr runLoop);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopWakeUp(IntPtr runLoop);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFRetain(IntPtr obj);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr obj);

    private struct EventTypeSpec
    {
        public uint EventClass;
        public uint EventKind;
    }

    private void UnregisterAllCarbon()
    {
        if (_carbonRegs.Count == 0 && _carbonHandler == IntPtr.Zero)
            return;
        // Carbon registrations are released on the main thread; off the main thread the
        // bookkeeping is cleared at once and the release is posted to the UI thread.
        if (!IsMainThread())
        {
            // The refs, handler and GCHandle are copied before the fields are cleared, so the
            // posted release still has them while this instance can register afresh.
            var regs = _carbonRegs.Values.Select(v => v.Ref).ToList();
            var handler = _carbonHandler;
            var self = _carbonSelf;
            _carbonRegs.Clear();
            _carbonHandler = IntPtr.Zero;
            _carbonSelf = default;
            _carbonById = new();
            try { _postToUi(() => {
                foreach (var r in regs) { try { UnregisterEventHotKey(r); } catch { } }
                if (handler != IntPtr.Zero) { try { RemoveEventHandler(handler); } catch { } }
                // The GCHandle is freed only after RemoveEventHandler on the UI thread, so the
                // handler never sees a freed handle.
                if (self.IsAllocated) self.Free();
            }); } catch { }
            return;
        }
        foreach (var (_, info) in _carbonRegs)
        {
            var refHandle = info.Ref;
            try { UnregisterEventHotKey(refHandle); } catch { }
        }
        _carbonRegs.Clear();
        _carbonById = new();
        RemoveCarbonHandler();
    }

    // Carbon hot-key pressed handler: looks the chord up by its registration id and fires the
    // binding on the UI thread.
    [UnmanagedCallersOnly]
    private static unsafe int OnCarbonHotKey(IntPtr callRef, IntPtr evt, IntPtr userData)
    {
        try
        {
            // userData is the GCHandle of this instance. A missing or disposed target returns
            // eventNotHandledErr, so Carbon passes the event on.
            if (userData == IntPtr.Zero || GCHandle.FromIntPtr(userData).Target is not MacGlobalHotkeys self || self._disposed)
                return EventNotHandledErr;
            EventHotKeyID hk;
            if (GetEventParameter(evt, KEventParamDirectObject, TypeEventHotKeyID, IntPtr.Zero,
                    (nuint)sizeof(EventHotKeyID), IntPtr.Zero, &hk) != NoErr
                || hk.Signature != CarbonSignature)
                return EventNotHandledErr;
            if (!self._carbonById.TryGetValue(hk.Id, out var key))
                return EventNotHandledErr;
            // The registration can outlive its binding until the next sync. The press is reported
            // as handled so it goes no further, but nothing fires.
            if (!self._table.TryGetValue(key, out var hit))
                return NoErr; // binding gone — handled, just stale
            Interlocked.Increment(ref self._matched);
            Interlocked.Increment(ref self._carbonFired);
            var binding = hit.Binding;
            var handler = hit.Handler;
            // Carbon delivers on the main thread, but firing still goes through the UI post, the
            // same as the tap path.
            self._postToUi(() => self.Fire(binding, handler));
            return NoErr;
        }
        catch
        {
            return EventNotHandledErr;
        }
    }

    /// <summary>Test seam: <c>NoErr</c> when the chord is registered with Carbon, the last failure
    /// status when Carbon refused it, otherwise null.</summary>
    internal int? CarbonStatusForTest(string keyName, MacHotkeyModifiers mods)
    {
        if (!TryGetKeyCode(keyName, out var code))
            return null;
        if (_carbonRegs.ContainsKey((code, mods)))
            return NoErr;
        return _carbonFailures.TryGetValue((code, mods), out var status) ? status : null;
    }

    /// <summary>Test seam: builds a synthetic Carbon hot-key pressed event for a registered chord and
    /// either posts it to the main event queue or sends it straight to the event dispatcher.</summary>
    internal unsafe bool SimulateCarbonPressForTest(string keyName, MacHotkeyModifiers mods, bool viaMainQueue)
    {
        if (!TryGetKeyCode(keyName, out var code))
            return false;
        if (!_carbonRegs.TryGetValue((code, mods), out var reg))
            return false;
        if (CreateEvent(IntPtr.Zero, KEventClassKeyboard, KEventHotKeyPressed, 0, 0, out var evt) != NoErr
            || evt == IntPtr.Zero)
            return false;
        try
        {
            var id = new EventHotKeyID { Signature = CarbonSignature, Id = reg.Id };
            if (SetEventParameter(evt, KEventParamDirectObject, TypeEventHotKeyID,
                    (nuint)sizeof(EventHotKeyID), &id) != NoErr)
                return false;
            return viaMainQueue
                ? PostEventToQueue(GetMainEventQueue(), evt, 1) == NoErr
                : SendEventToEventTarget(evt, GetEventDispatcherTarget()) == NoErr;
        }
        finally { ReleaseEvent(evt); }
    }

    internal static int LiveTapThreads => Volatile.Read(ref _liveTapThreads);

    private void SetStateFrom(TapSession session, MacHotkeyState state, string? error = null)
    {
        // A session that was stopped or replaced may still report late. Its state is dropped so it
        // cannot overwrite the current one.
        if (!ReferenceEquals(_session, session))
            return;
        _error = error ?? state switch
        {
            MacHotkeyState.PermissionMissing => "ยังไม่ได้อนุญาต Accessibility",
            MacHotkeyState.Failed => "macOS ปฏิเสธ event tap ทั้งที่อนุญาต Accessibility แล้ว",
            _ => null,
        };
        _state = state;
        // This releases the Wait in StartTap. It is set on every reported state, failures
        // included.
        session.Started.Set();
    }

    // Event-tap callback. Returning IntPtr.Zero swallows the event.
    [UnmanagedCallersOnly]
    private static IntPtr OnEvent(IntPtr proxy, uint type, IntPtr handle, IntPtr userInfo)
    {
        try
        {
            // userInfo is the GCHandle of the session. A handle with no live session target lets
            // the event pass untouched.
            if (userInfo == IntPtr.Zero || GCHandle.FromIntPtr(userInfo).Target is not TapSession session)
                return handle;
            var self = session.Owner;
            // A stopping session or a disposed owner passes every event through, so nothing is
            // swallowed while the tap winds down.
            if (self._disposed || session.StopRequested)
                return handle;
            // macOS disables a tap whose callback is too slow or when user input turns it off.
            // Re-enabling it here at once keeps the hotkeys alive. The count shows up as reenabled
            // in the counters line.
            if (type is EventTapDisabledByTimeout or EventTapDisabledByUserInput)
            {
                Interlocked.Increment(ref self._reenabled);
                CGEventTapEnable(session.Tap, true);
                return handle;
            }
            var consume = session.Consume;
            var code = (ushort)CGEventGetIntegerValueField(handle, FieldKeycode);
            if (type == EventKeyUp)
            {
                // Only releases whose key-down was swallowed are swallowed too. Removing the entry
                // here keeps the set from growing and lets later unmatched presses of the same key
                // through.
                if (consume && session.SwallowedDown.TryRemove(code, out _))
                {
                    Interlocked.Increment(ref self._swallowed);
                    return IntPtr.Zero;
                }
                return handle;
            }
            if (type != EventKeyDown)
                return handle;
            Interlocked.Increment(ref self._seen);
            // Only Shift, Control, Option and Command count, so Caps Lock, Fn and device bits do
            // not stop a match. For example, ⌃⌥ plus Caps Lock still looks up flags 0xC0000.
            var flags = CGEventGetFlags(handle) & ModifierMask;
            var found = self._tapTable.TryGetValue((code, flags), out var hit);
            // A held chord sends repeated key-downs. They never fire again, but in consume mode
            // they are still swallowed when matched, so the app underneath never sees repeats of a
            // down it never received.
            if (CGEventGetIntegerValueField(handle, FieldAutorepeat) != 0)
            {
                Interlocked.Increment(ref self._autorepeatIgnored);
                if (consume && found)
                {
                    Interlocked.Increment(ref self._swallowed);
                    return IntPtr.Zero;
                }
                return handle;
            }
            if (!found)
                return handle;
            Interlocked.Increment(ref self._matched);
            var binding = hit.Binding;
            var handler = hit.Handler;
            // The handler is posted to the UI thread, not run here, so the tap callback returns at
            // once and the tap is not disabled by timeout.
            self._postToUi(() => self.Fire(binding, handler));
            if (consume)
            {
                // The key is recorded before the down is swallowed, so its release is swallowed as
                // well. The value is unused; the dictionary serves as a concurrent set.
                session.SwallowedDown[code] = 1;
                Interlocked.Increment(ref self._swallowed);
                return IntPtr.Zero;
            }
        }
        catch
        {
        }
        return handle;
    }

    private void Fire(MacHotkeyBinding binding, Action? handler)
    {
        // A Fire posted before Dispose may arrive afterwards. It is dropped here without counting.
        if (_disposed)
            return;
        Interlocked.Increment(ref _fired);
        _log?.Invoke("[hotkey] " + binding.Display + " -> " + binding.Id);
        // A handler takes precedence. ActionFired is raised only for bindings bound without one,
        // such as from BindSettings with a null handler.
        if (handler != null)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                _log?.Invoke("[hotkey] " + binding.Id + " ล้มเหลว: " + ex.Message);
            }
        }
        else if (binding.Action is { } action)
        {
            try
            {
                ActionFired?.Invoke(action);
            }
            catch (Exception ex)
            {
                _log?.Invoke("[hotkey] " + binding.Id + " ActionFired ล้มเหลว: " + ex.Message);
            }
        }
        // HotkeyFired is raised in every case. Each callback is wrapped so that one throwing
        // subscriber is logged and does not stop the rest.
        try
        {
            HotkeyFired?.Invoke(binding);
        }
        catch (Exception ex)
        {
            _log?.Invoke("[hotkey] " + binding.Id + " HotkeyFired ล้มเหลว: " + ex.Message);
        }
    }

    private void StopThread()
    {
        var session = _session;
        // _session is cleared before anything else, so any late SetStateFrom from the old thread
        // is ignored.
        _session = null;
        _tapIsActive = false;
        if (session == null)
            return;
        IntPtr runLoop;
        // RunLoop is taken and zeroed under the session lock, so the run loop reference is stopped
        // and released only once.
        lock (session)
        {
            session.StopRequested = true;
            runLoop = session.RunLoop;
            session.RunLoop = IntPtr.Zero;
        }
        if (runLoop != IntPtr.Zero)
        {
            // Stop ends the current CFRunLoopRunInMode call, and WakeUp makes sure a sleeping loop
            // notices. The loop runs in slices of RunLoopSliceSeconds and also checks
            // StopRequested.
            CFRunLoopStop(runLoop);
            CFRunLoopWakeUp(runLoop);
            CFRelease(runLoop);
        }
        var thread = session.Thread;
        // The thread never joins itself. The join is bounded at 2 s, and a thread that is still
        // running is only logged.
        if (thread != null && thread != Thread.CurrentThread && !thread.Join(TimeSpan.FromSeconds(2)))
            _log?.Invoke("[hotkey] event-tap thread did not stop within 2 s");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // _disposed is set before teardown, so tap callbacks, Carbon callbacks and posted Fire
        // calls that are still pending do nothing.
        _disposed = true;
        StopThread();
        UnregisterAllCarbon();
        _started = false;
    }
}
