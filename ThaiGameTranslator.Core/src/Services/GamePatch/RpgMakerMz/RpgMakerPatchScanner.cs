/*
 * Reads an RPG Maker MZ data folder and turns its player-visible strings into segment records
 * without changing any file. Scan checks the folder exists, then reads the database files listed
 * in DatabaseFiles, System.json, CommonEvents.json, Troops.json and each MapNNN.json in turn. Each
 * file is parsed with System.Text.Json, and a failed parse yields no segments for that file rather
 * than an exception. CommonEvents, Troops and Map events all pass their command lists to
 * ScanEventCommandList, so one set of command-code rules covers them. Each segment gets an id of
 * file stem plus a path-style pointer and a SHA-256 hex hash of its text; the only shared state is
 * the optional logger.
 */
using System.Text;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

/// RPG Maker MZ patch-scan stage.
///
/// Walks a known-good rpgmz project's `data/` folder and extracts translatable
/// text into [RpgMakerScanSegment] records.
///
/// Coverage:
///   - data/Actors.json, Classes.json, Skills.json, Items.json, Weapons.json,
///     Armors.json, Enemies.json, States.json — fields name/description/
///     profile/nickname/message1-4 (JSON string scalars, JSON pointer addressed)
///   - data/System.json — gameTitle, currencyUnit and every string under terms
///     (terms.basic[i], terms.commands[i], terms.params[i], nested object values)
///   - data/CommonEvents.json — each entry's list[] commands where
///     code 401 (ShowText body) and code 405 (ScrollText body) parameters are
///     extracted; code 102 (ShowChoices) extracts each choice string.
///   - data/Troops.json — troop pages list[] commands.
///   - data/MapXXX.json — map events list[] commands (same codes as above).
///
/// All extracted strings:
///   - preserve original text in [RpgMakerScanSegment.SourceText]
///   - hash the source text via SHA256 for cache invalidation
///   - do NOT perform any translation
///
/// No file is rewritten by this scanner.
public sealed class RpgMakerPatchScanner
{
    /// <summary>
    /// Optional sink for diagnostic lines; every use is null-conditional, so leaving it null makes
    /// the scanner silent without changing its results.
    /// </summary>
    private readonly Action<string>? _logger;

    /// <summary>
    /// The logger may be null; scanning behaves the same either way.
    /// </summary>
    public RpgMakerPatchScanner(Action<string>? logger = null)
    {
        _logger = logger;
    }

    /// Walk the supplied (known-good rpgmz) project directory and return
    /// all extractable segments. Returns an empty result when the directory
    /// does not exist or contains no recognised data files.
    public ScanResult Scan(string dataDir)
    {
        // Null, blank or missing paths short-circuit to an empty result with zero files and zero
        // characters instead of throwing from Directory.GetFiles below.
        if (string.IsNullOrWhiteSpace(dataDir) || !Directory.Exists(dataDir))
        {
            return new ScanResult(Array.Empty<RpgMakerScanSegment>(), 0, 0);
        }

        // Segments from all files accumulate here in the order the files are visited, and
        // filesScanned counts files that exist, including any that later fail to parse.
        var segments = new List<RpgMakerScanSegment>();
        var filesScanned = 0;

        // Database files
        foreach (var (fileName, fields) in DatabaseFiles)
        {
            // A database file that is absent is skipped without counting it or logging anything.
            var path = Path.Combine(dataDir, fileName);
            if (!File.Exists(path)) continue;
            filesScanned++;
            var fileSegs = ScanDatabaseArray(path, fileName, fields);
            // Per-field counts are logged only for fields that produced at least one segment, so a
            // file with no descriptions emits no description line.
            foreach (var field in fields)
            {
                var c = fileSegs.Count(s => s.FieldName == field);
                if (c > 0)
                    _logger?.Invoke($"[rpgmaker-db] file={fileName} field={field} count={c}");
            }
            segments.AddRange(fileSegs);
            _logger?.Invoke($"[rpgmaker-scan] file={fileName} segments={fileSegs.Count}");
        }

        // System.json
        var sysPath = Path.Combine(dataDir, "System.json");
        // System.json is handled separately because its root is an object of named settings, not
        // an array of database entries.
        if (File.Exists(sysPath))
        {
            filesScanned++;
            var sys = ScanSystem(sysPath);
            segments.AddRange(sys);
            _logger?.Invoke($"[rpgmaker-scan] file=System.json segments={sys.Count}");
        }

        // CommonEvents.json
        var ceoPath = Path.Combine(dataDir, "CommonEvents.json");
        // CommonEvents.json holds event command lists directly on each entry, unlike Troops and
        // maps, which nest them under pages.
        if (File.Exists(ceoPath))
        {
            filesScanned++;
            var ce = ScanCommonEvents(ceoPath);
            segments.AddRange(ce);
            _logger?.Invoke($"[rpgmaker-scan] file=CommonEvents.json segments={ce.Count}");
        }

        // Troops.json
        var troopsPath = Path.Combine(dataDir, "Troops.json");
        // Troops.json entries carry pages whose command lists hold battle-event text.
        if (File.Exists(troopsPath))
        {
            filesScanned++;
            var tr = ScanTroops(troopsPath);
            segments.AddRange(tr);
            _logger?.Invoke($"[rpgmaker-scan] file=Troops.json segments={tr.Count}");
        }

        // MapNNN.json — every per-map file. Excludes MapInfos.json which
        // holds only map metadata (name + order), no event text.
        foreach (var mapPath in Directory.GetFiles(dataDir, "Map*.json")
            .Where(p =>
            {
                // Only names of exactly "Map" plus three digits plus ".json" pass the regex, for
                // example Map001.json; Map1000.json and MapInfos.json are both excluded.
                var bn = Path.GetFileName(p);
                return !string.Equals(bn, "MapInfos.json", StringComparison.OrdinalIgnoreCase)
                    && System.Text.RegularExpressions.Regex.IsMatch(bn, @"^Map\d{3}\.json$");
            })
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList())
        {
            // Sorting before the loop makes map files appear in name order, so Map002 segments
            // always follow Map001 segments in the result.
            filesScanned++;
            var fileName = Path.GetFileName(mapPath);
            var map = ScanMap(mapPath, fileName);
            segments.AddRange(map);
            _logger?.Invoke($"[rpgmaker-scan] file={fileName} segments={map.Count}");
        }

        // The character total counts UTF-16 code units of each SourceText, so it reflects string
        // length, not byte size.
        var totalChars = segments.Sum(s => s.SourceText.Length);
        _logger?.Invoke($"[rpgmaker-scan] totalSegments={segments.Count} totalChars={totalChars} filesScanned={filesScanned}");

        return new ScanResult(segments, filesScanned, totalChars);
    }

    /// <summary>
    /// Maps each database file name, matched case-insensitively, to the top-level entry properties
    /// read from it; any property not listed here is never extracted, even if it holds text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> DatabaseFiles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Actors.json"] = new[] { "name", "nickname", "profile" },
        ["Classes.json"] = new[] { "name" },
        ["Skills.json"] = new[] { "name", "description", "message1", "message2" },
        ["Items.json"] = new[] { "name", "description" },
        ["Weapons.json"] = new[] { "name", "description" },
        ["Armors.json"] = new[] { "name", "description" },
        ["Enemies.json"] = new[] { "name" },
        ["States.json"] = new[] { "name", "message1", "message2", "message3", "message4" },
    };

    /// <summary>
    /// Reads a database file whose root is an array of entry objects and emits one segment per
    /// listed field that holds a non-blank string.
    /// </summary>
    private List<RpgMakerScanSegment> ScanDatabaseArray(string path, string fileName, string[] fields)
    {
        var output = new List<RpgMakerScanSegment>();
        JsonElement root;
        try
        {
            using var file = File.OpenRead(path);
            root = JsonDocument.Parse(file).RootElement;
        }
        catch (Exception ex)
        {
            // A parse or I/O failure is logged by exception type only and returns no segments,
            // leaving the other files unaffected.
            _logger?.Invoke($"[rpgmaker-scan] parse_failed file={fileName} err={ex.GetType().Name}");
            return output;
        }

        // A file whose root is not an array yields nothing, as entries are addressed by array
        // position.
        if (root.ValueKind != JsonValueKind.Array) return output;

        // The index starts at -1 and increments before the null check, so it always equals the
        // entry's real position in the array, including skipped null slots.
        var index = -1;
        foreach (var entry in root.EnumerateArray())
        {
            index++;
            // Index 0 is typically null in RPG Maker database files.
            if (entry.ValueKind != JsonValueKind.Object) continue;
            foreach (var field in fields)
            {
                // A missing field, a non-string value or a whitespace-only string each produce no
                // segment.
                if (!entry.TryGetProperty(field, out var el)) continue;
                if (el.ValueKind != JsonValueKind.String) continue;
                var text = el.GetString();
                if (string.IsNullOrWhiteSpace(text)) continue;
                var stem = Path.GetFileNameWithoutExtension(fileName);
                // For Items.json, entry 3 and field "name" give pointer "[3].name" and SegmentId
                // "Items:[3].name".
                var pointer = $"[{index}].{field}";
                output.Add(new RpgMakerScanSegment(
                    FilePath: path,
                    RelativeFilePath: "data/" + fileName,
                    JsonPath: pointer,
                    SegmentId: stem + ":" + pointer,
                    SourceText: text,
                    SourceHash: Sha256Hex(text),
                    Kind: RpgMakerSegmentKind.DatabaseField,
                    FieldName: field));
            }
        }
        return output;
    }

    /// <summary>
    /// Extracts gameTitle, currencyUnit and every string directly under terms, walking one level
    /// into arrays and objects.
    /// </summary>
    private List<RpgMakerScanSegment> ScanSystem(string path)
    {
        var output = new List<RpgMakerScanSegment>();
        JsonElement root;
        try
        {
            using var file = File.OpenRead(path);
            root = JsonDocument.Parse(file).RootElement;
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[rpgmaker-scan] parse_failed file=System.json err={ex.GetType().Name}");
            return output;
        }

        // Shared by all System.json paths; captures output and path, and drops non-string and
        // whitespace-only values.
        void TryAddString(string jsonPath, JsonElement el, string field)
        {
            if (el.ValueKind != JsonValueKind.String) return;
            var text = el.GetString();
            if (string.IsNullOrWhiteSpace(text)) return;
            output.Add(new RpgMakerScanSegment(
                FilePath: path,
                RelativeFilePath: "data/System.json",
                JsonPath: jsonPath,
                SegmentId: "System:" + jsonPath,
                SourceText: text,
                SourceHash: Sha256Hex(text),
                Kind: RpgMakerSegmentKind.SystemTerm,
                FieldName: field));
        }

        // Both top-level strings use the same text for their JSON path and field name.
        if (root.TryGetProperty("gameTitle", out var title))
            TryAddString("gameTitle", title, "gameTitle");
        if (root.TryGetProperty("currencyUnit", out var cur))
            TryAddString("currencyUnit", cur, "currencyUnit");

        // A missing terms property or one that is not an object leaves only the two top-level
        // strings.
        if (root.TryGetProperty("terms", out var terms) && terms.ValueKind == JsonValueKind.Object)
        {
            foreach (var termGroup in terms.EnumerateObject())
            {
                // Array groups are addressed by index, so a null entry at terms.basic[2] is
                // skipped but the next string still gets index 3.
                if (termGroup.Value.ValueKind == JsonValueKind.Array)
                {
                    var idx = -1;
                    foreach (var entry in termGroup.Value.EnumerateArray())
                    {
                        idx++;
                        // Every entry of an array group shares one FieldName such as
                        // "terms.basic", while JsonPath keeps the index.
                        TryAddString($"terms.{termGroup.Name}[{idx}]", entry, $"terms.{termGroup.Name}");
                    }
                }
                else if (termGroup.Value.ValueKind == JsonValueKind.Object)
                {
                    // Some term groups (e.g. terms.messages) are JSON objects; scan every
                    // nested string value so those labels are extracted too.
                    foreach (var sub in termGroup.Value.EnumerateObject())
                    {
                        // Each key of an object group gets its own FieldName, because the key
                        // identifies the label.
                        TryAddString($"terms.{termGroup.Name}.{sub.Name}", sub.Value, $"terms.{termGroup.Name}.{sub.Name}");
                    }
                }
                else
                {
                    // A group that is itself a scalar is passed straight to TryAddString, which
                    // keeps it only if it is a non-blank string.
                    TryAddString($"terms.{termGroup.Name}", termGroup.Value, $"terms.{termGroup.Name}");
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Scans each common event's command list; parse failures are swallowed without a log line,
    /// unlike the database and System scans.
    /// </summary>
    private List<RpgMakerScanSegment> ScanCommonEvents(string path)
    {
        var output = new List<RpgMakerScanSegment>();
        JsonElement root;
        try
        {
            using var file = File.OpenRead(path);
            root = JsonDocument.Parse(file).RootElement;
        }
        catch { return output; }

        if (root.ValueKind != JsonValueKind.Array) return output;

        // As in the database scan, idx counts every slot so pointers match real array positions.
        var idx = -1;
        foreach (var entry in root.EnumerateArray())
        {
            idx++;
            if (entry.ValueKind != JsonValueKind.Object) continue;
            if (!entry.TryGetProperty("list", out var list)) continue;

            // The event id is read for context in segments and logs; an entry without a numeric id
            // still gets scanned with a null id.
            int? eventId = null;
            if (entry.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                eventId = idEl.GetInt32();

            // Common events have no pages, so pageIndex is null; a command here yields a pointer
            // like "[2].list[4].parameters[0]" under stem "CommonEvents".
            var ceoSegs = ScanEventCommandList(path, "data/CommonEvents.json", "CommonEvents",
                list, $"[{idx}].list", eventId, null);
            // Only ShowText and choice segments are counted for the log; scroll-text segments are
            // kept in output but not logged here.
            var ceoShow = ceoSegs.Count(s => s.Kind == RpgMakerSegmentKind.EventShowText);
            var ceoChoices = ceoSegs.Count(s => s.Kind == RpgMakerSegmentKind.EventChoice);
            if (ceoShow > 0)
                _logger?.Invoke($"[rpgmaker-event] show_text file=CommonEvents.json eventId={eventId} page=- lines={ceoShow}");
            if (ceoChoices > 0)
                _logger?.Invoke($"[rpgmaker-event] choices file=CommonEvents.json count={ceoChoices}");
            output.AddRange(ceoSegs);
        }

        return output;
    }

    /// <summary>
    /// Walks each troop's pages and scans every page's command list.
    /// </summary>
    private List<RpgMakerScanSegment> ScanTroops(string path)
    {
        var output = new List<RpgMakerScanSegment>();
        JsonElement root;
        try
        {
            using var file = File.OpenRead(path);
            root = JsonDocument.Parse(file).RootElement;
        }
        catch { return output; }

        if (root.ValueKind != JsonValueKind.Array) return output;

        var idx = -1;
        foreach (var troop in root.EnumerateArray())
        {
            idx++;
            if (troop.ValueKind != JsonValueKind.Object) continue;

            int? eventId = null;
            if (troop.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                eventId = idEl.GetInt32();

            // A troop without a pages array is skipped entirely, but its position still consumes
            // an index.
            if (!troop.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array) continue;

            // pageIdx follows the page's array position and is stored on each segment as
            // PageIndex.
            var pageIdx = -1;
            foreach (var page in pages.EnumerateArray())
            {
                pageIdx++;
                if (!page.TryGetProperty("list", out var list)) continue;
                // For troop 1, page 0, command 3 the pointer is
                // "[1].pages[0].list[3].parameters[0]" with stem "Troops".
                var pageSegs = ScanEventCommandList(path, "data/Troops.json", "Troops",
                    list, $"[{idx}].pages[{pageIdx}].list", eventId, pageIdx);
                var pageShow = pageSegs.Count(s => s.Kind == RpgMakerSegmentKind.EventShowText);
                if (pageShow > 0)
                    _logger?.Invoke($"[rpgmaker-event] show_text file=Troops.json eventId={eventId} page={pageIdx} lines={pageShow}");
                output.AddRange(pageSegs);
            }
        }

        return output;
    }

    /// <summary>
    /// Map files differ from Troops only in that the root is an object whose events array holds the
    /// entries.
    /// </summary>
    private List<RpgMakerScanSegment> ScanMap(string path, string fileName)
    {
        var output = new List<RpgMakerScanSegment>();
        JsonElement root;
        try
        {
            using var file = File.OpenRead(path);
            root = JsonDocument.Parse(file).RootElement;
        }
        catch { return output; }

        // A root that is not an object, or lacks an events array, yields no segments.
        if (root.ValueKind != JsonValueKind.Object) return output;
        if (!root.TryGetProperty("events", out var events)) return output;
        if (events.ValueKind != JsonValueKind.Array) return output;

        var idx = -1;
        // The stem keeps the map number, so segments from different maps never share a SegmentId.
        var fileStem = Path.GetFileNameWithoutExtension(fileName);
        foreach (var ev in events.EnumerateArray())
        {
            idx++;
            if (ev.ValueKind != JsonValueKind.Object) continue;

            int? eventId = null;
            if (ev.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                eventId = idEl.GetInt32();

            if (!ev.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array) continue;

            var pageIdx = -1;
            foreach (var page in pages.EnumerateArray())
            {
                pageIdx++;
                if (!page.TryGetProperty("list", out var list)) continue;
                // For Map002.json, event 5, page 0, command 7 the id is
                // "Map002:events[5].pages[0].list[7].parameters[0]".
                var pageSegs = ScanEventCommandList(path, "data/" + fileName, fileStem, list,
                    $"events[{idx}].pages[{pageIdx}].list", eventId, pageIdx);
                var pageShow = pageSegs.Count(s => s.Kind == RpgMakerSegmentKind.EventShowText);
                if (pageShow > 0)
                    _logger?.Invoke($"[rpgmaker-event] show_text file={fileName} eventId={eventId} page={pageIdx} lines={pageShow}");
                output.AddRange(pageSegs);
            }
        }

        return output;
    }

    /// Walks an RPG Maker event command list (CommonEvents / Troops pages / Map events)
    /// and extracts:
    ///   code 401 (ShowText body) parameters[*]    → EventShowText segments
    ///   code 405 (ScrollText body) parameters[*]  → SystemTerm segments
    ///   code 102 (ShowChoices) params[0][*]       → EventChoice segments
    private List<RpgMakerScanSegment> ScanEventCommandList(
        string filePath,
        string relPath,
        string fileStem,
        JsonElement list,
        string jsonPathPrefix,
        int? eventId,
        int? pageIndex)
    {
        var output = new List<RpgMakerScanSegment>();
        // A list that is not an array is treated as empty.
        if (list.ValueKind != JsonValueKind.Array) return output;

        // cmdIdx counts every element, including skipped non-objects, so CommandIndex and pointers
        // address the real position in the list.
        var cmdIdx = -1;
        foreach (var cmd in list.EnumerateArray())
        {
            cmdIdx++;
            if (cmd.ValueKind != JsonValueKind.Object) continue;
            // Commands without a numeric code are ignored; commands with other codes fall through
            // both branches and add nothing.
            if (!cmd.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number) continue;
            var code = codeEl.GetInt32();

            // Body text is chosen by the 401 and 405 codes alone; the header commands before them
            // are not read.
            if (code == CODE_SHOW_TEXT_BODY || code == CODE_SCROLL_TEXT_BODY)
            {
                // Body segment: each string parameter is recorded.
                // The 101/105 header at the start of this chain provides the
                // face/background/position context; here we record the body.
                if (cmd.TryGetProperty("parameters", out var bparams) && bparams.ValueKind == JsonValueKind.Array)
                {
                    var pidx = -1;
                    foreach (var p in bparams.EnumerateArray())
                    {
                        pidx++;
                        if (p.ValueKind != JsonValueKind.String) continue;
                        var text = p.GetString();
                        // Only null or empty strings are dropped here, so whitespace-only body
                        // lines are kept, unlike database fields and choices.
                        if (string.IsNullOrEmpty(text)) continue;
                        // The pointer names the exact parameter slot, so a body command with two
                        // strings yields parameters[0] and parameters[1].
                        var pointer = $"{jsonPathPrefix}[{cmdIdx}].parameters[{pidx}]";
                        output.Add(new RpgMakerScanSegment(
                            FilePath: filePath,
                            RelativeFilePath: relPath,
                            JsonPath: pointer,
                            SegmentId: fileStem + ":" + pointer,
                            SourceText: text,
                            SourceHash: Sha256Hex(text),
                            Kind: code == CODE_SHOW_TEXT_BODY
                                ? RpgMakerSegmentKind.EventShowText
                                : RpgMakerSegmentKind.SystemTerm,
                            FieldName: null,
                            EventId: eventId,
                            PageIndex: pageIndex,
                            CommandIndex: cmdIdx));
                    }
                }
                // Skips the choice check, which a body code can never match.
                continue;
            }

            // A ShowChoices command whose parameters are missing or not an array adds nothing.
            if (code == CODE_SHOW_CHOICES && cmd.TryGetProperty("parameters", out var cparams) && cparams.ValueKind == JsonValueKind.Array)
            {
                // parameters[0] is the choice list array; each entry is a string.
                var firstParam = cparams.EnumerateArray().FirstOrDefault();
                // An empty parameters array gives a default element whose kind is Undefined, and a
                // first parameter that is not an array likewise skips the command.
                if (firstParam.ValueKind != JsonValueKind.Array) continue;
                var cidx = -1;
                foreach (var choice in firstParam.EnumerateArray())
                {
                    cidx++;
                    if (choice.ValueKind != JsonValueKind.String) continue;
                    var text = choice.GetString();
                    // Whitespace-only choices are dropped, and cidx still advances so later
                    // choices keep their real positions.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var pointer = $"{jsonPathPrefix}[{cmdIdx}].parameters[0][{cidx}]";
                    output.Add(new RpgMakerScanSegment(
                        FilePath: filePath,
                        RelativeFilePath: relPath,
                        JsonPath: pointer,
                        SegmentId: fileStem + ":" + pointer,
                        SourceText: text,
                        SourceHash: Sha256Hex(text),
                        Kind: RpgMakerSegmentKind.EventChoice,
                        FieldName: null,
                        EventId: eventId,
                        PageIndex: pageIndex,
                        CommandIndex: cmdIdx));
                }
            }
        }

        return output;
    }

    // RPG Maker MZ event-command codes.
    private const int CODE_SHOW_TEXT = 101;
    /// <summary>
    /// Only the body and choice codes drive extraction; the header codes 101 and 105 are declared
    /// but not tested.
    /// </summary>
    private const int CODE_SHOW_TEXT_BODY = 401;
    private const int CODE_SHOW_CHOICES = 102;
    private const int CODE_SCROLL_TEXT = 105;
    private const int CODE_SCROLL_TEXT_BODY = 405;

    /// <summary>
    /// Returns the SHA-256 of the text's UTF-8 bytes as 64 lowercase hex characters, so identical
    /// text always gets the same hash.
    /// </summary>
    private static string Sha256Hex(string text)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(text);
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        // Each of the 32 hash bytes becomes two hex digits, for example 0x0a gives "0a".
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// FilesScanned counts files that existed, including any that failed to parse, and TotalChars
    /// is the summed length of all segment texts.
    /// </summary>
    public sealed record ScanResult(
        IReadOnlyList<RpgMakerScanSegment> Segments,
        int FilesScanned,
        int TotalChars);
}
