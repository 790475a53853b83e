using System;
using System.IO;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>Process-global record of a finished background update. The update loop
/// downloads and stages the new build whether or not the tray
/// ever drew its status strip, so the ready signal has to live here — the strip reads it
/// when it renders instead of hearing about it only while it happens to be showing.</summary>
public static class ShellUpdateNotice
{
    private static readonly object Gate = new();
    private static ReadyUpdate _ready;

    /// <summary>A finished update waiting on restart — its staged file and the version it
    /// installs. Null until an update downloads and stages successfully.</summary>
    public sealed record ReadyUpdate(string Path, string Version)
    {
        /// <summary>The app's product name plus install target — what arrives after the restart.</summary>
        public string Name => "ObvirixThai " + Version;
        /// <summary>Download bar copy for the strip.</summary>
        public string StripText => "⬇ " + Name + " — พร้อมติดตั้ง";
    }

    /// <summary>Fires when an update becomes ready to apply or is cleared. Runs on the caller's
    /// thread — the tray host re-marshals onto its own UI thread before drawing.</summary>
    public static event Action Changed;

    /// <summary>The current ready update, or null. Readers on any thread.</summary>
    public static ReadyUpdate Ready { get { lock (Gate) return _ready; } }

    /// <summary>Record a staged update. A no-op if the file is already gone — a badge for a
    /// missing file would be one the user can do nothing with.</summary>
    public static void SetReady(string path, string version)
    {
        // The file check runs outside the lock, so the file could still be removed between this
        // check and the later restart.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // A blank version becomes "latest" so Name and StripText always have text to show.
        lock (Gate) _ready = new ReadyUpdate(path, string.IsNullOrWhiteSpace(version) ? "latest" : version);
        // Invoked outside the lock, on the caller's thread; a repeated SetReady fires again even
        // when nothing changed.
        Changed?.Invoke();
    }

    /// <summary>Forget any pending update.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            // Returning early means Changed fires only when a pending update was actually dropped.
            if (_ready is null) return;
            _ready = null;
        }
        Changed?.Invoke();
    }
}
