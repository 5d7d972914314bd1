/*
 * Tests ProcessGuard against real processes that are copies of /bin/sleep, named so that the
 * system lists them under a chosen name. FindBlockedProcess returns that listed name, or null when
 * none runs. WatchGameAsync polls while the game runs: if a blocked process appears it returns
 * that name and the game is expected to exit, and if the game ends first it returns null.
 */
using System.Diagnostics;
using CalneRen;
using Xunit;

namespace CalneRen.Tests;

public class ProcessGuardTests
{
    /// <summary>
    /// The process id suffix keeps the name apart from those of other test runs on the same
    /// machine.
    /// </summary>
    private static readonly string BlockedName = "dmublk" + Environment.ProcessId;

    // A real process that the system lists under the given name: a copy of sleep.
    private static Process Start(string name, string seconds)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name);
        // The copy is made once and then reused, so several tests can start processes under the
        // same name.
        if (!File.Exists(path)) File.Copy("/bin/sleep", path);
        return Process.Start(path, seconds);
    }

    [Fact]
    public void FindBlockedProcessFindsRunningNameWhateverCaseAndExe()
    {
        // Nothing with this name runs yet, so the guard must report null.
        Assert.Null(new ProcessGuard(new[] { BlockedName }).FindBlockedProcess());

        using var blocked = Start(BlockedName, "30");
        try
        {
            // An upper-case name with ".EXE" still matches, and the result is the name as the
            // system lists it.
            Assert.Equal(BlockedName, new ProcessGuard(new[] { BlockedName.ToUpperInvariant() + ".EXE" }).FindBlockedProcess());
            Assert.Equal(BlockedName, new ProcessGuard(new[] { "other.exe", BlockedName }).FindBlockedProcess());
        }
        finally
        {
            // This sits in finally so that the 30-second sleep is ended even when an assertion
            // fails.
            ProcessGuard.TryKill(blocked);
        }
    }

    [Fact]
    public async Task WatchGameEndsTheGameWhenABlockedProcessAppears()
    {
        using var game = Start("dmugame", "30");
        var watch = new ProcessGuard(new[] { BlockedName + ".exe" }).WatchGameAsync(game, TimeSpan.FromMilliseconds(100), CancellationToken.None);
        // At a 100 ms interval, 300 ms gives about three scans that find nothing, so the watch
        // must still be running.
        await Task.Delay(300);
        Assert.False(watch.IsCompleted);

        using var blocked = Start(BlockedName, "30");
        try
        {
            // WaitAsync bounds the wait, so a watch that never returns fails the test instead of
            // hanging it.
            Assert.Equal(BlockedName, await watch.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(game.WaitForExit(5000));
        }
        finally
        {
            ProcessGuard.TryKill(blocked);
            ProcessGuard.TryKill(game);
        }
    }

    [Fact]
    public async Task WatchGameReturnsNullWhenTheGameEndsByItself()
    {
        // This sleep exits by itself after 0.3 s, well before the 10 s bound.
        using var game = Start("dmugame", "0.3");
        var blocked = await new ProcessGuard(new[] { BlockedName }).WatchGameAsync(game, TimeSpan.FromMilliseconds(100), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(blocked);
        Assert.True(game.HasExited);
    }
}
