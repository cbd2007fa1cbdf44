/*
 * Runs PatchService end to end against a TestServer that serves a manifest for the launcher
 * channel and the raw text of each file. Each test syncs into a temp install folder, then checks
 * the files on disk. It also counts file fetches from the server's request log, which shows what a
 * sync downloaded: matching local files are skipped, changed ones are fetched again, and
 * forceRecheck fetches all of them. The failing cases check that a hash mismatch, or a path
 * leaving the channel folder, throws InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelvaVel.Launcher.Models;
using TelvaVel.Launcher.Services;

namespace TelvaVel.Launcher.Tests;

/// <summary>
/// Each test serves a "launcher" channel of two files and syncs it as RunPatchAsync does.
/// </summary>
public sealed class PatchServiceTests : IDisposable, IProgress<(double Fraction, string Speed, string Status)>
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty install folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _install = Directory.CreateTempSubdirectory("telvavel-install-").FullName;
    /// <summary>
    /// Maps path to served content; changing a value later changes what is served but not the
    /// manifest hash, which is how a mismatch is made.
    /// </summary>
    private readonly Dictionary<string, string> _served = new() { ["a.txt"] = "alpha", ["data/b.txt"] = "bravo" };
    /// <summary>
    /// The handler serializes this live list on every manifest request, so tests can change sizes
    /// or add entries before syncing.
    /// </summary>
    private readonly List<PatchFileEntry> _manifestFiles;
    private readonly TestServer _server;
    /// <summary>
    /// Starts at -1, so the later 1.0 check proves that a report was made.
    /// </summary>
    private double _lastFraction = -1;

    public PatchServiceTests()
    {
        // Sha256 is lowercase hex of the UTF-8 bytes, and Size is the UTF-8 byte count, e.g. 5 for
        // alpha.
        _manifestFiles = _served.Select(f => new PatchFileEntry
        {
            Path = f.Key,
            Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))).ToLowerInvariant(),
            Size = Encoding.UTF8.GetByteCount(f.Value),
        }).ToList();
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        _server = new TestServer((req, _) =>
        {
            // Strips the /patch/launcher/ prefix so that a path like data/b.txt matches its
            // _served key.
            var path = req.RawUrl!["/patch/launcher/".Length..];
            if (path == "manifest.json")
                return (200, JsonSerializer.Serialize(new { channel = "launcher", version = "3", files = _manifestFiles }, web));
            return _served.TryGetValue(path, out var body) ? (200, body) : (404, "");
        });
    }

    /// <summary>
    /// Keeps only the last fraction; the speed and status text are dropped.
    /// </summary>
    void IProgress<(double Fraction, string Speed, string Status)>.Report((double Fraction, string Speed, string Status) value) =>
        _lastFraction = value.Fraction;

    /// <summary>
    /// Manifest requests are left out, so a full sync of both files adds two.
    /// </summary>
    private int Downloads => _server.Requests.Count(r => !r.EndsWith("manifest.json"));

    private string Local(string path) => Path.Combine(_install, "launcher", path);

    private async Task SyncAsync(bool forceRecheck)
    {
        var patch = new PatchService();
        var manifest = await patch.DownloadManifestAsync(_server.BaseUrl + "/patch", "launcher", default);
        await patch.SyncChannelAsync(manifest, _install, "launcher", forceRecheck, this, default);
    }

    [Fact]
    public async Task Sync_PutsFilesInChannelFolder_AndSecondSyncDownloadsNothing()
    {
        await SyncAsync(forceRecheck: false);

        Assert.Equal("alpha", File.ReadAllText(Local("a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Local(Path.Combine("data", "b.txt"))));
        Assert.Equal(1.0, _lastFraction);
        Assert.Equal(2, Downloads);

        await SyncAsync(forceRecheck: false);
        // Both local files already match, so the second sync requests only the manifest.
        Assert.Equal(2, Downloads);
    }

    [Fact]
    public async Task Sync_UnknownSizeAndMatchingLocalFile_DownloadsNothingTheSecondTime()
    {
        // A size of 0 still lets the second sync skip both files, because their contents match.
        _manifestFiles.ForEach(f => f.Size = 0);
        await SyncAsync(forceRecheck: false);

        await SyncAsync(forceRecheck: false);

        Assert.Equal(2, Downloads);
    }

    [Fact]
    public async Task Sync_FetchesChangedLocalFileAgain()
    {
        await SyncAsync(forceRecheck: false);
        File.WriteAllText(Local("a.txt"), "tampered");

        await SyncAsync(forceRecheck: false);

        Assert.Equal("alpha", File.ReadAllText(Local("a.txt")));
        // Only a.txt differs locally, so one more fetch: 2 + 1 = 3.
        Assert.Equal(3, Downloads);
    }

    [Fact]
    public async Task Repair_FetchesEveryFileAgain()
    {
        await SyncAsync(forceRecheck: false);

        await SyncAsync(forceRecheck: true);

        // forceRecheck fetches both files again even though they match: 2 + 2 = 4.
        Assert.Equal(4, Downloads);
    }

    [Fact]
    public async Task Sync_ServerFileNotMatchingManifestHash_ThrowsAndLeavesNoFile()
    {
        _served["a.txt"] = "corrupt";

        await Assert.ThrowsAsync<InvalidOperationException>(() => SyncAsync(forceRecheck: false));

        // The mismatched download leaves no a.txt in the channel folder.
        Assert.False(File.Exists(Local("a.txt")));
    }

    [Fact]
    public async Task Sync_PathOutsideChannelFolder_Throws()
    {
        // ../x resolves outside the channel folder, so the sync throws before writing it.
        _manifestFiles.Add(new PatchFileEntry { Path = "../x", Sha256 = "00", Size = 1 });

        await Assert.ThrowsAsync<InvalidOperationException>(() => SyncAsync(forceRecheck: false));
    }

    [Fact]
    public async Task Sync_WritesItsStepsToTheLauncherLog()
    {
        await SyncAsync(forceRecheck: false);

        // Each file GET is logged with its full URL, made from the patch base, the channel and the
        // entry path.
        Assert.Contains($"GET {_server.BaseUrl}/patch/launcher/a.txt", File.ReadAllText(LauncherLog.LogPath));
    }

    public void Dispose()
    {
        _server.Dispose();
        // The recursive delete also removes the channel folder and the files the sync wrote into
        // it.
        Directory.Delete(_install, recursive: true);
    }
}
