/*
 * Tests the error paths of MacHelper, with small shell scripts written as the helper executable.
 * Three cases are covered: a path that doesn't exist, a script that refuses every request with a
 * fixed error code, and a script that exits after reading one line. The tests check the exception
 * codes and how many times the helper process was started.
 */
using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Tests.MacServices;

public class MacHelperErrorTests
{
    // A helper that refuses every request with a fixed code, echoing the request id.
    private const string RefusingHelper = """
        #!/bin/sh
        while IFS= read -r line; do
          id=$(printf '%s' "$line" | sed 's/.*"id":\([0-9]*\).*/\1/')
          printf '{"id":%s,"ok":false,"error":"screen-recording-denied","message":"not allowed"}\n' "$id"
        done
        """;

    private static string Script(string body)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("tgt-helper-").FullName, "tgt-helper");
        // CRLF is turned into LF so that sh runs the script whatever the source's line endings;
        // the file is then made user-executable.
        File.WriteAllText(path, body.Replace("\r\n", "\n") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task Missing_helper_throws_helper_missing_and_warm_up_gives_null()
    {
        using var helper = new MacHelper(Path.Combine(Path.GetTempPath(), "no-such-dir", "tgt-helper"));
        var ex = await Assert.ThrowsAsync<MacHelperException>(() => helper.GetWindowsAsync());
        Assert.Equal("helper-missing", ex.Code);
        // WarmUpAsync returns null for a missing helper instead of throwing.
        Assert.Null(await helper.WarmUpAsync());
        Assert.False(helper.HasLiveSession);
    }

    [Fact]
    public async Task Helper_refusal_carries_its_code()
    {
        using var helper = new MacHelper(Script(RefusingHelper));
        var ex = await Assert.ThrowsAsync<MacHelperException>(() =>
            helper.CaptureAsync(new NativeCaptureRequest { Rect = new NativeRect(0, 0, 64, 64) }));
        Assert.Equal("screen-recording-denied", ex.Code);
        Assert.Equal("not allowed", ex.Message);
        // A refusal does not restart the helper, so it was started only once.
        Assert.Equal(1, helper.StartCount);
    }

    [Fact]
    public async Task Helper_that_dies_fails_the_request_and_is_started_again()
    {
        // Reads one request, then exits with code 3 without answering; each later request starts a
        // new process, which gives a StartCount of 2.
        using var helper = new MacHelper(Script("#!/bin/sh\nread -r line\nexit 3"));
        var first = await Assert.ThrowsAsync<MacHelperException>(() => helper.HelloAsync());
        Assert.Equal("helper-exited", first.Code);
        var second = await Assert.ThrowsAsync<MacHelperException>(() => helper.HelloAsync());
        Assert.Equal("helper-exited", second.Code);
        Assert.Equal(2, helper.StartCount);
    }
}
