/*
 * Validates a patch archive stored as a zip before anything is applied. Read loads the file from
 * disk and passes its bytes to ReadFromBytes. ReadFromBytes checks the set of entries,
 * deserialises the three JSON entries and runs the manifest, patches and signature schema checks.
 * It then rejects unsafe file paths and compares SHA-256 hashes of the raw manifest and patches
 * bytes with those recorded in the signature entry. Every stage returns through Fail on the first
 * problem, so only an archive that passes all stages yields Ok with the parsed documents, and
 * nothing here modifies the shared static sets or serializer options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch
{
    /// <summary>
    /// Reads + validates a `.tjp.zip` archive. The reader runs only the
    /// engine-agnostic checks (format / schema / hashes / path normalisation);
    /// engine-specific checks (e.g. "original_file_hash matches the live
    /// app.asar" for TyranoScript) live in the corresponding applier.
    /// </summary>
    public static class TjpPackageReader
    {
        /// <summary>
        /// Serves both as the whitelist of permitted entry names and as the set of required
        /// entries, and its count of three is the exact entry total ReadFromBytes demands.
        /// Referencing the constants declared below is fine because const values are fixed at
        /// compile time.
        /// </summary>
        private static readonly HashSet<string> AllowedEntries = new HashSet<string>(StringComparer.Ordinal)
        {
            ManifestEntry,
            PatchesEntry,
            SignatureEntry,
        };

        /// <summary>
        /// Consulted only for entry names that already failed the whitelist, to report
        /// ForbiddenEntry instead of UnexpectedEntry; either way the archive is rejected. Matching
        /// ignores case, so "Node_Modules/x.js" also counts.
        /// </summary>
        private static readonly HashSet<string> ForbiddenPathSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".git", ".svn",
        };

        /// <summary>
        /// Matched against the text from the last dot of an entry name; like the segment set, it
        /// only changes the reported status of an entry that is rejected anyway.
        /// </summary>
        private static readonly HashSet<string> ForbiddenExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".asar", ".ks", ".exe", ".dll", ".so", ".dylib",
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg", ".ico",
            ".mp3", ".wav", ".ogg", ".flac", ".m4a",
            ".mp4", ".webm", ".avi", ".mkv",
            ".ttf", ".otf", ".woff", ".woff2",
            ".bin", ".dat",
        };

        public const string ManifestEntry = "manifest.json";
        public const string PatchesEntry = "patches.json";
        public const string SignatureEntry = "signature.json";

        /// <summary>
        /// Wire-format operation type strings. Kept as string constants
        /// because the reader needs to special-case them during validation
        /// without instantiating per-engine applier logic.
        ///
        /// `replace_json_path` is a legacy alias accepted on read only —
        /// exports MUST always emit `replace_json_segment`. The alias
        /// exists so old test fixtures + early-dev builds keep working.
        /// </summary>
        public const string OpReplaceSegment = "replace_segment";
        /// <summary>
        /// The canonical JSON operation name; CheckPatches rewrites the alias below to this value
        /// in place, so callers of Read only ever see this form.
        /// </summary>
        public const string OpReplaceJsonSegment = "replace_json_segment";
        public const string OpReplaceJsonPathAlias = "replace_json_path";

        /// <summary>Open + validate. Does NOT touch the game folder.</summary>
        public static TjpReadResult Read(string tjpPath, System.Action<string> logger = null)
        {
            // A missing file and an unreadable zip share the InvalidZip status, so callers cannot
            // tell them apart by status alone.
            if (string.IsNullOrWhiteSpace(tjpPath) || !File.Exists(tjpPath))
                return Fail(TjpReadStatus.InvalidZip, "file not found");

            // Any exception from reading the file or from ReadFromBytes is turned into an
            // InvalidZip result, so Read itself does not throw on bad input.
            try
            {
                byte[] bytes = File.ReadAllBytes(tjpPath);
                // Log the exact bytes we got off disk so diag logs can be
                // compared against the export side.
                if (logger != null)
                    logger($"[patch-read] file_size={bytes.Length}");
                // Hashing the whole file is for the log only; a failure here is logged and
                // swallowed so that diagnostics can never make a valid archive fail.
                try
                {
                    var fileSha = Sha256HexOfBytes(bytes);
                    if (logger != null) logger("[patch-read] file_sha256=" + fileSha);
                }
                catch (Exception hx)
                {
                    if (logger != null) logger("[patch-read] file_sha256_failed err="
                        + hx.GetType().Name + ": " + hx.Message);
                }
                return ReadFromBytes(bytes, logger);
            }
            catch (Exception ex)
            {
                return Fail(TjpReadStatus.InvalidZip, ex.Message);
            }
        }

        /// <summary>Open + validate from a byte blob (used by tests + zip producers).</summary>
        public static TjpReadResult ReadFromBytes(byte[] tjpBytes, System.Action<string> logger = null)
        {
            // An empty array is rejected here because ZipArchive would otherwise throw on it,
            // which would be reported with a less specific message.
            if (tjpBytes == null || tjpBytes.Length == 0)
                return Fail(TjpReadStatus.InvalidZip, "empty buffer");

            using var ms = new MemoryStream(tjpBytes, writable: false);
            ZipArchive zip;
            // A buffer that is not a valid zip makes the ZipArchive constructor throw, which
            // becomes InvalidZip with the library's message.
            try { zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false); }
            catch (Exception ex) { return Fail(TjpReadStatus.InvalidZip, ex.Message); }

            using (zip)
            {
                // 1. Reject any unexpected entries upfront.
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName;
                    // Names are compared exactly and with case, so "Manifest.json" or
                    // "sub/manifest.json" fall through to the forbidden or unexpected branch
                    // below.
                    if (string.IsNullOrEmpty(name) || name.EndsWith("/", StringComparison.Ordinal))
                        return Fail(TjpReadStatus.UnexpectedEntry, "directory entries not allowed: " + name, name);
                    if (!AllowedEntries.Contains(name))
                    {
                        // attribute `forbidden_entry_rejected` for known-bad
                        // segments / extensions even when not in the 3-file
                        // whitelist — keeps reason codes meaningful.
                        if (IsForbidden(name))
                            return Fail(TjpReadStatus.ForbiddenEntry, "forbidden entry: " + name, name);
                        return Fail(TjpReadStatus.UnexpectedEntry, "unexpected entry: " + name, name);
                    }
                }
                // Presence is checked separately from the whitelist, because an archive holding
                // only some of the three names passes the loop above.
                foreach (var required in AllowedEntries)
                    if (zip.GetEntry(required) == null)
                        return Fail(TjpReadStatus.MissingEntry, "missing entry: " + required, required);
                // Catches duplicate names: a zip with two "patches.json" entries plus the other
                // two has four entries, passes both loops above, and fails here with "expected 3
                // entries, got 4".
                if (zip.Entries.Count != AllowedEntries.Count)
                    return Fail(TjpReadStatus.UnexpectedEntry,
                        $"expected {AllowedEntries.Count} entries, got {zip.Entries.Count}");

                // 2. Parse JSON.
                TjpManifest manifest;
                TjpPatchesDocument patches;
                TjpSignatureDocument sig;
                byte[] manifestBytes, patchesBytes;
                try
                {
                    // The raw bytes are kept, not just the parsed objects, because the hash check
                    // later must run over exactly what was stored in the archive.
                    manifestBytes = ReadEntryBytes(zip, ManifestEntry);
                    patchesBytes  = ReadEntryBytes(zip, PatchesEntry);
                    var sigBytes  = ReadEntryBytes(zip, SignatureEntry);
                    var manifestString = System.Text.Encoding.UTF8.GetString(manifestBytes);
                    var patchesString  = System.Text.Encoding.UTF8.GetString(patchesBytes);
                    var sigString      = System.Text.Encoding.UTF8.GetString(sigBytes);
                    // A JSON literal null deserialises to null and is replaced by an empty object,
                    // so it fails the schema checks below rather than causing a null reference.
                    manifest = JsonSerializer.Deserialize<TjpManifest>(manifestString) ?? new TjpManifest();
                    patches  = JsonSerializer.Deserialize<TjpPatchesDocument>(patchesString) ?? new TjpPatchesDocument();
                    sig      = JsonSerializer.Deserialize<TjpSignatureDocument>(sigString)   ?? new TjpSignatureDocument();
                }
                catch (Exception ex)
                {
                    return Fail(TjpReadStatus.InvalidJson, ex.Message);
                }

                // 3. Schema validate (cross-engine).
                var r1 = CheckManifest(manifest);
                if (r1 != null) return r1;
                var r2 = CheckPatches(patches, manifest, logger);
                if (r2 != null) return r2;
                var r3 = CheckSignature(sig);
                if (r3 != null) return r3;

                // 4. Reject any `..` / absolute path inside any file's `path`.
                foreach (var file in patches.Files)
                {
                    try { NormaliseRelPath(file.Path); }
                    catch (Exception ex) { return Fail(TjpReadStatus.PathTraversal, ex.Message, file.Path); }
                }

                // 5. Verify hashes BEFORE any further interpretation.
                //    canonical manifest bytes are the raw JSON entry bytes
                //    (which were produced by canonical stringify at export,
                //    so they already match what the producer hashed).
                var hashManifest = Sha256HexOfBytes(manifestBytes);
                var hashDoc      = Sha256HexOfBytes(patchesBytes);
                if (logger != null)
                {
                    logger("[patch-read] manifestSha256=" + sig.ManifestHash);
                    logger("[patch-read] computed_manifestSha256=" + hashManifest);
                    logger("[patch-read] payloadSha256=" + sig.PatchHash);
                    logger("[patch-read] computed_payloadSha256=" + hashDoc);
                }
                // The comparison ignores case because Sha256HexOfBytes emits lowercase hex while
                // the recorded value may use uppercase; CheckSignature has already ensured both
                // recorded hashes are 64 characters long.
                bool manifestMatch = string.Equals(hashManifest, sig.ManifestHash,
                                                   StringComparison.OrdinalIgnoreCase);
                bool payloadMatch  = string.Equals(hashDoc, sig.PatchHash,
                                                   StringComparison.OrdinalIgnoreCase);
                if (logger != null)
                    logger($"[patch-read] hash_match manifest={manifestMatch} payload={payloadMatch}");
                // The manifest mismatch is reported before the payload mismatch, and Detail
                // carries both expected and computed values for diagnosis.
                if (!manifestMatch)
                {
                    return Fail(TjpReadStatus.HashMismatch, "manifestSha256 mismatch",
                        "expected=" + sig.ManifestHash + " computed=" + hashManifest);
                }
                if (!payloadMatch)
                {
                    return Fail(TjpReadStatus.HashMismatch, "payloadSha256 mismatch",
                        "expected=" + sig.PatchHash + " computed=" + hashDoc);
                }
                if (logger != null)
                    logger("[patch-read] validation_ok=true");

                // Emit a generic engine-aware log line.
                if (logger != null)
                    logger($"[tjp-read] engine={manifest.Game.Engine} runtime={manifest.Game.Runtime} " +
                           $"ok={true}");

                // Reaching here means every check passed; the Patches document returned has any
                // alias operation types already replaced by their canonical name.
                return new TjpReadResult
                {
                    Status    = TjpReadStatus.Ok,
                    Message   = "ok",
                    Manifest  = manifest,
                    Patches   = patches,
                    Signature = sig,
                };
            }
        }

        // ============================================================ helpers

        private static string ReadEntryString(ZipArchive zip, string entryName)
        {
            var entry = zip.GetEntry(entryName) ?? throw new InvalidDataException("missing entry: " + entryName);
            using var stream = entry.Open();
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>Read raw entry bytes (used for hashes — matches producer).</summary>
        private static byte[] ReadEntryBytes(ZipArchive zip, string entryName)
        {
            // The stream is copied whole into memory so the exact stored bytes, after zip
            // decompression, can be both decoded and hashed.
            var entry = zip.GetEntry(entryName) ?? throw new InvalidDataException("missing entry: " + entryName);
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private static bool IsForbidden(string entryName)
        {
            // Backslashes are unified first so a segment such as ".git" is found in either
            // "a/.git/x" or "a\.git\x".
            var parts = entryName.Replace('\\', '/').Split('/');
            foreach (var seg in parts)
                if (ForbiddenPathSegments.Contains(seg)) return true;
            // The extension is taken from the last dot anywhere in the name, so "assets/bg.PNG"
            // yields ".png" and matches, while "a.b/c" yields ".b/c" and does not.
            int dot = entryName.LastIndexOf('.');
            if (dot >= 0)
            {
                var ext = entryName.Substring(dot).ToLowerInvariant();
                if (ForbiddenExtensions.Contains(ext)) return true;
            }
            return false;
        }

        private static TjpReadResult CheckManifest(TjpManifest m)
        {
            if (m == null) return Fail(TjpReadStatus.SchemaFailed, "manifest is null");
            // The format string and version must match exactly; version 1 is the only accepted
            // value.
            if (!string.Equals(m.Format, "cyvovik-patch", StringComparison.Ordinal))
                return Fail(TjpReadStatus.SchemaFailed, "bad format: " + m.Format);
            if (m.FormatVersion != 1)
                return Fail(TjpReadStatus.SchemaFailed, $"unsupported format_version: {m.FormatVersion}");
            if (string.IsNullOrEmpty(m.PatchKey) || string.IsNullOrEmpty(m.Filename))
                return Fail(TjpReadStatus.SchemaFailed, "patch_key / filename required");
            if (m.Game == null) return Fail(TjpReadStatus.SchemaFailed, "game manifest section required");
            // Only these two engine and runtime pairs are accepted, compared with case; for
            // example, "RPGMakerMZ" with "Electron" is rejected.
            bool engineOk = (m.Game.Engine == "TyranoScript" && m.Game.Runtime == "Electron")
                          || (m.Game.Engine == "RPGMakerMZ" && m.Game.Runtime == "NWJS");
            if (!engineOk)
                return Fail(TjpReadStatus.SchemaFailed, "game.engine/runtime must be TyranoScript/Electron or RPGMakerMZ/NWJS");
            // Only TyranoScript manifests must carry the source asar hash; RPGMakerMZ manifests
            // may leave it empty.
            if (m.Game.Engine == "TyranoScript" && string.IsNullOrEmpty(m.Game.SourceAppAsarHash))
                return Fail(TjpReadStatus.SchemaFailed, "game.source_app_asar_hash required");
            if (m.Translation == null
                || string.IsNullOrEmpty(m.Translation.StyleId)
                || string.IsNullOrEmpty(m.Translation.TargetLang))
                return Fail(TjpReadStatus.SchemaFailed, "translation.style_id / target_lang required");
            // Version must be positive, but a segment count of zero is allowed, so a manifest
            // describing an empty patch passes.
            if (m.Patch == null || m.Patch.Version <= 0 || m.Patch.SegmentCount < 0)
                return Fail(TjpReadStatus.SchemaFailed, "patch.version / segment_count required");
            return null;
        }

        private static TjpReadResult CheckPatches(
            TjpPatchesDocument p, TjpManifest manifest, System.Action<string> logger)
        {
            // A present but empty Files list passes, because the loop below has nothing to reject.
            if (p?.Files == null) return Fail(TjpReadStatus.SchemaFailed, "patches.files required");
            // Engine and runtime are read null-safely and used only in log and failure text, never
            // to choose which checks apply.
            var eng = manifest?.Game?.Engine ?? string.Empty;
            var rt  = manifest?.Game?.Runtime ?? string.Empty;
            int accepted = 0;
            int acceptedJson = 0;
            int aliasNormalised = 0;
            // Validation stops at the first bad file or operation; the counters are logged only
            // when every operation is accepted.
            foreach (var f in p.Files)
            {
                if (string.IsNullOrEmpty(f.Path))
                    return Fail(TjpReadStatus.SchemaFailed, "file.path required");
                if (string.IsNullOrEmpty(f.OriginalFileHash))
                    return Fail(TjpReadStatus.SchemaFailed, "file.original_file_hash required", f.Path);
                if (f.Operations == null)
                    return Fail(TjpReadStatus.SchemaFailed, "file.operations required", f.Path);
                foreach (var op in f.Operations)
                {
                    // Normalise the legacy alias `replace_json_path` to its
                    // canonical name. Export side always writes
                    // `replace_json_segment` so this only ever fires for
                    // legacy archives.
                    if (op.Type == OpReplaceJsonPathAlias)
                    {
                        logger?.Invoke(
                            $"[tjp-schema] op_alias from={OpReplaceJsonPathAlias} to={OpReplaceJsonSegment} " +
                            $"file={f.Path} segment_id={op.SegmentId}");
                        // The operation is rewritten in place, so the later type checks and all
                        // callers see only the canonical name.
                        op.Type = OpReplaceJsonSegment;
                        aliasNormalised++;
                    }
                    // Only the two operation types are accepted; anything else, including an empty
                    // or null type, fails with engine, runtime, operation and file in Detail.
                    if (op.Type != OpReplaceSegment && op.Type != OpReplaceJsonSegment)
                    {
                        // Surface the op inside the failure detail so op-type
                        // rejects can be told apart from schema rejects.
                        var opDetail =
                            $"engine={eng} runtime={rt} op={op.Type} file={f.Path}";
                        logger?.Invoke(
                            $"[tjp-read] operation type={op.Type} engine={eng} runtime={rt} " +
                            $"accepted=False reason=unknown_op_type file={f.Path}");
                        return Fail(TjpReadStatus.SchemaFailed,
                            "unknown op type: " + op.Type, opDetail);
                    }
                    if (string.IsNullOrEmpty(op.SegmentId) || string.IsNullOrEmpty(op.SourceHash))
                        return Fail(TjpReadStatus.SchemaFailed, "op.segment_id / source_hash required", f.Path);
                    // A null translated text is rejected but an empty string is accepted, unlike
                    // segment_id and source_hash, which must be non-empty.
                    if (op.TranslatedText == null)
                        return Fail(TjpReadStatus.SchemaFailed, "op.translated_text required", f.Path);
                    // JSON-segment operations additionally need a json_path; plain segment
                    // operations are counted without it.
                    if (op.Type == OpReplaceJsonSegment)
                    {
                        if (string.IsNullOrEmpty(op.JsonPath))
                            return Fail(TjpReadStatus.SchemaFailed, "op.json_path required for replace_json_segment", f.Path);
                        acceptedJson++;
                    }
                    else
                    {
                        accepted++;
                    }
                }
            }
            if (acceptedJson > 0)
                logger?.Invoke(
                    $"[tjp-read] operation type={OpReplaceJsonSegment} engine={eng} runtime={rt} " +
                    $"accepted=True count={acceptedJson} alias_normalised={aliasNormalised}");
            if (accepted > 0)
                logger?.Invoke(
                    $"[tjp-read] operation type={OpReplaceSegment} engine={eng} runtime={rt} " +
                    $"accepted=True count={accepted}");
            return null;
        }

        private static TjpReadResult CheckSignature(TjpSignatureDocument s)
        {
            if (s == null)
                return Fail(TjpReadStatus.SchemaFailed, "signature null");
            // 64 characters is the hex length of a 32-byte SHA-256 digest; only the length is
            // checked here, and the content is compared against computed hashes later.
            if (string.IsNullOrEmpty(s.ManifestHash) || s.ManifestHash.Length != 64)
                return Fail(TjpReadStatus.SchemaFailed, "signature.manifest_hash must be 64-char sha256 hex");
            if (string.IsNullOrEmpty(s.PatchHash) || s.PatchHash.Length != 64)
                return Fail(TjpReadStatus.SchemaFailed, "signature.patch_hash must be 64-char sha256 hex");
            return null;
        }

        /// <summary>
        /// Detail stays null unless the caller supplies one, such as the offending entry name or
        /// file path.
        /// </summary>
        private static TjpReadResult Fail(TjpReadStatus code, string message, string detail = null)
            => new TjpReadResult { Status = code, Message = message, Detail = detail };

        /// <summary>Normalise a path inside the package. Rejects backslashes,
        /// drive letters, absolute paths, and `..` traversal. Returns the
        /// forward-slash relative form (no leading slash).</summary>
        public static string NormaliseRelPath(string p)
        {
            // Thrown exceptions carry the message that ReadFromBytes copies into its PathTraversal
            // result.
            if (string.IsNullOrEmpty(p)) throw new InvalidOperationException("empty path");
            // Whitespace is trimmed after unifying separators, so " /data/x.json" is still caught
            // as absolute.
            var unified = p.Replace('\\', '/').Trim();
            // Covers drive-letter paths such as "C:/game" and any path with a leading slash, which
            // after the replace also includes "\\server\share".
            if (System.Text.RegularExpressions.Regex.IsMatch(unified, @"^[a-zA-Z]:/")
                || unified.StartsWith("/", StringComparison.Ordinal)
                || unified.StartsWith("//", StringComparison.Ordinal))
                throw new InvalidOperationException("absolute path not allowed: " + p);
            // Empty segments from repeated or trailing slashes are dropped, so
            // "data//Map001.json/" becomes "data/Map001.json".
            var parts = unified.Split('/').Where(x => x.Length > 0).ToArray();
            var cooked = new List<string>();
            foreach (var seg in parts)
            {
                // A single "." is skipped, but any ".." fails outright rather than being resolved,
                // so "a/../a/x.json" is rejected even though it stays inside the package.
                if (seg == ".") continue;
                if (seg == "..") throw new InvalidOperationException("path traversal not allowed: " + p);
                cooked.Add(seg);
            }
            // A path made only of "." segments, such as "./.", collapses to nothing and is
            // rejected here.
            if (cooked.Count == 0) throw new InvalidOperationException("empty path after normalise: " + p);
            return string.Join('/', cooked);
        }

        /// <summary>Re-serialise the element deterministically (sorted keys, no
        /// whitespace). Used by the producer and consumer to hash the same
        /// bytes regardless of insertion order in the source dictionaries.
        /// `UnsafeRelaxedJsonEscaping` so Thai glyphs / common punctuation
        /// (em-dash, apostrophes, ellipsis) are emitted verbatim rather than
        /// `\uXXXX`-escaped — keeps the canonical form human-diffable.</summary>
        public static string CanonicalStringify(System.Text.Json.JsonElement el)
        {
            var sb = new StringBuilder();
            WriteCanonical(el, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Output has no whitespace. For example, {"b": 1, "a": [true, null]} becomes
        /// {"a":[true,null],"b":1}.
        /// </summary>
        private static void WriteCanonical(System.Text.Json.JsonElement el, StringBuilder sb)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    sb.Append('{');
                    bool first = true;
                    // Keys are sorted ordinally, so uppercase sorts before lowercase. Because
                    // OrderBy is stable, duplicate property names are all written in their source
                    // order.
                    foreach (var prop in el.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(JsonEncodedString(prop.Name));
                        sb.Append(':');
                        WriteCanonical(prop.Value, sb);
                    }
                    sb.Append('}');
                    break;
                case JsonValueKind.Array:
                    sb.Append('[');
                    bool firstA = true;
                    foreach (var child in el.EnumerateArray())
                    {
                        if (!firstA) sb.Append(',');
                        firstA = false;
                        WriteCanonical(child, sb);
                    }
                    sb.Append(']');
                    break;
                case JsonValueKind.String:
                    sb.Append(JsonEncodedString(el.GetString() ?? string.Empty));
                    break;
                case JsonValueKind.Number:
                    // Numbers keep their raw text, so 1.0 and 1 stay different and hash
                    // differently.
                    sb.Append(el.GetRawText());
                    break;
                case JsonValueKind.True:  sb.Append("true");  break;
                case JsonValueKind.False: sb.Append("false"); break;
                case JsonValueKind.Null:  sb.Append("null");  break;
            }
        }

        /// <summary>Serializer options for the canonical-stringify path,
        /// allocated once. Keeps standard JSON escapes for control chars and
        /// quotes/backslashes, but emits non-ASCII characters verbatim.</summary>
        private static readonly JsonSerializerOptions s_canonicalStringOptions =
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static string JsonEncodedString(string s)
        {
            // Serialising a string produces it quoted with JSON escapes for quotes, backslashes
            // and control characters, while the relaxed encoder leaves non-ASCII characters such
            // as Thai text unescaped.
            return JsonSerializer.Serialize(s, s_canonicalStringOptions);
        }

        private static string Sha256Hex(string s)
        {
            using var sha = SHA256.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(s);
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(64);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>SHA-256 of raw bytes (used for hashing entry bytes that
        /// were produced by canonical stringify, so they're already in
        /// canonical order — no need to re-serialise).</summary>
        public static string Sha256HexOfBytes(byte[] bytes)
        {
            // Produces 64 lowercase hex characters, two per digest byte via "x2"; ComputeHash
            // throws on a null array, which Read logs and catches.
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(64);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
