/*
 * Keeps a channel's files on disk matching a remote manifest. DownloadManifestAsync fetches the
 * manifest and normalizes its BaseUrl to end with a slash, and SyncChannelAsync consumes that
 * manifest. SyncChannelAsync first scans every listed file and queues those that are missing or
 * changed. It then streams each queued file to disk, reporting byte-weighted progress and speed,
 * and checks the result against the manifest's SHA-256 and size. Manifest paths are confined to
 * the channel folder by ResolveUnderRoot, and one HttpClient serves every request an instance
 * makes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TelvaVel.Launcher.Models;

namespace TelvaVel.Launcher.Services;

public sealed class PatchService
{
    /// <summary>
    /// One client is reused for all manifest and file requests of this instance, with a timeout
    /// long enough for large downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Case-insensitive matching lets manifest keys in either casing bind to PatchManifest
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public async Task<PatchManifest> DownloadManifestAsync(string patchBase, string channel, CancellationToken ct)
    {
        // A null base becomes empty and trailing slashes are dropped, so base "x/patch/" with
        // channel "live" gives "x/patch/live/manifest.json".
        var baseTrim = (patchBase ?? "").TrimEnd('/');
        var path = $"{baseTrim}/{channel}/manifest.json";
        LauncherLog.Write($"Fetching manifest {path}");
        using var resp = await _http.GetAsync(path, ct);
        // A non-success status throws HttpRequestException before any body is parsed; a JSON null
        // body throws InvalidOperationException.
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        var m = await JsonSerializer.DeserializeAsync<PatchManifest>(stream, JsonOpts, ct)
                ?? throw new InvalidOperationException("Empty manifest");

        // Without a BaseUrl, files are fetched from beside the manifest in the channel folder.
        if (string.IsNullOrWhiteSpace(m.BaseUrl))
        {
            m.BaseUrl = $"{baseTrim}/{channel}/";
        }

        if (!m.BaseUrl.EndsWith('/'))
        {
            m.BaseUrl += "/";
        }

        return m;
    }

    /// <summary>
    /// Scans the whole manifest before downloading anything, then fetches queued files in manifest
    /// order; forceRecheck queues every file without hashing. It throws on a path outside the
    /// channel folder, on cancellation, on HTTP failure, or on a hash or size mismatch, and files
    /// finished before the failure stay on disk.
    /// </summary>
    public async Task SyncChannelAsync(
        PatchManifest manifest,
        string installRoot,
        string channelFolder,
        bool forceRecheck,
        IProgress<(double Fraction, string Speed, string Status)> progress,
        CancellationToken ct)
    {
        var destRoot = Path.Combine(installRoot, channelFolder);
        Directory.CreateDirectory(destRoot);

        var toDownload = new List<(PatchFileEntry File, string Dest)>();
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Manifest paths use forward slashes and are converted to the local separator before
            // resolving.
            var rel = (file.Path ?? "").Replace('/', Path.DirectorySeparatorChar);
            var dest = ResolveUnderRoot(destRoot, rel);
            // Existing files are hashed only when no recheck is forced.
            var need = forceRecheck || !File.Exists(dest);
            if (!need)
            {
                var h = await HashFileAsync(dest, ct);
                // The hash is checked before the size, so a file of the wrong size is still read
                // in full first. Size 0 means unknown, so only the hash counts.
                if (!string.Equals(h, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    need = true;
                }
                else if (file.Size > 0 && new FileInfo(dest).Length != file.Size)
                {
                    need = true;
                }
            }

            if (need)
            {
                toDownload.Add((file, dest));
            }
        }

        // Progress is weighted by declared sizes, with negative sizes counted as zero; for files
        // of 300 and 700 bytes the total is 1000, so after the first file the fraction is 0.3.
        var totalBytes = toDownload.Sum(t => Math.Max(0L, t.File.Size));
        if (totalBytes == 0 && toDownload.Count == 0)
        {
            progress.Report((1.0, "0 B/s", $"{manifest.Channel}: up to date ({manifest.Files.Count} files)"));
            return;
        }

        // Files are queued but all declare size 0; a total of 1 avoids dividing by zero, and
        // Math.Min below keeps the fraction at most 1.0.
        if (totalBytes == 0)
        {
            totalBytes = 1;
        }

        long doneBytes = 0;
        var sw = Stopwatch.StartNew();
        foreach (var (file, dest) in toDownload)
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var dl = CombineUrl(manifest.BaseUrl, file.Path);
            // Reported before the file opens so the status names it even if the first read is
            // slow.
            progress.Report((Math.Min(1.0, doneBytes / (double)totalBytes), FormatSpeed(doneBytes, sw.Elapsed), "Downloading " + file.Path));
            LauncherLog.Write($"GET {dl} -> {dest}");
            await using var respStream = await _http.GetStreamAsync(dl, ct);
            // FileMode.Create truncates any existing copy, so a stale file is overwritten rather
            // than appended to.
            await using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await respStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Bytes actually read drive progress, so a file larger than declared can push
                    // doneBytes past the total; Math.Min caps the fraction.
                    doneBytes += read;
                    var frac = Math.Min(1.0, doneBytes / (double)totalBytes);
                    progress.Report((frac, FormatSpeed(doneBytes, sw.Elapsed), "Downloading " + file.Path));
                }
            }

            // The written file is re-read and hashed; on a mismatch it is deleted, with a delete
            // failure ignored, and the exception stops the whole sync, so a later scan queues the
            // file again.
            var actual = await HashFileAsync(dest, ct);
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(dest);
                }
                catch
                {
                    // ignore
                }

                throw new InvalidOperationException($"SHA256 mismatch for {file.Path}: expected {file.Sha256}, got {actual}");
            }

            // A size mismatch throws but leaves the file in place.
            var actualSize = new FileInfo(dest).Length;
            if (file.Size > 0 && actualSize != file.Size)
            {
                throw new InvalidOperationException($"Size mismatch for {file.Path}: expected {file.Size}, got {actualSize}");
            }
        }

        progress.Report((1.0, FormatSpeed(doneBytes, sw.Elapsed), $"{manifest.Channel}: synced {toDownload.Count} file(s), v{manifest.Version}"));
    }

    /// <summary>
    /// Resolves relative against root and throws unless the result stays inside it, ignoring case.
    /// The separator added to the prefix keeps a sibling such as "live2" from passing as inside
    /// "live"; with root "C:\G\live", "..\x" resolves to "C:\G\x" and throws.
    /// </summary>
    private static string ResolveUnderRoot(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root);
        var rootPrefix = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Manifest path is outside the channel folder: {relative}");
        }

        return full;
    }

    private static string CombineUrl(string baseUrl, string relativePath)
    {
        var b = baseUrl.TrimEnd('/');
        // Backslashes become forward slashes and leading slashes are stripped, so "base/" with
        // "\data\a.pak" gives "base/data/a.pak".
        var r = (relativePath ?? "").Replace('\\', '/').TrimStart('/');
        return $"{b}/{r}";
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct);
        // Gives the lowercase hex of the 32-byte digest; callers compare ignoring case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string FormatSpeed(long bytes, TimeSpan elapsed)
    {
        // Under 50 ms the rate would be unreliable, so a placeholder is shown instead.
        if (elapsed.TotalSeconds < 0.05)
        {
            return "…";
        }

        // Averages over everything downloaded since the stopwatch started: 3,145,728 bytes in 2 s
        // is 1,572,864 B/s, shown as "1.50 MB/s".
        var bps = bytes / elapsed.TotalSeconds;
        if (bps >= 1024 * 1024)
        {
            return $"{bps / (1024 * 1024):0.00} MB/s";
        }

        if (bps >= 1024)
        {
            return $"{bps / 1024:0.0} KB/s";
        }

        return $"{bps:0} B/s";
    }
}
