using Avalonia.Controls;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Shell;

/// <summary>
/// What the main window hands to its mode views: the host, the shell surface, the window itself,
/// the shared native services, and a registry of optional services (by interface) that later
/// parts register as they start.
/// </summary>
public sealed class ShellContext
{
    private readonly Dictionary<Type, object> _services = new();
    private readonly object _servicesGate = new();

    public ShellContext(MacAppHost host, IShell shell, Window owner, MacMascotService mascot,
        MacSpeechService speech, MacGlobalHotkeys hotkeys, MacPlatformBridge platform)
    {
        Host = host;
        Shell = shell;
        Owner = owner;
        Mascot = mascot;
        Speech = speech;
        Hotkeys = hotkeys;
        Platform = platform;
    }

    public MacAppHost Host { get; }
    public IShell Shell { get; }
    public Window Owner { get; }
    public MacMascotService Mascot { get; }
    public MacSpeechService Speech { get; }
    public MacGlobalHotkeys Hotkeys { get; }
    public MacPlatformBridge Platform { get; }

    /// <summary>Raised after a service is registered, with the interface it was registered as.</summary>
    public event Action<Type>? ServiceRegistered;

    /// <summary>Registers (or replaces) the service for <typeparamref name="T"/>.</summary>
    public void Register<T>(T service) where T : class
    {
        lock (_servicesGate) _services[typeof(T)] = service;
        ServiceRegistered?.Invoke(typeof(T));
    }

    public T? Get<T>() where T : class
    {
        lock (_servicesGate) return _services.TryGetValue(typeof(T), out object? service) ? (T)service : null;
    }
}
