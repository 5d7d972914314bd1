/*
 * Holds the data shapes for the remote config, the manifest, the news and update progress, plus
 * ProcessGuard, which matches running process names against a blocked list. Names are normalized
 * on both sides by trimming, dropping a trailing .exe and lowercasing, so "Foo.EXE " in the config
 * matches a process named "foo". MainWindow calls FindBlockedProcess once before launch,
 * WatchGameAsync on a timer while the game runs, and TryKill when the launcher closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRen;

public sealed class RemoteConfig
{
    public string ServerName { get; set; } = "RalleTia 97k";
    public string ClientVersion { get; set; } = "1.0.0";
    public string GameExe { get; set; } = "main.exe";
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 44405;
    public int ScanIntervalMs { get; set; } = 1000;
    /// <summary>
    /// Process names, with or without .exe. The list is empty by default, so nothing is blocked
    /// unless the config lists names.
    /// </summary>
    public List<string> BlockedProcesses { get; set; } = new();
}

public sealed class ManifestDocument
{
    public string Version { get; set; } = "1.0.0";
    public List<ManifestFile> Files { get; set; } = new();
}

public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
}

public sealed class NewsItem
{
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
}

/// <summary>
/// Percent is shown as-is in the progress bar and label, and a null CurrentFile is shown as empty.
/// </summary>
public sealed record UpdateProgress(int Percent, string Message, string? CurrentFile);

public sealed record UpdateResult(int TotalFiles, int UpdatedFiles, long DownloadedBytes);

public sealed class ProcessGuard
{
    private readonly HashSet<string> _blocked;

    public ProcessGuard(IEnumerable<string> blockedProcesses)
    {
        // Blank entries are dropped after normalization. Entries that differ only in case or in
        // .exe collapse into one.
        _blocked = blockedProcesses
            .Select(Normalize)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public string? FindBlockedProcess()
    {
        // Each Process is disposed after its check, and processes whose name cannot be read are
        // skipped by the empty catch. The method returns the raw name of the first match.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var name = Normalize(process.ProcessName);
                if (_blocked.Contains(name)) return process.ProcessName;
            }
            catch { }
            finally { process.Dispose(); }
        }

        return null;
    }

    public async Task<string?> WatchGameAsync(Process gameProcess, TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);

        try
        {
            // Checks once on entry and then once per tick, so a blocked process already running is
            // caught straight away.
            while (!ct.IsCancellationRequested && !gameProcess.HasExited)
            {
                var blocked = FindBlockedProcess();
                if (blocked is not null)
                {
                    TryKill(gameProcess);
                    return blocked;
                }

                // A cancellation throws here and is caught below. An InvalidOperationException
                // from HasExited is also caught. Both cases end with null.
                if (!await timer.WaitForNextTickAsync(ct)) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }

        return null;
    }

    private static string Normalize(string name)
    {
        // For example, " Tool.exe" becomes "Tool.exe", then "Tool", then "tool".
        var normalized = name.Trim();
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];

        return normalized.ToLowerInvariant();
    }

    public static void TryKill(Process process)
    {
        try
        {
            // Kills the whole process tree first. If that throws, it tries a plain kill of the
            // single process and ignores any further error.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
        }
    }
}
