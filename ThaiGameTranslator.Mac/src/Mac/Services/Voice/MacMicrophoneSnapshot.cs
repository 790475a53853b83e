using System.Globalization;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>Snapshot of a microphone input device and its mute state.</summary>
public sealed record MacMicrophoneSnapshot(
    bool Available,
    uint DeviceId,
    string Name,
    bool MuteSupported,
    bool Muted,
    string Error)
{
    /// <summary>
    /// Unavailable snapshots carry device id 0 and an empty name, so their DeviceKey is always "#0"
    /// unless a DeviceUid is set with an init.
    /// </summary>
    public static MacMicrophoneSnapshot Unavailable(string error)
        => new(Available: false, DeviceId: 0, Name: string.Empty,
               MuteSupported: false, Muted: false, Error: error);

    /// <summary>
    /// Set only through init, separately from the positional mute fields.
    /// </summary>
    public bool VolumeMuteSupported { get; init; }
    public bool VolumeMuted { get; init; }
    public string DeviceUid { get; init; } = string.Empty;

    /// <summary>
    /// The device UID when known, else the device id prefixed with '#'.
    /// </summary>
    public string DeviceKey => !string.IsNullOrEmpty(DeviceUid)
        ? DeviceUid
        : "#" + DeviceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
