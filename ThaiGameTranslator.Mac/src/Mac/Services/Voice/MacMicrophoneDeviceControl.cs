using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace ThaiGameTranslator.Mac.Services.Voice;

public static class MacMicrophoneDeviceControl
{
    private const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint SystemObject = 1;
    private const uint DefaultInputDevice = (uint)0x64496E20; // 'dIn '
    private const uint ObjectName = (uint)0x6C6E616D; // 'lnam'
    private const uint DeviceMute = (uint)0x6D757465; // 'mute'
    private const uint VolumeScalar = (uint)0x766F6C6D; // 'volm'
    private const uint DeviceUid = (uint)0x75696420; // 'uid '
    private const uint RunningSomewhere = (uint)0x676F6E65; // 'gone'
    private const uint ScopeGlobal = (uint)0x676C6F62; // 'glob'
    private const uint ScopeInput = (uint)0x696E7074; // 'inpt'
    private const uint ElementMain = 0;
    private const uint Utf8 = 134217984; // kCFStringEncodingUTF8
    private const float UnmuteFallbackLevel = 0.75f;
    private const uint HardwareDevices = (uint)0x64657623; // 'dev#'
    private const uint DeviceStreams = (uint)0x73746D23; // 'stm#'

    // -- system-wide volume mute ----------------------------------------
    // Used when the input device has no settable mute property: the
    // device's own input volume is set to zero, so every process reading
    // the microphone gets silence. The original levels are kept here and
    // in the restore file so they can be put back.
    private static readonly object VolumeGate = new();
    private static readonly Dictionary<uint, Dictionary<uint, float>> SavedVolumes = new();
    private static readonly Dictionary<uint, DateTime> LastOwnVolumeWrite = new();
    private static readonly Dictionary<uint, int> NonZeroVolumeReads = new();
    // device id -> Core Audio UID for every mute this process currently
    // owns, so a device that re-enumerates under a new id can be matched.
    private static readonly Dictionary<uint, string> SavedUids = new();
    /// <summary>
    /// Nonzero reads within 1.5 s of an own write are treated as HAL lag, not a user raise.
    /// </summary>
    internal static readonly TimeSpan OwnWriteSettle = TimeSpan.FromMilliseconds(1500);
    internal static int ReenumeratedAdoptions { get; private set; }

    // Test seams: route the device HAL through these instead of the real
    // Core Audio. NowForTest keeps the OwnWriteSettle path deterministic.
    internal static IVolumeBackend? BackendForTest { get; set; }
    internal static Func<DateTime>? NowForTest { get; set; }

    /// <summary>
    /// Uses UTC so the settle window is not affected by local clock changes.
    /// </summary>
    private static DateTime Now() => NowForTest?.Invoke() ?? DateTime.UtcNow;

    // On-disk breadcrumb: a process that crashes or loses power while
    // holding zeroed device elements must not leave the input muted
    // forever, so the saved levels go to disk until a successful restore
    // deletes it.
    public static string? VolumeRestoreFile { get; set; }

    public static MacMicrophoneSnapshot GetSnapshot()
    {
        try
        {
            var id = DefaultInputDeviceId();
            if (id == 0)
            {
                return MacMicrophoneSnapshot.Unavailable("ไม่พบไมโครโฟน");
            }
            var name = DeviceName(id);
            var muteElement = MuteElement(id, requireSettable: true);
            var muted = muteElement is { } element && ReadMute(id, element);
            // Volume elements are only probed when the device has no settable mute, so the two
            // mute modes never both report support.
            var volumeElements = muteElement is null ? VolumeElements(id) : Array.Empty<uint>();
            return new MacMicrophoneSnapshot(true, id, CleanDeviceName(name), muteElement is not null, muted, string.Empty)
            {
                VolumeMuteSupported = volumeElements.Length != 0,
                VolumeMuted = volumeElements.Length != 0 && IsVolumeMuted(id, volumeElements),
                DeviceUid = CfStringProperty(id, DeviceUid) ?? string.Empty,
            };
        }
        catch (Exception exception)
        {
            return MacMicrophoneSnapshot.Unavailable(exception.Message);
        }
    }

    public static bool TrySetMuted(bool muted, out string? error)
    {
        error = null;
        try
        {
            var id = DefaultInputDeviceId();
            if (id == 0)
            {
                error = "ไม่พบไมโครโฟน";
                return false;
            }
            var element = MuteElement(id, requireSettable: true);
            if (element is null)
            {
                error = "อุปกรณ์นี้ไม่รองรับการปิดเสียงจากระบบ";
                return false;
            }
            var address = new PropertyAddress(DeviceMute, ScopeInput, element.Value);
            var value = muted ? 1u : 0u;
            // Hardware mute writes a 32-bit flag, 1 for muted and 0 for unmuted, on the input
            // scope.
            var result = AudioObjectSetPropertyData(id, ref address, 0, IntPtr.Zero, sizeof(uint), ref value);
            if (result != 0)
            {
                error = $"Core Audio error {result}";
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    public static bool TrySetVolumeMuted(bool muted, out string? error, uint? device = null)
    {
        error = null;
        try
        {
            // An explicit device skips the default-input lookup; id 0 means no device.
            var id = device ?? DefaultInputDeviceId();
            if (id == 0)
            {
                error = "ไม่พบไมโครโฟน";
                return false;
            }
            var elements = VolumeElements(id);
            if (elements.Length == 0)
            {
                error = "อุปกรณ์นี้ปรับระดับเสียงไมค์จากระบบไม่ได้";
                return false;
            }
            // One lock guards all four dictionaries and the breadcrumb file so their contents stay
            // in step.
            lock (VolumeGate)
            {
                // First, so a device that re-enumerated under a fresh id
                // cannot hide inside the already-saved branches below (and
                // rewrite the snapshot under the wrong UID).
                AdoptReenumeratedLocked(id, elements);
                if (muted)
                {
                    // One snapshot per mute: a device that already holds a
                    // saved level keeps it.
                    if (!SavedVolumes.ContainsKey(id))
                    {
                        var saved = new Dictionary<uint, float>();
                        foreach (var element in elements)
                        {
                            // An unreadable element is saved as full volume, 1.0.
                            saved[element] = ReadVolume(id, element) ?? 1f;
                        }
                        SavedVolumes[id] = saved;
                        var uid = CfStringProperty(id, DeviceUid);
                        if (!string.IsNullOrEmpty(uid))
                        {
                            SavedUids[id] = uid;
                        }
                        PersistSavedLocked();
                    }
                    foreach (var element in elements)
                    {
                        var result = WriteVolume(id, element, 0f);
                        if (result != 0)
                        {
                            error = $"Core Audio error {result}";
                            // Mute everything, or keep muting nothing.
                            RestoreLocked(id);
                            return false;
                        }
                    }
                    // Stamps the settle window that IsVolumeMuted uses to ignore HAL lag.
                    LastOwnVolumeWrite[id] = Now();
                    NonZeroVolumeReads.Remove(id);
                    return true;
                }
                // RestoreLocked returns false when this process holds no snapshot for the device.
                if (!RestoreLocked(id))
                {
                    // Mute with no snapshot (e.g. a stale breadcrumb was
                    // applied or lost): recover to a sane open level only
                    // if the device really sits at zero, never force-raise a
                    // deliberately-low (but non-zero) volume.
                    foreach (var element in elements)
                    {
                        // Threshold 0.001 treats tiny float residue as zero; an unreadable element
                        // counts as 1 and is not raised.
                        if ((ReadVolume(id, element) ?? 1f) <= 0.001f)
                        {
                            WriteVolume(id, element, UnmuteFallbackLevel);
                        }
                    }
                }
                return true;
            }
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    // Raises every still-held saved level.
    public static int RestoreAllVolumes()
    {
        lock (VolumeGate)
        {
            var restored = 0;
            // Keys are copied first because RestoreLocked removes entries while the loop runs.
            foreach (var id in SavedVolumes.Keys.ToList())
            {
                if (RestoreLocked(id))
                {
                    restored += 1;
                }
            }
            // Counts only devices that held a snapshot; write failures inside a restore are not
            // counted against it.
            return restored;
        }
    }

    // Crash / power-loss recovery: devices enumerate fresh on the next
    // launch, so the breadcrumb is the only memory of the mutes. Reads the
    // file, restores each recorded device by stable UID (devices that are
    // gone or already at non-zero are left alone), and deletes it. Safe on
    // normal launches: no file, no work. Returns a diagnostics line.
    public static string? RestoreVolumeAfterCrash()
    {
        var path = VolumeRestoreFile;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }
        try
        {
            var lines = File.ReadAllLines(path);
            // A breadcrumb stamped by a still-running process is a live
            // mute, not a crash leftover: deleting it now would orphan the
            // volume-0 elements into a permanently muted input.
            var pidLine = lines.FirstOrDefault(line => line.StartsWith("pid=", StringComparison.Ordinal));
            if (pidLine is not null)
            {
                var pidText = pidLine[4..];
                // A pid equal to this process is treated as a leftover from an earlier run with a
                // reused pid, so the file is still consumed.
                if (int.TryParse(pidText, out var pid)
                    && pid != Environment.ProcessId
                    && ProcessAlive(pid))
                {
                    return $"crash-restore skipped: the mute belongs to running instance pid={pid}";
                }
            }
            // Deleted before any device is touched, so a restore that throws part way does not run
            // again on the next launch.
            File.Delete(path);
            var entries = ParseRestoreFile(lines);
            if (entries.Count == 0)
            {
                return null;
            }
            var devicesByUid = new Dictionary<string, uint>(StringComparer.Ordinal);
            foreach (var id in AllDeviceIds())
            {
                var uid = CfStringProperty(id, DeviceUid);
                if (uid is not null)
                {
                    // TryAdd keeps the first id when two devices report the same UID.
                    devicesByUid.TryAdd(uid, id);
                }
            }
            var outcomes = new List<string>();
            foreach (var (uid, saved) in entries)
            {
                if (!devicesByUid.TryGetValue(uid, out var id))
                {
                    outcomes.Add($"\"{uid}\" not connected");
                    continue;
                }
                var restored = new List<string>();
                foreach (var (element, level) in saved)
                {
                    // An element the user already raised, or one that reads as non-zero, is left
                    // alone; a failed read is treated as non-zero.
                    if ((ReadVolume(id, element) ?? 1f) > 0.001f)
                    {
                        continue;
                    }
                    // A recorded level of zero would restore silence, so it becomes the 0.75
                    // fallback.
                    var target = level <= 0.001f ? UnmuteFallbackLevel : level;
                    if (WriteVolume(id, element, target) == 0)
                    {
                        restored.Add($"{element}={target:0.###}");
                    }
                }
                outcomes.Add($"\"{uid}\" restored=[{string.Join(",", restored)}]");
            }
            return "crash-restore " + string.Join("; ", outcomes);
        }
        catch (Exception exception)
        {
            return "crash-restore failed: " + exception.Message;
        }
    }

    // Breadcrumb format: "pid=<this run>", then per device "device=<uid>"
    // followed by "element=level" lines.
    private static List<(string Uid, List<(uint Element, float Level)> Levels)> ParseRestoreFile(
        IEnumerable<string> lines)
    {
        var rows = new List<(string Uid, List<(uint, float)> Levels)>();
        List<(uint, float)>? current = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("pid=", StringComparison.Ordinal))
            {
                continue;
            }
            if (line.StartsWith("device=", StringComparison.Ordinal))
            {
                current = new List<(uint, float)>();
                rows.Add((line["device=".Length..], current));
                continue;
            }
            // Split on '=' must give exactly two parts; a line with more '=' is ignored.
            var separator = line.Split('=');
            if (current is not null
                && separator.Length == 2
                && uint.TryParse(separator[0], out var element)
                && float.TryParse(
                    separator[1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var level))
            {
                current.Add((element, level));
            }
            else if (current is null)
            {
                // A line before any "device=" line starts its own row.
                current = [];
                rows.Add((line, current));
            }
        }
        return rows;
    }

    /// <summary>Every device with input streams and what the mute paths can do with it; none where Core Audio is missing.</summary>
    internal static IReadOnlyList<InputDevice> InputDevices()
    {
        try
        {
            var defaultId = DefaultInputDeviceId();
            return AllDeviceIds().Where(HasInput).Select(id => new InputDevice(id, CleanDeviceName(DeviceName(id)), id == defaultId,
                MuteElement(id, requireSettable: true) is not null, VolumeElements(id).Length, IsRunningSomewhere(id))).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    internal readonly record struct InputDevice(uint DeviceId, string Name, bool IsDefault, bool MuteSettable, int VolumeMuteSettable, bool InUse);

    // -- read-only snapshots for deterministic tests --------------------
    internal static float? ReadInputVolume(uint device)
    {
        var elements = VolumeElements(device);
        return elements is not null && elements.Length > 0 ? ReadVolume(device, elements[0]) : null;
    }

    internal static bool IsRunningSomewhere(uint device)
    {
        // Global scope, main element; a failed query reads as not running.
        var address = new PropertyAddress(RunningSomewhere, ScopeGlobal, ElementMain);
        var size = (uint)sizeof(uint);
        return AudioObjectGetPropertyData(device, ref address, 0, IntPtr.Zero, ref size, out var value) == 0
            && value != 0;
    }

    // Direct read of the same per-device mute state the snapshot shows,
    // for exercising the detector in tests.
    internal static bool VolumeMutedForTest(uint device)
    {
        return IsVolumeMuted(device, VolumeElements(device));
    }

    internal static bool HoldsSavedVolume(uint device)
    {
        lock (VolumeGate)
        {
            return SavedVolumes.ContainsKey(device);
        }
    }

    internal static void ForgetForTest()
    {
        lock (VolumeGate)
        {
            SavedVolumes.Clear();
            SavedUids.Clear();
            LastOwnVolumeWrite.Clear();
            NonZeroVolumeReads.Clear();
        }
    }

    // A device counts as muted only while this process holds its saved
    // levels and the elements read zero.
    private static bool IsVolumeMuted(uint device, uint[] elements)
    {
        lock (VolumeGate)
        {
            // Adoption runs first so a re-enumerated device still reports the mute this process
            // owns.
            AdoptReenumeratedLocked(device, elements);
            if (!SavedVolumes.ContainsKey(device))
            {
                return false;
            }
            // A failed read counts as 1, not 0, so an unreadable element never makes the device
            // look muted.
            var allZero = elements.All(el => (ReadVolume(device, el) ?? 1f) <= 0.001f);
            if (allZero)
            {
                NonZeroVolumeReads.Remove(device);
                return true;
            }
            // A nonzero volume right after our own write is HAL settle
            // latency. Once the settle window passes it means the volume
            // was raised by someone else (the user or the system).
            if (LastOwnVolumeWrite.TryGetValue(device, out var firstWrite)
                && Now() - firstWrite < OwnWriteSettle)
            {
                return true;
            }
            // After settle, confirm TWICE before forgetting the saved levels,
            // so a single nonzero read does not drop the mute.
            const int ConfirmationReads = 2;
            // Example: a first nonzero read after settle stores 1 and still reports muted; the
            // second stores 2 and drops the snapshot.
            var reads = NonZeroVolumeReads.TryGetValue(device, out var count) ? count + 1 : 1;
            NonZeroVolumeReads[device] = reads;
            if (reads < ConfirmationReads)
            {
                return true;
            }
            // Dropping the snapshot here leaves the raised volume as it is; nothing is written
            // back to the device.
            SavedVolumes.Remove(device);
            SavedUids.Remove(device);
            NonZeroVolumeReads.Remove(device);
            LastOwnVolumeWrite.Remove(device);
            // Rewrites or deletes the breadcrumb so a later crash restore does not zero-check a
            // mute that no longer exists.
            PersistSavedLocked();
            return false;
        }
    }

    // macOS can re-enumerate a microphone under a new AudioDeviceID while
    // its Core Audio UID stays intact. Query the new device's UID once per
    // stale snapshot: a hit means the mute was ours all along, so the saved
    // levels move to the new id and the device is zeroed again.
    private static bool AdoptReenumeratedLocked(uint device, uint[] elements)
    {
        if (SavedUids.Count == 0
            || SavedVolumes.ContainsKey(device)
            || elements.Length == 0)
        {
            return false;
        }
        // Only reached when this id holds no snapshot, so a UID lookup happens once per unknown id
        // rather than on every read.
        var uid = CfStringProperty(device, DeviceUid);
        if (string.IsNullOrEmpty(uid))
        {
            return false;
        }
        uint? match = null;
        foreach (var (candidateId, candidateUid) in SavedUids)
        {
            // The same id is skipped so a device never adopts its own entry.
            if (candidateId != device && string.Equals(candidateUid, uid, StringComparison.Ordinal))
            {
                match = candidateId;
                break;
            }
        }
        // Remove both checks for a match and takes its levels, so a UID found in SavedUids with no
        // snapshot adopts nothing.
        if (match is null || !SavedVolumes.Remove(match.Value, out var levels))
        {
            return false;
        }
        SavedUids.Remove(match.Value);
        LastOwnVolumeWrite.Remove(match.Value);
        NonZeroVolumeReads.Remove(match.Value);
        // Elements of the new id without a saved level get the highest
        // saved level.
        var fallback = levels.Count > 0 ? levels.Values.Max() : 1f;
        var adopted = new Dictionary<uint, float>();
        foreach (var element in elements)
        {
            // Example: saved {1: 0.4, 2: 0.6} and new elements [1, 3] give {1: 0.4, 3: 0.6}.
            adopted[element] = levels.TryGetValue(element, out var level) ? level : fallback;
        }
        SavedVolumes[device] = adopted;
        SavedUids[device] = uid;
        foreach (var element in elements)
        {
            // Write results are ignored here; the settle stamp below still covers the new id.
            WriteVolume(device, element, 0f);
        }
        // Restarts the settle window so the zeroed elements are not read as a user raise right
        // away.
        LastOwnVolumeWrite[device] = Now();
        NonZeroVolumeReads.Remove(device);
        ReenumeratedAdoptions += 1;
        PersistSavedLocked();
        return true;
    }

    private static bool RestoreLocked(uint device)
    {
        LastOwnVolumeWrite.Remove(device);
        NonZeroVolumeReads.Remove(device);
        // The UID goes even when there is no snapshot, so a stale UID cannot later pull another
        // id's levels into this one.
        SavedUids.Remove(device);
        if (!SavedVolumes.Remove(device, out var saved))
        {
            return false;
        }
        foreach (var (element, level) in saved)
        {
            // A saved level at or near zero would put the device back at silence, so it is raised
            // to the 0.75 fallback instead.
            WriteVolume(device, element, level <= 0.001f ? UnmuteFallbackLevel : level);
        }
        PersistSavedLocked();
        return true;
    }

    // Best-effort: a failed write just means the next run cannot recover a
    // crash; it must never be able to block a mute from being applied.
    private static void PersistSavedLocked()
    {
        var path = VolumeRestoreFile;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        // No held mutes means nothing to recover, so the file goes away rather than staying empty.
        if (SavedVolumes.Count == 0)
        {
            DeleteSavedFile();
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var invariant = CultureInfo.InvariantCulture;
            var lines = new List<string> { "pid=" + Environment.ProcessId.ToString(invariant) };
            foreach (var (id, saved) in SavedVolumes)
            {
                // The UID is the stable key for the next launch; the numeric id is written only
                // when no UID is readable.
                lines.Add("device=" + (CfStringProperty(id, DeviceUid) ?? id.ToString(invariant)));
                lines.AddRange(
                    saved.Select(kv => $"{kv.Key}={kv.Value.ToString("R", invariant)}"));
            }
            // Writing to a temp file and moving it over means a crash mid-write leaves either the
            // old or the new breadcrumb, never a half file.
            var temp = path + ".tmp";
            File.WriteAllLines(temp, lines);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
        }
    }

    // Whether the process that wrote the breadcrumb is still running.
    private static bool ProcessAlive(int pid)
    {
        try
        {
            // A pid that no longer exists throws, which counts as not alive.
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void DeleteSavedFile()
    {
        var path = VolumeRestoreFile;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static uint[] VolumeElements(uint device)
    {
        var backend = BackendForTest;
        if (backend is not null)
        {
            return backend.VolumeElements(device);
        }
        // If the main element is settable it alone is used; otherwise channels 1 to 8 are probed
        // one by one.
        var main = new PropertyAddress(VolumeScalar, ScopeInput, ElementMain);
        if (AudioObjectHasProperty(device, ref main) != 0
            && AudioObjectIsPropertySettable(device, ref main, out var mainSettable) == 0
            && mainSettable != 0)
        {
            return [ElementMain];
        }
        var elements = new List<uint>();
        for (uint element = 1; element <= 8; element++)
        {
            var address = new PropertyAddress(VolumeScalar, ScopeInput, element);
            if (AudioObjectHasProperty(device, ref address) != 0
                && AudioObjectIsPropertySettable(device, ref address, out var settable) == 0
                && settable != 0)
            {
                elements.Add(element);
            }
        }
        return elements.ToArray();
    }

    private static float? ReadVolume(uint device, uint element)
    {
        var backend = BackendForTest;
        if (backend is not null)
        {
            return backend.Read(device, element);
        }
        var address = new PropertyAddress(VolumeScalar, ScopeInput, element);
        var size = (uint)sizeof(float);
        if (AudioObjectGetPropertyDataFloat(device, ref address, 0, IntPtr.Zero, ref size, out var volume) != 0)
        {
            return null;
        }
        return volume;
    }

    private static int WriteVolume(uint device, uint element, float value)
    {
        var backend = BackendForTest;
        if (backend is not null)
        {
            // Values are clamped to 0..1 before reaching the backend, the same as the real HAL
            // path.
            return backend.Write(device, element, Math.Clamp(value, 0f, 1f));
        }
        var address = new PropertyAddress(VolumeScalar, ScopeInput, element);
        var volume = Math.Clamp(value, 0f, 1f);
        return AudioObjectSetPropertyDataFloat(device, ref address, 0, IntPtr.Zero, (uint)sizeof(float), ref volume);
    }

    private static uint[] AllDeviceIds()
    {
        var backend = BackendForTest;
        if (backend is not null)
        {
            return backend.Devices();
        }
        var address = new PropertyAddress(HardwareDevices, ScopeGlobal, ElementMain);
        var size = 0u;
        // A size of zero means no devices, and the array allocation is skipped.
        if (AudioObjectGetPropertyDataSize(SystemObject, ref address, 0, IntPtr.Zero, out size) != 0 || size == 0)
        {
            return [];
        }
        // The byte size divided by 4 gives the id count; 16 bytes means four devices.
        var ids = new uint[size / sizeof(uint)];
        if (AudioObjectGetPropertyDataArray(SystemObject, ref address, 0, IntPtr.Zero, ref size, ids) != 0)
        {
            return [];
        }
        return ids;
    }

    private static bool HasInput(uint device)
    {
        var streams = new PropertyAddress(DeviceStreams, ScopeInput, ElementMain);
        return AudioObjectGetPropertyDataSize(device, ref streams, 0, IntPtr.Zero, out var size) == 0 && size > 0;
    }

    private static uint DefaultInputDeviceId()
    {
        var backend = BackendForTest;
        if (backend is not null)
        {
            return backend.DefaultInput();
        }
        var address = new PropertyAddress(DefaultInputDevice, ScopeGlobal, ElementMain);
        var size = (uint)sizeof(uint);
        if (AudioObjectGetPropertyData(SystemObject, ref address, 0, IntPtr.Zero, ref size, out var value) != 0)
        {
            return 0;
        }
        return value;
    }

    internal interface IVolumeBackend
    {
        uint DefaultInput();
        uint[] Devices();
        string Uid(uint device);
        uint[] VolumeElements(uint device);
        float? Read(uint device, uint element);
        int Write(uint device, uint element, float value);
    }

    // -- mute ------------------------------------------------------------

    private static uint? MuteElement(uint device, bool requireSettable)
    {
        // The main element is tried before element 1; the first one present, and settable when
        // required, wins.
        foreach (var element in new[] { ElementMain, 1u })
        {
            var address = new PropertyAddress(DeviceMute, ScopeInput, element);
            if (AudioObjectHasProperty(device, ref address) == 0)
            {
                continue;
            }
            if (!requireSettable)
            {
                return element;
            }
            if (AudioObjectIsPropertySettable(device, ref address, out var settable) == 0 && settable != 0)
            {
                return element;
            }
        }
        return null;
    }

    private static bool ReadMute(uint device, uint element)
    {
        var address = new PropertyAddress(DeviceMute, ScopeInput, element);
        var size = (uint)sizeof(uint);
        // A failed read reports not muted.
        return AudioObjectGetPropertyData(device, ref address, 0, IntPtr.Zero, ref size, out var value) == 0 && value != 0;
    }

    // -- CF strings out of the HAL (the part macOS does not marshal) -----

    private static string? DeviceName(uint device)
    {
        return CfStringProperty(device, ObjectName);
    }

    // HAL properties that answer with a CFString: copy out as UTF-8, then
    // release the CFString.
    private static string? CfStringProperty(uint device, uint selector)
    {
        var backend = BackendForTest;
        if (backend is not null)
        {
            // Test backends only give UIDs; any other selector, such as the name, gets a fixed
            // fake label.
            return selector == DeviceUid ? backend.Uid(device) : $"Fake input {device}";
        }
        var address = new PropertyAddress(selector, ScopeGlobal, ElementMain);
        // The HAL returns a CFString reference, so the size is one pointer.
        var size = (uint)IntPtr.Size;
        if (AudioObjectGetPropertyDataPtr(device, ref address, 0, IntPtr.Zero, ref size, out var cfString) != 0
            || cfString == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // GetMaximumSizeForEncoding gives the worst-case UTF-8 byte count; the extra 1 leaves
            // room for the NUL terminator.
            var bufferSize = (nint)(CFStringGetMaximumSizeForEncoding(CFStringGetLength(cfString), Utf8) + 1);
            var buffer = new byte[bufferSize];
            if (CFStringGetCString(cfString, buffer, bufferSize, Utf8) == 0)
            {
                return null;
            }
            // Bytes up to the first NUL are decoded; with no NUL the whole buffer is used.
            var end = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
        }
        finally
        {
            // The returned CFString is owned by the caller and released here on every path,
            // including a failed copy.
            CFRelease(cfString);
        }
    }

    private static string CleanDeviceName(string? name)
    {
        // Double quotes become single quotes, and a blank name gets a fixed label.
        return string.IsNullOrWhiteSpace(name) ? "ไมโครโฟน" : name.Replace("\"", "'");
    }

    // -- CoreAudio / CoreFoundation --------------------------------------

    private struct PropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;

        public PropertyAddress(uint selector, uint scope, uint element)
        {
            Selector = selector;
            Scope = scope;
            Element = element;
        }
    }

    /// <summary>
    /// A nonzero byte means the property exists.
    /// </summary>
    [DllImport(CoreAudio, EntryPoint = "AudioObjectHasProperty")]
    private static extern byte AudioObjectHasProperty(uint objectId, ref PropertyAddress address);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectIsPropertySettable")]
    private static extern int AudioObjectIsPropertySettable(uint objectId, ref PropertyAddress address, out byte settable);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyData(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint dataSize, out uint data);

    /// <summary>
    /// The same native entry point is bound several times with different out types; dataSize must
    /// match the type's size.
    /// </summary>
    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataPtr(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint dataSize, out IntPtr data);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectSetPropertyData")]
    private static extern int AudioObjectSetPropertyData(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, uint dataSize, ref uint data);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataFloat(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint dataSize, out float data);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectSetPropertyData")]
    private static extern int AudioObjectSetPropertyDataFloat(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, uint dataSize, ref float data);

    [DllImport(CoreFoundation, EntryPoint = "CFStringGetLength")]
    private static extern nint CFStringGetLength(IntPtr str);

    [DllImport(CoreFoundation, EntryPoint = "CFStringGetMaximumSizeForEncoding")]
    private static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);

    [DllImport(CoreFoundation, EntryPoint = "CFStringGetCString")]
    private static extern byte CFStringGetCString(IntPtr str, byte[] buffer, nint bufferSize, uint encoding);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(IntPtr obj);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyDataSize")]
    private static extern int AudioObjectGetPropertyDataSize(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, out uint dataSize);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyDataArray(
        uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint dataSize, [Out] uint[] data);
}
