/*
 * Adapts a hook service, fetched through a factory on every access, to the hook session interface.
 * Each public member calls Subscribe first, so the StatusChanged handler moves to whichever
 * instance the factory currently returns. Status changes are re-raised as Changed on the Avalonia
 * UI thread.
 */
using System;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Integrations
{
    /// <summary>
    /// Shell-hosted Ren'Py bridge/capture session — text is shown through the Thai game card.
    /// </summary>
    public sealed class MacHookTextSession : IHookTextSession
    {
        /// <summary>
        /// Called on every access. It may return a different instance or null over time, so only
        /// _subscribed remembers a result.
        /// </summary>
        private readonly Func<MacRenPyHookService> _hook;
        private readonly Action<string> _log;
        /// <summary>
        /// The instance that currently has OnStatus attached, or null when none does.
        /// </summary>
        private MacRenPyHookService _subscribed;

        public MacHookTextSession(Func<MacRenPyHookService> hook, Action<string> log)
        {
            _hook = hook;
            _log = log;
            Subscribe();
        }

        public bool IsRunning
        {
            get
            {
                Subscribe();
                // The property pattern treats a null hook as not running.
                return _hook() is { IsRunning: true };
            }
        }

        public string HookedGamePath
        {
            get
            {
                Subscribe();
                var hook = _hook();
                if (hook is not { IsRunning: true }) return null;
                var game = hook.Game;
                // Prefers the bundle path and falls back to the plain path. Returns null when no
                // game is set.
                return game is not null ? game.BundlePath ?? game.Path : null;
            }
        }

        public event Action Changed;

        public void End(string reason)
        {
            Subscribe();
            var hook = _hook();
            // Ending an absent or idle hook does nothing and logs nothing.
            if (hook is not { IsRunning: true }) return;

            _log($"[mac-integrations] [renpy-hook] end reason={reason} (capture card)");
            hook.Stop(reason);
        }

        public bool HideSubtitleForUser()
        {
            Subscribe();
            var hook = _hook();
            return hook is not null && hook.HideOverlayForUser();
        }

        private void Subscribe()
        {
            var hook = _hook();
            // Compares by reference so that repeated calls with the same instance do not attach
            // duplicate handlers.
            if (ReferenceEquals(hook, _subscribed)) return;
            // Detaches from the old instance before switching, so a replaced service can no longer
            // raise Changed here.
            if (_subscribed is not null) _subscribed.StatusChanged -= OnStatus;
            _subscribed = hook;
            if (hook is not null) hook.StatusChanged += OnStatus;
        }

        private void OnStatus(string _)
        {
            // The status text is discarded, so subscribers only learn that something changed.
            // Calls from other threads are posted so handlers can touch the UI.
            if (Dispatcher.UIThread.CheckAccess()) Changed?.Invoke();
            else Dispatcher.UIThread.Post(() => Changed?.Invoke());
        }
    }
}
