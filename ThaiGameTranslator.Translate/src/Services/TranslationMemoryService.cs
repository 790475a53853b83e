#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services
{
    /// <summary>
    /// Persistent SQLite-backed translation cache keyed by
    /// (style_id, normalised source-text hash).
    ///
    /// Schema
    /// ──────
    /// translation_memory
    ///   id              INTEGER  PRIMARY KEY AUTOINCREMENT
    ///   style_id        TEXT     NOT NULL
    ///   source_hash     TEXT     NOT NULL
    ///   source_text     TEXT     NOT NULL
    ///   translated_text TEXT     NOT NULL
    ///   source_type     TEXT     NOT NULL
    ///   created_at      TEXT     NOT NULL   ISO-8601 UTC
    ///   updated_at      TEXT     NOT NULL   ISO-8601 UTC
    ///   UNIQUE(style_id, source_hash)
    ///
    /// All public methods are synchronous (SQLite operations remain quick) so
    /// they can be safely called from the translation hot-path without risk of
    /// deadlock.
    /// </summary>
    public sealed class TranslationMemoryService : ITranslationMemoryService
    {
        /// <summary>Placeholder prefixes that must never appear in memory rows.</summary>
        private const string AiMockPrefixGeneric = "[AI จะแปลตามหมวด:";
        /// <summary>
        /// Both prefixes are also matched by hand-written LIKE patterns in EnsureCreated and by
        /// literals in TranslationService, so changing either text means changing all three places
        /// to keep them agreeing.
        /// </summary>
        private const string AiMockPrefixUnknownStyle = "[ยังไม่ได้เลือกหมวดแปล]";

        private readonly HashService _hash;
        private readonly string _connectionString;

        public TranslationMemoryService(AppDataPathService paths, HashService hash)
        {
            _hash = hash;
            string dbPath = paths.GetDatabasePath();

            // Shared cache lets the short-lived connections opened by every method share one page
            // cache, and ReadWriteCreate makes the first Open create the file if it is absent.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode       = SqliteOpenMode.ReadWriteCreate,
                Cache      = SqliteCacheMode.Shared,
            }.ToString();
        }

        // ---------------------------------------------------------------- //
        // ITranslationMemoryService                                         //
        // ---------------------------------------------------------------- //

        /// <inheritdoc/>
        public void EnsureCreated()
        {
            using SqliteConnection conn = new(_connectionString);
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText =
                """
                CREATE TABLE IF NOT EXISTS translation_memory (
                    id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    style_id        TEXT NOT NULL,
                    source_hash     TEXT NOT NULL,
                    source_text     TEXT NOT NULL,
                    translated_text TEXT NOT NULL,
                    source_type     TEXT NOT NULL,
                    created_at      TEXT NOT NULL,
                    updated_at      TEXT NOT NULL,
                    UNIQUE(style_id, source_hash)
                );
                CREATE INDEX IF NOT EXISTS idx_translation_memory_style_hash
                    ON translation_memory(style_id, source_hash);
                """;
            cmd.ExecuteNonQuery();

            // Startup cleanup: delete rows that should never have been stored.
            // - AiMock source type
            // - Empty translated text
            // - No-op rows (translated == source)
            // - Rows whose translation starts with one of the placeholder prefixes
            using SqliteCommand cleanCmd = conn.CreateCommand();
            // The LIKE patterns spell out the placeholder prefixes as literals, so they must stay
            // in step with the two constants; unlike IsInvalidEntry, this sweep does not remove
            // InvalidIdentity, Error or Skip rows, which Find deletes lazily instead.
            cleanCmd.CommandText =
                """
                DELETE FROM translation_memory
                WHERE source_type = 'AiMock'
                   OR LENGTH(TRIM(translated_text)) = 0
                   OR TRIM(translated_text) = TRIM(source_text)
                   OR translated_text LIKE '[AI จะแปลตามหมวด:%'
                   OR translated_text LIKE '[ยังไม่ได้เลือกหมวดแปล]%';
                """;
            cleanCmd.ExecuteNonQuery();
        }

        /// <inheritdoc/>
        public TranslationMemoryEntry? Find(string styleId, string sourceText)
        {
            // An empty style id is never written by Save or BulkImport, so no row could match and
            // the lookup is skipped.
            if (string.IsNullOrEmpty(styleId)) return null;

            // Rows are keyed by the hash, not the raw text, so any two inputs that ComputeKey maps
            // to the same key share one row.
            string hash = _hash.ComputeKey(sourceText);

            using SqliteConnection conn = new(_connectionString);
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText =
                """
                SELECT id, style_id, source_hash, source_text, translated_text,
                       source_type, created_at, updated_at
                FROM   translation_memory
                WHERE  style_id = $sid AND source_hash = $hash
                LIMIT  1;
                """;
            cmd.Parameters.AddWithValue("$sid",  styleId);
            cmd.Parameters.AddWithValue("$hash", hash);

            using SqliteDataReader reader = cmd.ExecuteReader();
            // The UNIQUE(style_id, source_hash) constraint allows at most one row, so LIMIT 1 and
            // a single Read are enough.
            if (!reader.Read()) return null;

            string sourceTextCol    = reader.GetString(3);
            string translatedTextCol = reader.GetString(4);
            string sourceTypeCol    = reader.GetString(5);

            // Defensive read-path guard: skip stale/invalid rows left over from
            // before the write-path guard existed (or from the startup cleanup).
            if (IsInvalidEntry(translatedTextCol, sourceTextCol, sourceTypeCol))
            {
                // Delete the bad row so it doesn't keep triggering this path.
                reader.Close();
                // The reader must be closed before the delete runs on the same connection; a
                // failed delete is swallowed so the caller still gets the null miss.
                try
                {
                    using SqliteCommand delCmd = conn.CreateCommand();
                    delCmd.CommandText =
                        """
                        DELETE FROM translation_memory
                        WHERE style_id = $sid AND source_hash = $hash;
                        """;
                    delCmd.Parameters.AddWithValue("$sid",  styleId);
                    delCmd.Parameters.AddWithValue("$hash", hash);
                    delCmd.ExecuteNonQuery();
                }
                catch { /* best-effort cleanup */ }

                return null;
            }

            return new TranslationMemoryEntry(
                Id:             reader.GetInt64(0),
                StyleId:        reader.GetString(1),
                SourceHash:     reader.GetString(2),
                SourceText:     sourceTextCol,
                TranslatedText: translatedTextCol,
                SourceType:     sourceTypeCol,
                CreatedAt:      ParseDate(reader.GetString(6)),
                UpdatedAt:      ParseDate(reader.GetString(7)));
        }

        /// <inheritdoc/>
        public void Save(
            string styleId,
            string sourceText,
            string translatedText,
            TranslationSource sourceType)
        {
            // Save silently does nothing for an empty style id, matching Find and Delete, which
            // would never reach such a row.
            if (string.IsNullOrEmpty(styleId)) return;

            // Defensive write-path guard: silently discard rows that should
            // never be stored in translation memory.
            if (IsInvalidEntry(translatedText ?? string.Empty,
                               sourceText     ?? string.Empty,
                               sourceType.ToString()))
                return;

            // sourceText may be null here; the hash is computed on it as passed, while the stored
            // source_text column falls back to the empty string.
            string hash = _hash.ComputeKey(sourceText);
            // Round-trip "O" format keeps the UTC kind so ParseDate can read it back with
            // RoundtripKind.
            string now  = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            using SqliteConnection conn = new(_connectionString);
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // The upsert keeps created_at from the first insert and only refreshes updated_at, so
            // re-saving the same text never resets its creation time.
            cmd.CommandText =
                """
                INSERT INTO translation_memory
                    (style_id, source_hash, source_text, translated_text,
                     source_type, created_at, updated_at)
                VALUES
                    ($sid, $hash, $src, $trg, $type, $now, $now)
                ON CONFLICT(style_id, source_hash) DO UPDATE SET
                    source_text     = excluded.source_text,
                    translated_text = excluded.translated_text,
                    source_type     = excluded.source_type,
                    updated_at      = excluded.updated_at;
                """;
            cmd.Parameters.AddWithValue("$sid",  styleId);
            cmd.Parameters.AddWithValue("$hash", hash);
            cmd.Parameters.AddWithValue("$src",  sourceText     ?? string.Empty);
            cmd.Parameters.AddWithValue("$trg",  translatedText ?? string.Empty);
            cmd.Parameters.AddWithValue("$type", sourceType.ToString());
            cmd.Parameters.AddWithValue("$now",  now);
            cmd.ExecuteNonQuery();
        }

        /// <inheritdoc/>
        public void Delete(string styleId, string sourceText)
        {
            if (string.IsNullOrEmpty(styleId)) return;

            string hash = _hash.ComputeKey(sourceText);

            using SqliteConnection conn = new(_connectionString);
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText =
                """
                DELETE FROM translation_memory
                WHERE style_id = $sid AND source_hash = $hash;
                """;
            cmd.Parameters.AddWithValue("$sid",  styleId);
            cmd.Parameters.AddWithValue("$hash", hash);
            cmd.ExecuteNonQuery();
        }

        /// <inheritdoc/>
        public int BulkImport(IEnumerable<PackImportRow> rows)
        {
            // A null sequence counts as zero imported rows rather than throwing.
            if (rows is null) return 0;

            int count = 0;
            using SqliteConnection conn = new(_connectionString);
            conn.Open();

            using SqliteTransaction tx = conn.BeginTransaction();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // One prepared command with reused parameters runs inside a single transaction, so the
            // import either commits every accepted row or none if any insert throws.
            cmd.CommandText =
                """
                INSERT INTO translation_memory
                    (style_id, source_hash, source_text, translated_text,
                     source_type, created_at, updated_at)
                VALUES
                    ($sid, $hash, $src, $trg, $type, $now, $now)
                ON CONFLICT(style_id, source_hash) DO UPDATE SET
                    source_text     = excluded.source_text,
                    translated_text = excluded.translated_text,
                    source_type     = excluded.source_type,
                    updated_at      = excluded.updated_at;
                """;

            SqliteParameter pSid  = cmd.CreateParameter(); pSid.ParameterName  = "$sid";  cmd.Parameters.Add(pSid);
            SqliteParameter pHash = cmd.CreateParameter(); pHash.ParameterName = "$hash"; cmd.Parameters.Add(pHash);
            SqliteParameter pSrc  = cmd.CreateParameter(); pSrc.ParameterName  = "$src";  cmd.Parameters.Add(pSrc);
            SqliteParameter pTrg  = cmd.CreateParameter(); pTrg.ParameterName  = "$trg";  cmd.Parameters.Add(pTrg);
            SqliteParameter pType = cmd.CreateParameter(); pType.ParameterName = "$type"; cmd.Parameters.Add(pType);
            SqliteParameter pNow  = cmd.CreateParameter(); pNow.ParameterName  = "$now";  cmd.Parameters.Add(pNow);

            // Every imported row gets the same timestamp, taken once before the loop.
            string now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            foreach (PackImportRow row in rows)
            {
                if (row is null)                    continue;
                if (string.IsNullOrEmpty(row.StyleId))    continue;
                if (string.IsNullOrEmpty(row.SourceText))  continue;

                string trg  = row.TranslatedText ?? string.Empty;
                // Rows without a source type are stored as "Pack", which passes the
                // Skip/Error/AiMock checks in IsInvalidEntry.
                string type = string.IsNullOrEmpty(row.SourceType) ? "Pack" : row.SourceType;

                // Defensive write-path guard: skip invalid rows silently.
                if (IsInvalidEntry(trg, row.SourceText, type)) continue;

                pSid.Value  = row.StyleId;
                pHash.Value = _hash.ComputeKey(row.SourceText);
                pSrc.Value  = row.SourceText;
                pTrg.Value  = trg;
                pType.Value = type;
                pNow.Value  = now;
                cmd.ExecuteNonQuery();
                // Count reflects only rows actually written, not rows skipped by the guards; a
                // later duplicate key in the same batch overwrites an earlier one but is still
                // counted.
                count++;
            }

            tx.Commit();
            return count;
        }

        // ---------------------------------------------------------------- //
        // Private helpers                                                     //
        // ---------------------------------------------------------------- //

        /// <summary>
        /// Returns true when the combination of <paramref name="translatedText"/>,
        /// <paramref name="sourceText"/>, and <paramref name="sourceType"/> must
        /// never be stored in (or returned from) the translation memory database.
        /// </summary>
        private static bool IsInvalidEntry(
            string translatedText,
            string sourceText,
            string sourceType)
        {
            // 1. Empty / whitespace-only translated text.
            if (string.IsNullOrWhiteSpace(translatedText)) return true;

            // 2. AiMock source type — AI unavailable placeholder, not a real translation.
            if (string.Equals(sourceType, TranslationSource.AiMock.ToString(),
                StringComparison.OrdinalIgnoreCase)) return true;

            // 3. InvalidIdentity — AI returned the source text unchanged; the result
            //    should be discarded and the term restored to source.
            if (string.Equals(sourceType, TranslationSource.InvalidIdentity.ToString(),
                StringComparison.OrdinalIgnoreCase)) return true;

            // 3b. Error — AI returned an error or unusable response.
            if (string.Equals(sourceType, TranslationSource.Error.ToString(),
                StringComparison.OrdinalIgnoreCase)) return true;

            // 3c. SkipGlossaryTerm / SkipCodeOrPath — translation was deliberately
            //     skipped; the "translation" is the original text and must never be
            //     stored or returned from memory.
            if (sourceType.StartsWith("Skip", StringComparison.OrdinalIgnoreCase)) return true;

            // 3d. Error* variants — any Error sub-type must never be stored.
            if (sourceType.StartsWith("Error", StringComparison.OrdinalIgnoreCase)) return true;

            // 4. No-op: translated text identical to source text.
            if (string.Equals(translatedText.Trim(), sourceText.Trim(),
                StringComparison.Ordinal)) return true;

            // 5. AI placeholder prefixes.
            if (translatedText.StartsWith(AiMockPrefixGeneric,
                StringComparison.Ordinal)) return true;

            // Ordinal prefix checks match the placeholder bytes exactly, with no culture-specific
            // folding of the Thai text.
            if (translatedText.StartsWith(AiMockPrefixUnknownStyle,
                StringComparison.Ordinal)) return true;

            return false;
        }

        /// <summary>
        /// RoundtripKind keeps the UTC kind stored by Save; a malformed date string throws out of
        /// Find.
        /// </summary>
        private static DateTime ParseDate(string iso) =>
            DateTime.Parse(iso, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind);
    }
}
