/*
 * Downloads an update installer into a per-user updates folder, resuming a partial file when the
 * server honours a byte range, then checks an optional SHA256 and starts the installer. The
 * methods share no state besides the file path that GetTargetPath returns and the others take. A
 * hash mismatch deletes the file, so a later download starts from zero instead of appending to bad
 * bytes.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Downloads the new installer with optional SHA256 verification.
/// </summary>
public sealed class UpdateDownloader
{
    private readonly AppLogger? _logger;
    private const string AppFolderName = "CyvoVik";
    private const string UpdatesSubdir = "updates";

    public UpdateDownloader(AppLogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// The path depends only on the version and URL extension, so repeat calls for one release name
    /// the same file, which is what lets DownloadAsync resume it.
    /// </summary>
    public string GetTargetPath(string downloadUrl, string version)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppFolderName,
            UpdatesSubdir);
        Directory.CreateDirectory(dir);
        // Keeps only letters, digits, dots and hyphens, so "1.2.3 beta/x" becomes "1.2.3betax"; a
        // version with none of these becomes "latest".
        var safeVersion = new string(version.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
        if (string.IsNullOrEmpty(safeVersion)) safeVersion = "latest";
        var ext = ".exe";
        // A URL the Uri constructor rejects throws here and is ignored, keeping ".exe"; only the
        // three installer extensions override the default.
        try
        {
            var fromUrl = Path.GetExtension(new Uri(downloadUrl).LocalPath).ToLowerInvariant();
            if (fromUrl is ".exe" or ".msi" or ".msix") ext = fromUrl;
        }
        catch { }
        return Path.Combine(dir, $"CyvoVik-Setup-{safeVersion}{ext}");
    }

    /// <summary>Download with resume; report progress (bytesRead, totalBytes?).</summary>
    public async Task<string> DownloadAsync(
        string url,
        string targetPath,
        IProgress<(long BytesRead, long? TotalBytes)>? progress,
        CancellationToken ct)
    {
        // The existing file length is the resume offset; if the file can't be inspected the
        // download starts at zero.
        long existing = 0;
        try
        {
            var fi = new FileInfo(targetPath);
            if (fi.Exists) existing = fi.Length;
        }
        catch { existing = 0; }

        _logger?.Info($"[update-download] start url={url} resumeFrom={existing}");

        // With the client timeout disabled, only ct can stop a slow download.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
        // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead of
        // being buffered in memory.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // If the file already on disk is at least as large as the server-reported
        // full size, the previous download is complete and the server returns
        // 416 Range Not Satisfiable. Treat that as success.
        if (existing > 0 && resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            _logger?.Info($"[update-download] range_not_satisfiable existing={existing} → treat as complete");
            return targetPath;
        }

        resp.EnsureSuccessStatusCode();

        // A 200 reply to a range request carries the whole file, so the offset resets and
        // FileMode.Create below overwrites the partial file.
        var resumed = existing > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
        if (existing > 0 && !resumed)
        {
            _logger?.Info($"[update-download] server_ignored_range status={(int)resp.StatusCode} → restart from 0");
            existing = 0;
        }

        // Resumed downloads take the full size from Content-Range; otherwise it is the offset plus
        // Content-Length. Example: 10485760 bytes on disk and a 206 with total length 50000000
        // gives 50000000. With neither header, progress reports a null total.
        long? total = null;
        if (resumed && resp.Content.Headers.ContentRange?.Length is long rangeLength)
        {
            total = rangeLength;
        }
        else
        {
            var contentLength = resp.Content.Headers.ContentLength;
            if (contentLength.HasValue) total = existing + contentLength.Value;
        }

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(
            targetPath,
            resumed ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 81920, useAsync: true);

        var buffer = new byte[81920];
        long readTotal = existing;
        // A line is logged each time another whole mebibyte is crossed, counted from the resume
        // point.
        long lastLoggedMb = existing / (1024 * 1024);
        int read;
        while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            readTotal += read;
            progress?.Report((readTotal, total));
            var mb = readTotal / (1024 * 1024);
            if (mb > lastLoggedMb)
            {
                lastLoggedMb = mb;
                _logger?.Info($"[update-download] progress bytes={readTotal}{(total.HasValue ? $" total={total.Value}" : "")}");
            }
        }
        await dst.FlushAsync(ct).ConfigureAwait(false);
        _logger?.Info($"[update-download] done path={targetPath} bytes={readTotal:N0} resumed={resumed.ToString().ToLowerInvariant()}");
        return targetPath;
    }

    /// <summary>Verify SHA256 if expected hash provided. Returns true if matched.</summary>
    public async Task<bool> VerifySha256Async(string filePath, string? expectedHex, CancellationToken ct)
    {
        // A missing expected hash returns true, so callers can't tell a skipped check from a match
        // except through the warning log.
        if (string.IsNullOrWhiteSpace(expectedHex))
        {
            _logger?.Warn("[update-download] sha256 expected=(none) ok=skipped");
            return true;
        }
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        var actual = Convert.ToHexString(hash).ToLowerInvariant();
        // Lower-casing both sides and trimming the expected value lets uppercase or padded hex
        // still match.
        var expected = expectedHex.Trim().ToLowerInvariant();
        var ok = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        _logger?.Info($"[update-download] sha256 expected={expected} actual={actual} ok={ok.ToString().ToLowerInvariant()}");
        if (!ok)
        {
            // Deleting on mismatch stops a later DownloadAsync from resuming onto corrupt bytes; a
            // failed delete is only logged and false is still returned.
            try { File.Delete(filePath); } catch (Exception ex) { _logger?.Warn("[update-download] delete_failed after sha256 mismatch err=" + ex.Message); }
        }
        return ok;
    }

    /// <summary>Launch the installer. Detached so it survives app exit.</summary>
    public bool LaunchInstaller(string filePath)
    {
        try
        {
            // Shell execution lets the OS open .exe, .msi or .msix by association; only .exe gets
            // the silent, no-restart switches.
            var psi = new ProcessStartInfo(filePath) { UseShellExecute = true };
            if (string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
                psi.Arguments = "/SILENT /NORESTART";
            Process.Start(psi);
            // silent is derived from whether arguments were set, so it is true only for .exe
            // files.
            _logger?.Info($"[update-install] launch path={filePath} silent={(psi.Arguments.Length > 0).ToString().ToLowerInvariant()}");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.Error("[update-install] launch_failed path=" + filePath, ex);
            return false;
        }
    }
}
