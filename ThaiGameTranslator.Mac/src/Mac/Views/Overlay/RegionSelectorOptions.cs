using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Options for a drag-to-select region session. Values mirror the Windows
/// <c>RegionSelectorWindow.SelectAsync</c>.
/// </summary>
public sealed record RegionSelectorOptions
{
    /// <summary>Hint text shown while selecting.</summary>
    public string Hint { get; init; } = "";

    /// <summary>Accent colour for the hint.</summary>
    public string HintAccentHex { get; init; } = "";

    /// <summary>
    /// Whether to show the frozen screenshot behind the dim overlay (lets the user draw a region
    /// over a dynamic video feed / fullscreen game). Set to false to see the live screen instead.
    /// </summary>
    public bool Freeze { get; init; } = true;

    /// <summary>Supplies the frozen screenshot for a screen.</summary>
    public Func<MacScreenInfo, Task<string>>? FreezeProvider { get; init; }

    /// <summary>
    /// Only open the selector overlay on the screen that currently holds the pointer.
    /// </summary>
    public bool OnlyScreenUnderCursor { get; init; }

    /// <summary>
    /// Screens to open the selector overlay on. Null = all screens.
    /// </summary>
    public IReadOnlyList<MacScreenInfo>? Screens { get; init; }

    /// <summary>Initial region in global coordinates.</summary>
    public Rect? Area { get; init; }

    /// <summary>Minimum drag width.</summary>
    public double MinWidth { get; init; } = 20;

    /// <summary>Minimum drag height.</summary>
    public double MinHeight { get; init; } = 12;

    /// <summary>
    /// Windows to hide for the duration of the session (see also
    /// <see cref="RestoreHiddenOnSuccess"/>).
    /// </summary>
    public IReadOnlyList<Window>? HideWhileSelecting { get; init; }

    /// <summary>
    /// After the selection succeeds, re-show the windows hidden by
    /// <see cref="HideWhileSelecting"/>.
    /// </summary>
    public bool RestoreHiddenOnSuccess { get; init; }

    /// <summary>
    /// Hand keyboard focus back to whatever app was frontmost once the session ends.
    /// Defaults to true.
    /// </summary>
    public bool RestorePreviousApp { get; init; } = true;

    /// <summary>
    /// Whether the app is activated for the selection session. Defaults to true.
    /// </summary>
    public bool ActivateApp { get; init; } = true;

    /// <summary>
    /// Optional sink; when null the session writes no diagnostics.
    /// </summary>
    public Action<string>? Log { get; init; }
    /// <summary>
    /// Defaults to none, so a session without a token runs until the user finishes or cancels it.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }
}
