// Stand-in for tgt-helper, the native macOS helper process that MacHelper (004, Mac/Services/Native)
// starts beside the app. It speaks MacHelper's line protocol (the comment at the top of MacHelper.cs)
// and does the work on this Linux machine: the X display through x11-utils (xwininfo, xprop), capture
// through ImageMagick's import, OCR through tesseract-ocr (eng, tha). Permissions are granted; there
// are no microphones and no audio capture; app icons are a blank placeholder.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace TgtHelper;

public static class Program
{
    public static int Main()
    {
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Console.Error.WriteLine($"tgt-helper stand-in pid={Environment.ProcessId} DISPLAY={Environment.GetEnvironmentVariable("DISPLAY")}");
        while (input.ReadLine() is { } line)
        {
            if (line.Trim().Length > 0) output.WriteLine(Answer(line).ToJsonString());
        }
        Capture.DeleteTemp();
        return 0;
    }

    private static JsonObject Answer(string line)
    {
        JsonNode? id = null;
        try
        {
            JsonObject request = JsonNode.Parse(line)!.AsObject();
            id = request["id"]?.DeepClone();
            JsonObject answer = Handle((string?)request["cmd"] ?? "", request);
            answer["id"] = id;
            answer["ok"] = true;
            return answer;
        }
        catch (Exception ex)
        {
            return new JsonObject
            {
                ["id"] = id, ["ok"] = false, ["error"] = ex is HelperError he ? he.Code : "bad-request", ["message"] = ex.Message,
            };
        }
    }

    private static JsonObject Handle(string cmd, JsonObject req) => cmd switch
    {
        "hello" => Pids(new JsonObject
        {
            ["version"] = "0.1-linux-stand-in", ["os"] = RuntimeInformation.OSDescription, ["helperPath"] = Environment.ProcessPath,
        }),
        "permissions" => Pids(new JsonObject { ["screenRecording"] = true, ["accessibility"] = true, ["microphone"] = "authorized" }),
        "displays" => new JsonObject { ["displays"] = new JsonArray(X11.Display()) },
        "windows" => new JsonObject { ["windows"] = new JsonArray([.. X11.Windows((bool?)req["includeOffSpace"] ?? false)]) },
        "frontmost" => X11.Frontmost(),
        "capture" => Capture.Take(req),
        "ocr" => Ocr.Read((string?)req["path"] ?? throw new HelperError("bad-request", "ocr needs a path"), req),
        "captureOcr" => Capture.WithOcr(req),
        "ocrLanguages" => new JsonObject
        {
            ["fast"] = new JsonArray([.. Ocr.Languages().Select(l => (JsonNode)l)]),
            ["accurate"] = new JsonArray([.. Ocr.Languages().Select(l => (JsonNode)l)]),
        },
        "icon" => new JsonObject { ["path"] = Capture.BlankIcon((int?)req["size"] ?? 64, (string?)req["out"]) },
        "micDevices" => new JsonObject { ["devices"] = new JsonArray() },
        "audioStart" or "audioStop" => throw new HelperError("no-device", "this machine has no audio device"),
        _ => throw new HelperError("unknown-cmd", "unknown command: " + cmd),
    };

    /// <summary>Adds pid, parentPid and the responsible process: the one that started the helper.</summary>
    private static JsonObject Pids(JsonObject o)
    {
        int parent = ParentPid();
        o["pid"] = Environment.ProcessId;
        o["parentPid"] = parent;
        o["responsiblePid"] = parent;
        try { o["responsiblePath"] = new FileInfo($"/proc/{parent}/exe").LinkTarget; } catch (IOException) { }
        return o;
    }

    internal static int ParentPid()
    {
        string stat = File.ReadAllText("/proc/self/stat");
        return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
    }
}
