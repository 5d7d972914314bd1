/*
 * Runs UpdateService against the stub server. The tests read the config, manifest and news, then
 * apply the manifest into a fresh temporary client folder and check each written file by its
 * SHA-256 hash. They also check that a second apply downloads nothing, that a repair replaces only
 * damaged and missing files, and that a wrong hash, a path leading outside the folder or a file
 * missing on the server throws.
 */
using System.Security.Cryptography;
using CalneRen;
using Xunit;

namespace CalneRen.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Keeps every progress report in order, so the test can check the last one.
    /// </summary>
    private sealed class Reports : IProgress<UpdateProgress>
    {
        public readonly List<UpdateProgress> Seen = new();
        public void Report(UpdateProgress value) => Seen.Add(value);
    }

    /// <summary>
    /// Each test gets its own empty folder, so files from another test are never counted as
    /// present.
    /// </summary>
    private static string NewClient() => Directory.CreateTempSubdirectory("calneren-client-").FullName;

    /// <summary>
    /// The comparison ignores case because Convert.ToHexString gives upper case, while the manifest
    /// may use either case.
    /// </summary>
    private static void AssertMatches(string client, ManifestFile file) =>
        Assert.Equal(file.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(client, file.Path)))), ignoreCase: true);

    [Fact]
    public async Task StartReadsConfigAndManifestFromTheServer()
    {
        using var updates = StubServer.Connect();

        var config = await updates.GetConfigAsync();
        Assert.Equal("127.0.0.1", config.ServerHost);
        Assert.Equal(1500, config.ScanIntervalMs);
        Assert.Contains("ollydbg", config.BlockedProcesses);

        var manifest = await updates.GetManifestAsync();
        Assert.Equal("1.0.3", manifest.Version);
        Assert.Contains(manifest.Files, f => f.Path == "main.exe");
    }

    [Fact]
    public async Task NewsAreReadFromTheServerInOrder()
    {
        using var updates = StubServer.Connect();

        var news = await updates.GetNewsAsync();

        Assert.Equal(new[] { "Servidor abierto", "Evento de fin de semana", "Mantenimiento" }, news.Select(n => n.Title));
    }

    [Fact]
    public async Task UpdateDownloadsEveryFileOnceThenNothing()
    {
        using var updates = StubServer.Connect();
        var manifest = await updates.GetManifestAsync();
        var client = NewClient();
        var reports = new Reports();

        var result = await updates.ApplyAsync(client, manifest, reports);

        Assert.Equal(manifest.Files.Count, result.UpdatedFiles);
        foreach (var file in manifest.Files) AssertMatches(client, file);
        // The last report must show 100 percent once every file is written.
        Assert.Equal(100, reports.Seen[^1].Percent);
        // Unchanged files match their hashes, so a second apply must download none.
        Assert.Equal(0, (await updates.ApplyAsync(client, manifest)).UpdatedFiles);
    }

    [Fact]
    public async Task RepairReplacesOnlyDamagedAndMissingFiles()
    {
        using var updates = StubServer.Connect();
        var manifest = await updates.GetManifestAsync();
        var client = NewClient();
        await updates.ApplyAsync(client, manifest);

        var damaged = manifest.Files.Single(f => f.Path == "Config.ini");
        var deleted = manifest.Files.Single(f => f.Path.StartsWith("Data/"));
        var bytes = File.ReadAllBytes(Path.Combine(client, damaged.Path));
        // Flipping one bit keeps the file size, so only the hash comparison can detect the damage.
        bytes[0] ^= 1;
        File.WriteAllBytes(Path.Combine(client, damaged.Path), bytes);
        File.Delete(Path.Combine(client, deleted.Path));

        var result = await updates.ApplyAsync(client, manifest);

        // Two files: the damaged one and the deleted one. The byte count equals their two sizes,
        // so no untouched file was fetched again.
        Assert.Equal(2, result.UpdatedFiles);
        Assert.Equal(damaged.Size + deleted.Size, result.DownloadedBytes);
        AssertMatches(client, damaged);
        AssertMatches(client, deleted);
    }

    [Fact]
    public async Task UpdateRejectsBadHashOutsidePathAndMissingFile()
    {
        using var updates = StubServer.Connect();
        var served = (await updates.GetManifestAsync()).Files.Single(f => f.Path == "Config.ini");
        var client = NewClient();
        // Builds a manifest with just one entry, so each call tests a single case.
        ManifestDocument Only(string path, string sha256, long size) => new() { Files = { new ManifestFile { Path = path, Sha256 = sha256, Size = size } } };

        // Sixty-four zeros form a well-formed hash that does not match. The apply must throw and
        // leave no file at that path.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.ApplyAsync(client, Only(served.Path, new string('0', 64), served.Size)));
        Assert.False(File.Exists(Path.Combine(client, served.Path)));

        // "../x" would resolve outside the client folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.ApplyAsync(client, Only("../x", served.Sha256, served.Size)));
        await Assert.ThrowsAsync<HttpRequestException>(() => updates.ApplyAsync(client, Only("missing.dat", served.Sha256, served.Size)));
    }
}
