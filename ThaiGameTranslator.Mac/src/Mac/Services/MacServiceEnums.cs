/*
 * Enums shared by the Mac services: capability and permission states, hotkey actions, conflict
 * kinds, modifiers and runner state, and the mascot's mode, state and trigger.
 */
using System;

namespace ThaiGameTranslator.Mac.Services;

public enum MacCapabilityState
{
    Available,
    PermissionRequired,
    Unsupported,
    Unavailable
}

public enum MacHotkeyAction
{
    SelectRegion,
    Retranslate,
    Stop,
    ToggleOverlay,
    SelectForeground,
    ScreenReadRegion,
    ScreenReadHideFrame
}

public enum MacHotkeyConflictKind
{
    Duplicate,
    UnknownKey
}

/// <summary>
/// Each modifier is a separate bit, so combinations are ORed together: ControlOption is 2|4 = 6 and
/// ControlOptionShift is 2|4|1 = 7.
/// </summary>
[Flags]
public enum MacHotkeyModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Option = 4,
    Command = 8,
    ControlOption = Control | Option,
    ControlOptionShift = Control | Option | Shift
}

public enum MacHotkeyState
{
    Stopped,
    Running,
    PermissionMissing,
    Failed
}

public enum MacMascotMode
{
    Onboarding,
    InGameCompact
}

public enum MacMascotState
{
    Idle,
    Working,
    CompletedSuccess,
    CompletedNoNewText,
    CompletedError,
    DismissedByUser
}

public enum MacMascotTrigger
{
    UserInitiated,
    BackgroundPolling
}

public enum MacPermissionState
{
    NotDetermined,
    Granted,
    Denied,
    Restricted
}
