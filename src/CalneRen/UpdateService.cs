/*
 * Brings a local client folder in line with a manifest fetched from an update server, and also
 * fetches the server's config and news as JSON. GetOutdatedFilesAsync compares each manifest entry
 * with the local file by size, then by SHA-256. ApplyAsync then downloads each outdated entry into
 * a temporary folder under the client root, verifies it the same way, and moves it over the
 * destination. All requests share one HttpClient whose base address is fixed at construction.
 * Every manifest path must resolve inside the client root.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalneRen;

public sealed class UpdateService : IDisposable
{
    public const string BaseUrl = "https://updates.example/";

    /// <summary>
    /// When the environment variable is set it replaces BaseUrl. Relative paths such as
    /// "config.json" resolve against that address, so it needs a trailing slash or its last segment
    /// is replaced.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("DMU97K_UPDATE_URL") ?? BaseUrl), Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Case-insensitive matching lets server property names such as "sha256" bind to Sha256.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public Task<RemoteConfig> GetConfigAsync(CancellationToken ct = default) => GetJsonAsync<RemoteConfig>("config.json", ct);
    public Task<ManifestDocument> GetManifestAsync(CancellationToken ct = default) => GetJsonAsync<ManifestDocument>("manifest.json", ct);
    public Task<List<NewsItem>> GetNewsAsync(CancellationToken ct = default) => GetJsonAsync<List<NewsItem>>("news.json", ct);

    private async Task<T> GetJsonAsync<T>(string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(path, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // A body that deserializes to null, such as the literal null, becomes an
        // InvalidDataException naming the path.
        return await JsonSerializer.DeserializeAsync<T>(stream, _json, ct)
            ?? throw new InvalidDataException("Respuesta inválida: " + path);
    }

    public async Task<List<ManifestFile>> GetOutdatedFilesAsync(string clientRoot, ManifestDocument manifest, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        var files = manifest.Files;
        var outdated = new List<ManifestFile>();
        // The floor of 1 avoids dividing by zero on an empty manifest. With 3 files, the reports
        // are 33, 67 and 100.
        int total = Math.Max(1, files.Count);
        for (int index = 0; index < files.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[index];
            var local = ResolveSafePath(clientRoot, file.Path);
            // A missing local file never matches, so new files count as outdated.
            if (!await FileMatchesAsync(local, file, ct)) outdated.Add(file);
            int percent = (int)Math.Round(((index + 1) * 100.0) / total);
            progress?.Report(new UpdateProgress(percent, "Verificando archivos...", file.Path));
        }
        return outdated;
    }

    public async Task<UpdateResult> ApplyAsync(string clientRoot, ManifestDocument manifest, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        var outdated = await GetOutdatedFilesAsync(clientRoot, manifest, progress, ct);
        if (outdated.Count == 0)
        {
            progress?.Report(new UpdateProgress(100, "Cliente actualizado.", null));
            // Nothing was downloaded, so the result holds the file total, zero updated and zero
            // bytes.
            return new UpdateResult(manifest.Files.Count, 0, 0);
        }

        // The total is built from manifest sizes, with a floor of 1 in case every size is zero.
        // Download progress starts again from 0 after the checking phase reached 100.
        long totalBytes = Math.Max(1L, outdated.Sum(x => x.Size));
        long completedBytes = 0;
        long downloadedBytes = 0;
        string tempRoot = Path.Combine(clientRoot, ".dmu-update");
        Directory.CreateDirectory(tempRoot);

        foreach (var entry in outdated)
        {
            ct.ThrowIfCancellationRequested();
            string destination = ResolveSafePath(clientRoot, entry.Path);
            // A unique temp name keeps a partial or bad download away from the destination until
            // it has been verified.
            string tempFile = Path.Combine(tempRoot, Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // Passing completedBytes lets the percentage continue across files. With 100 total
            // bytes, a finished 40-byte file and 10 bytes of the next, the report is 50.
            long fileDownloaded = await DownloadFileAsync(entry, tempFile, completedBytes, totalBytes, progress, ct);
            downloadedBytes += fileDownloaded;
            if (!await FileMatchesAsync(tempFile, entry, ct))
            {
                File.Delete(tempFile);
                throw new InvalidDataException("Hash inválido al descargar " + entry.Path);
            }

            // Clearing attributes such as read-only lets the overwriting move replace the file.
            if (File.Exists(destination)) File.SetAttributes(destination, FileAttributes.Normal);
            File.Move(tempFile, destination, true);
            // The manifest size is added, not the bytes read, so completedBytes stays on the same
            // scale as totalBytes.
            completedBytes += entry.Size;
        }

        // The temp folder is removed only when empty. Errors are swallowed because the update has
        // already been applied.
        try { if (Directory.Exists(tempRoot) && !Directory.EnumerateFileSystemEntries(tempRoot).Any()) Directory.Delete(tempRoot); } catch { }
        progress?.Report(new UpdateProgress(100, "Actualización completada.", null));
        return new UpdateResult(manifest.Files.Count, outdated.Count, downloadedBytes);
    }

    private async Task<long> DownloadFileAsync(ManifestFile entry, string tempFile, long completedBytes, long totalBytes, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Each segment is escaped on its own, so slashes stay separators. For example, "data\my
        // file.bin" becomes "files/data/my%20file.bin".
        string url = "files/" + string.Join("/", entry.Path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        // ResponseHeadersRead streams the body instead of buffering the whole file in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] buffer = new byte[128 * 1024];
        long current = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            current += read;
            // Clamp keeps the value within 0–100 if more bytes arrive than the manifest sizes add
            // up to.
            int percent = (int)Math.Clamp(((completedBytes + current) * 100L) / Math.Max(1L, totalBytes), 0L, 100L);
            progress?.Report(new UpdateProgress(percent, "Descargando actualización...", entry.Path));
        }
        await output.FlushAsync(ct);
        return current;
    }

    private static async Task<bool> FileMatchesAsync(string path, ManifestFile entry, CancellationToken ct)
    {
        if (!File.Exists(path)) return false;
        var info = new FileInfo(path);
        // Checking the size first skips hashing a file that cannot match.
        if (info.Length != entry.Size) return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var hash = Convert.ToHexString(await sha.ComputeHashAsync(stream, ct)).ToLowerInvariant();
        // Comparison ignores case, so manifest hashes in upper or lower hex both match.
        return string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveSafePath(string clientRoot, string relative)
    {
        // The trailing separator stops a sibling such as "client2" passing the prefix check for
        // root "client". GetFullPath collapses "..", so "../x" is rejected.
        string root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string cleanRelative = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, cleanRelative));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ruta inválida en manifest: " + relative);
        return full;
    }

    /// <summary>
    /// Disposing the shared client leaves every request method unusable afterward.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
