using System.Diagnostics;
using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Tests.TgtHelper;

/// <summary>A fact that is skipped where Debian's Xvfb is not installed.</summary>
public sealed class XvfbFactAttribute : FactAttribute
{
    public XvfbFactAttribute()
    {
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "Xvfb"))))
            Skip = "Xvfb is not installed";
    }
}

/// <summary>
/// An Xvfb screen on a free display; DISPLAY points at it (helpers started meanwhile inherit it). It does not
/// reset when its last client leaves: a client that connects during a reset is refused, and the helper's
/// xwininfo and xprop calls come and go all the time.
/// </summary>
public sealed class XScreen : IDisposable
{
    private readonly Process _xvfb;
    private readonly List<Process> _clients = [];
    private readonly string? _oldDisplay = Environment.GetEnvironmentVariable("DISPLAY");
    private readonly string _dir = Directory.CreateTempSubdirectory("tgt-xscreen-").FullName;

    public XScreen()
    {
        _xvfb = Start("Xvfb", "-displayfd", "1", "-screen", "0", "800x600x24", "-nolisten", "tcp", "-noreset");
        Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine());
    }

    /// <summary>Shows <paramref name="text"/> in black on white in a window at (40, 60) and waits until the helper lists it.</summary>
    public async Task<NativeWindow> ShowTextAsync(MacHelper helper, string text, string title)
    {
        string png = Path.Combine(_dir, title + ".png");
        Start("convert", "-background", "white", "-fill", "black", "-font", "DejaVu-Sans", "-pointsize", "40",
            "label:" + text, png).WaitForExit();
        _clients.Add(Start("display", "-geometry", "+40+60", "-title", title, png));
        for (int i = 0; i < 100; i++, await Task.Delay(100))
            if ((await helper.GetWindowsAsync()).FirstOrDefault(w => w.Title == title) is { } window) return window;
        throw new TimeoutException("the window did not appear");
    }

    private static Process Start(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) start.ArgumentList.Add(a);
        return Process.Start(start)!;
    }

    public void Dispose()
    {
        foreach (Process p in _clients.Append(_xvfb)) { p.Kill(); p.Dispose(); }
        Environment.SetEnvironmentVariable("DISPLAY", _oldDisplay);
        Directory.Delete(_dir, true);
    }
}
