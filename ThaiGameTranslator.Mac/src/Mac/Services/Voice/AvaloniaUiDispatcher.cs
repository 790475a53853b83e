/*
 * Adapts Avalonia's UI-thread dispatcher to IUiDispatcher, queuing work at Normal priority and
 * returning an already cancelled task when the token is cancelled before anything is queued.
 */
using Avalonia.Threading;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public static AvaloniaUiDispatcher Instance { get; } = new();
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public Task InvokeAsync(Action action, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return Task.FromCanceled(ct);
        // The token is forwarded so a queued action can be cancelled before it runs; GetTask
        // exposes the DispatcherOperation as a Task.
        return Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Normal, ct).GetTask();
    }

    public Task InvokeAsync(Func<Task> action, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return Task.FromCanceled(ct);
        return Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Normal);
    }
}
