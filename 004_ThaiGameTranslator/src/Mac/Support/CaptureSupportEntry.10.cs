namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    /// <summary>The A7 review scenario: "a7" as the token after the flag, in place of a run directory.</summary>
    private static bool IsCaptureA7Scenario(string[] args)
        => ISupportEntry.ValueAfter(args, "--capture-selftest") is { } token
           && token.Equals("a7", StringComparison.OrdinalIgnoreCase);
}
