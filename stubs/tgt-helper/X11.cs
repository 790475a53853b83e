using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TgtHelper;

internal readonly record struct XRect(int X, int Y, int W, int H)
{
    public XRect? Intersect(XRect o)
    {
        int x = Math.Max(X, o.X), y = Math.Max(Y, o.Y), r = Math.Min(X + W, o.X + o.W), b = Math.Min(Y + H, o.Y + o.H);
        return r > x && b > y ? new XRect(x, y, r - x, b - y) : null;
    }
}

internal sealed record XWindow(long Id, XRect Rect, bool Viewable);

/// <summary>The X display (DISPLAY) as the helper's displays and windows: its root window is the one display.</summary>
internal static class X11
{
    public static XWindow Root() => Info("capture-failed", "-root");

    public static XWindow Window(long id) => Info("window-not-found", "-id", "0x" + id.ToString("x"));

    public static JsonObject Display()
    {
        XWindow root = Root();
        XRect r = root.Rect;
        return new JsonObject
        {
            ["id"] = root.Id, ["x"] = r.X, ["y"] = r.Y, ["w"] = r.W, ["h"] = r.H, ["visible"] = new JsonArray(r.X, r.Y, r.W, r.H),
            ["scale"] = 1, ["main"] = true, ["name"] = "X " + Environment.GetEnvironmentVariable("DISPLAY"),
            ["pixelsW"] = r.W, ["pixelsH"] = r.H,
        };
    }

    /// <summary>Top-level windows, front to back; unmapped ones only with <paramref name="includeOffSpace"/>.</summary>
    public static IEnumerable<JsonNode> Windows(bool includeOffSpace)
    {
        string children = Tools.Run("capture-failed", "xwininfo", "-root", "-children");
        foreach (Match m in Regex.Matches(children, @"^\s+0x([0-9a-f]+) ", RegexOptions.Multiline))
        {
            XWindow w;
            try { w = Window(Convert.ToInt64(m.Groups[1].Value, 16)); }
            catch (HelperError) { continue; }
            if (w.Viewable || includeOffSpace) yield return Describe(w);
        }
    }

    /// <summary>The active window when a window manager names one, else the topmost mapped window.</summary>
    public static JsonObject Frontmost()
    {
        Match active = Regex.Match(Tools.Run("capture-failed", "xprop", "-root", "_NET_ACTIVE_WINDOW"), @"# 0x([0-9a-f]+)");
        bool named = active.Success && active.Groups[1].Value != "0";
        JsonObject? front = named
            ? Describe(Window(Convert.ToInt64(active.Groups[1].Value, 16)))
            : Windows(false).FirstOrDefault()?.AsObject();
        if (front == null) return new JsonObject { ["pid"] = 0, ["appName"] = "", ["title"] = "", ["source"] = "none" };
        front["windowId"] = front["id"]!.DeepClone();
        front["source"] = named ? "_NET_ACTIVE_WINDOW" : "stacking";
        return front;
    }

    private static JsonObject Describe(XWindow w)
    {
        string props = Tools.Run("window-not-found", "xprop", "-id", "0x" + w.Id.ToString("x"),
            "_NET_WM_PID", "WM_CLASS", "_NET_WM_NAME", "WM_NAME");
        Match pidMatch = Regex.Match(props, @"^_NET_WM_PID\(CARDINAL\) = (\d+)", RegexOptions.Multiline);
        int pid = pidMatch.Success ? int.Parse(pidMatch.Groups[1].Value) : 0;
        string title = Strings(props, "_NET_WM_NAME").FirstOrDefault() ?? Strings(props, "WM_NAME").FirstOrDefault() ?? "";
        return new JsonObject
        {
            ["id"] = w.Id, ["pid"] = pid, ["appName"] = Strings(props, "WM_CLASS").LastOrDefault() ?? "", ["title"] = title,
            ["x"] = w.Rect.X, ["y"] = w.Rect.Y, ["w"] = w.Rect.W, ["h"] = w.Rect.H,
            ["layer"] = 0, ["alpha"] = 1, ["onScreen"] = w.Viewable, ["isOwnApp"] = pid != 0 && pid == Program.ParentPid(),
        };
    }

    private static IEnumerable<string> Strings(string props, string name)
    {
        Match line = Regex.Match(props, "^" + name + @"\([^)]*\) = (.*)$", RegexOptions.Multiline);
        return Regex.Matches(line.Groups[1].Value, @"""((?:[^""\\]|\\.)*)""").Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1"));
    }

    private static XWindow Info(string errorCode, params string[] which)
    {
        string text = Tools.Run(errorCode, "xwininfo", which);
        int Field(string name) => int.Parse(Regex.Match(text, name + @":\s+(-?\d+)").Groups[1].Value);
        return new XWindow(Convert.ToInt64(Regex.Match(text, @"Window id: 0x([0-9a-f]+)").Groups[1].Value, 16),
            new XRect(Field("Absolute upper-left X"), Field("Absolute upper-left Y"), Field("Width"), Field("Height")),
            text.Contains("Map State: IsViewable"));
    }
}
