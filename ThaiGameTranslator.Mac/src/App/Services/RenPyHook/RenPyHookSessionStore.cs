using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.App.Services.RenPyHook;

/// <summary>
/// Persists the per-game Ren'Py hook session to disk so the
/// listener URL stays stable across translator restarts.
///
/// The session record is named
/// <c>tgt_text_hook.config.json</c> (TGT-namespaced so it can be
/// located / safely deleted without clobbering user data) and lives
/// in the game folder:
///
///   {
///     "version":        1,
///     "port":           47321,
///     "token":          "&lt;random-token&gt;",
///     "scriptVersion":  "1",
///     "installedAtMs":  1779870901291
///   }
///
/// What this file IS:
///   - Source of (port, token) for the next launch so listener
///     and the on-disk hook stay in sync.
///
/// What this file is NOT:
///   - Authoritative — if this file is missing or stale we just
///     generate a fresh session.
/// </summary>
public static class RenPyHookSessionStore
{
    /// <summary>
    /// The per-game config filename — distinct from any
    /// user-customisable file so we never need to \"merge\" user changes.
    /// </summary>
    public const string ConfigFileName = "tgt_text_hook.config.json";

    /// <summary>
    /// Version written into new session records.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// On-disk record. JSON property names use camelCase.
    /// </summary>
    public sealed class SessionRecord
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = CurrentVersion;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Version of the installed Ren'Py hook script.
        /// </summary>
        [JsonPropertyName("scriptVersion")]
        public string ScriptVersion { get; set; } = "1";

        [JsonPropertyName("installedAtMs")]
        public long InstalledAtMs { get; set; }
    }

    /// <summary>
    /// Try to load the session record from
    /// <paramref name="gameFolder"/>. Returns null if the file is
    /// missing, malformed, or lacks a usable port / token (the caller
    /// then falls through to the « fresh install » path).
    /// </summary>
    public static SessionRecord? Load(string? gameFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder)) return null;
            var path = Path.Combine(gameFolder, ConfigFileName);
            if (!File.Exists(path)) return null;

            string raw = File.ReadAllText(path, Encoding.UTF8);
            // This uses default options, so property matching is case-sensitive and relies on the
            // JsonPropertyName attributes.
            var record = JsonSerializer.Deserialize<SessionRecord>(raw);
            if (record is null) return null;

            // Reject zero / out-of-range port and empty token — the
            // store's whole point is to return a reusable port + token.
            if (record.Port <= 0 || record.Port > 65535) return null;
            if (string.IsNullOrWhiteSpace(record.Token)) return null;
            return record;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Persist the session record.
    /// Writes to a sibling partial file first, then moves it into
    /// place so a crash mid-write doesn't leave a half-JSON file the
    /// next launch fails to parse.
    ///
    /// Returns false on any IO failure (best-effort).
    /// </summary>
    public static bool Save(string? gameFolder, SessionRecord record)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder)) return false;
            if (!Directory.Exists(gameFolder)) return false;

            var path = Path.Combine(gameFolder, ConfigFileName);
            // The .partial file sits in the same folder so File.Move stays a rename within one
            // volume.
            var partial = path + ".partial";

            var json = JsonSerializer.Serialize(record, new JsonSerializerOptions
            {
                WriteIndented = false,
            });
            File.WriteAllText(partial, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Remove the old file, then move the partial into place.
            if (File.Exists(path))
            {
                // If the delete fails, File.Move throws because the target exists, and Save
                // returns false with the old file left in place. The .partial file is left behind;
                // the next Save overwrites it.
                try { File.Delete(path); } catch { /* race window — proceed */ }
            }
            File.Move(partial, path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Delete the per-game file so the next install starts from
    /// a clean slate (no port/token reuse from a stale session).
    /// </summary>
    public static bool Delete(string? gameFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder)) return false;
            var path = Path.Combine(gameFolder, ConfigFileName);
            // Returns false when there was no file to delete, as well as on IO failure.
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }
}
