/*
 * Decides whether the main window should be shown again after it was hidden. It returns a record
 * saying whether to restore, which show method to use and why. Callers ask once when a region
 * selection ends or when realtime mode stops, then act on the answer; the class keeps no state
 * between calls.
 */
namespace ThaiGameTranslator.Core.Services;

public static class MainWindowVisibilityPolicy
{
    public enum RestoreReason
    {
        None,
        RegionSelectionCancelled,
        RealtimeStopped,
        UserShowRequest,
    }

    public enum RestoreMethod
    {
        None,
        WpfShow,
        Win32ShowNoActivate,
    }

    public sealed record RestoreDecision(
        bool ShouldRestore,
        RestoreMethod Method,
        RestoreReason Reason);

    /// <summary>
    /// Checks run in order. If the window was not hidden for the selection, nothing is restored. A
    /// failed selection restores with WpfShow and reason RegionSelectionCancelled. A successful
    /// selection restores only when the override is set; for example, (true, true, false) leaves
    /// the window hidden.
    /// </summary>
    public static RestoreDecision EvaluateAfterRegionSelection(
        bool mainWasHiddenForSelection,
        bool selectionSucceeded,
        bool restoreOnSuccessOverride = false)
    {
        if (!mainWasHiddenForSelection)
        {
            return new RestoreDecision(false, RestoreMethod.None, RestoreReason.None);
        }

        if (!selectionSucceeded)
        {
            return new RestoreDecision(true, RestoreMethod.WpfShow, RestoreReason.RegionSelectionCancelled);
        }

        if (restoreOnSuccessOverride)
        {
            return new RestoreDecision(true, RestoreMethod.WpfShow, RestoreReason.UserShowRequest);
        }

        return new RestoreDecision(false, RestoreMethod.None, RestoreReason.None);
    }

    /// <summary>
    /// Only a window that is hidden at the moment of stopping is restored, always through WpfShow.
    /// </summary>
    public static RestoreDecision EvaluateOnStop(bool mainCurrentlyHidden)
    {
        if (!mainCurrentlyHidden)
        {
            return new RestoreDecision(false, RestoreMethod.None, RestoreReason.None);
        }

        return new RestoreDecision(true, RestoreMethod.WpfShow, RestoreReason.RealtimeStopped);
    }

    /// <summary>
    /// Returns true for None and WpfShow, so Win32ShowNoActivate is the only value it rejects.
    /// </summary>
    public static bool IsSafeRestoreMethod(RestoreMethod method) =>
        method is RestoreMethod.None or RestoreMethod.WpfShow;
}
