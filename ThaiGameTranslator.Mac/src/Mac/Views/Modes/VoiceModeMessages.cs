namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Wording of the voice card's own lines.</summary>
internal static class VoiceModeMessages
{
    /// <summary>The line naming where the voice is taken from; a blank name reads as the active screen.</summary>
    public static string ComposeSourceIndicator(string? displayName)
        => "แหล่งเสียง: " + (string.IsNullOrWhiteSpace(displayName) ? "หน้าจอที่กำลังใช้งาน" : displayName.Trim());
}
