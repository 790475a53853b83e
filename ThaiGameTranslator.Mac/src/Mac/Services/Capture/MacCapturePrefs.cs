/*
 * Keeps a few capture preferences in a small JSON file. The constructor loads the file once, and a
 * missing or unreadable file gives defaults. Each property setter writes the whole object back
 * only when its value actually changes. A save writes a temporary file and moves it into place,
 * and a failed save is logged, not thrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Mac.Services.Capture;

public sealed class MacCapturePrefs
{
    /// <summary>
    /// The property defaults here are what a missing file or missing key gives: ReadAppText true,
    /// TranslateCopiedText false.
    /// </summary>
    private sealed class Data
    {
        [JsonPropertyName("translate_copied_text_optin")]
        public bool TranslateCopiedText { get; set; }

        [JsonPropertyName("last_manual_game_mode")]
        public string LastManualGameMode { get; set; }

        /// <summary>Legacy key that nothing reads anymore. It is still loaded so an old prefs file can be
        /// detected and the key removed on the next save.</summary>
        [JsonPropertyName("translate_copied_text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? LegacyTranslateCopiedText { get; set; }

        [JsonPropertyName("read_app_text")]
        public bool ReadAppText { get; set; } = true;
    }

    private readonly string _path;
    private readonly Action<string> _log;
    private Data _data;

    public MacCapturePrefs(string path, Action<string> log = null)
    {
        _path = path;
        _log = log;
        // Load returns null for a null path, a missing file or unparsable JSON, and a literal JSON
        // null also deserializes to null. Each of these starts from defaults.
        _data = Load(path) ?? new Data();
        // Data migration only: a present legacy key's value is discarded, not carried over.
        if (_data.LegacyTranslateCopiedText is { } legacy)
        {
            _data.LegacyTranslateCopiedText = null;
            _log?.Invoke($"[mac-capture] capture prefs migrated: legacy translate_copied_text={legacy} ignored → " +
                         $"translate_copied_text_optin={_data.TranslateCopiedText} (clipboard source is opt-in)");
            // The legacy property is now null and is skipped on write, so this save drops the old
            // key and the migration runs only once.
            Save();
        }
    }

    public static MacCapturePrefs ForDataDirectory(string dataDirectory, Action<string> log = null)
        => new(Path.Combine(dataDirectory, "capture_prefs.json"), log);

    public bool TranslateCopiedText
    {
        get => _data.TranslateCopiedText;
        set
        {
            // Equal values return early, so a redundant assignment does not rewrite the file.
            if (_data.TranslateCopiedText == value)
                return;
            _data.TranslateCopiedText = value;
            Save();
        }
    }

    public bool ReadAppText
    {
        get => _data.ReadAppText;
        set
        {
            if (_data.ReadAppText == value)
                return;
            _data.ReadAppText = value;
            Save();
        }
    }

    /// <summary>Last manually chosen game-mode Translate target. Only Game File and Runtime Hook are
    /// recorded; any other mode is stored as none.</summary>
    public TranslationMode? LastManualGameMode
    {
        get => _data.LastManualGameMode switch
        {
            "game_file_patch" => TranslationMode.GameFilePatch,
            "hook_text" => TranslationMode.HookText,
            _ => null,
        };
        set
        {
            var next = value switch
            {
                TranslationMode.GameFilePatch => "game_file_patch",
                TranslationMode.HookText => "hook_text",
                _ => null,
            };
            // For example, setting HookText stores "hook_text". Setting any other mode while
            // "hook_text" is stored writes null and saves, so the getter then returns null.
            if (_data.LastManualGameMode == next)
                return;
            _data.LastManualGameMode = next;
            Save();
        }
    }

    private static Data Load(string path)
    {
        if (path is null || !File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    private void Save()
    {
        if (_path is null)
            return;
        try
        {
            // The parent folder is created if needed. The data goes to a sibling .tmp file that is
            // then moved over the target with overwrite, so a failed write leaves the existing
            // prefs file whole.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, true);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[mac-capture] capture prefs save failed {ex.GetType().Name}: {ex.Message}");
        }
    }
}
