/*
 * Tests DiskScanner's category sizing, cancellation, target resolution and first-level folder
 * ranking, then the scan page command that combines them with saved history. Categories are built
 * on the spot from base paths under the sandbox. RunScan is shared with other test classes as the
 * way to start a scan and wait for it. SyncProgress collects progress text as it is reported, so
 * the list is complete when the scan returns.
 */
using DiskCleaner.Models;
using DiskCleaner.Services;
using DiskCleaner.ViewModels;
using Xunit;

namespace DiskCleaner.Tests;

public class DiskScannerTests
{
    /// <summary>
    /// A GUID subfolder keeps each call's tree separate even though every test shares the sandbox
    /// root.
    /// </summary>
    private static string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Sandbox.Root, name, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// This builds a Safe category with one target per base path. Given no paths, Targets is empty,
    /// which the recyclebin case relies on.
    /// </summary>
    private static CleanCategory Category(string id, bool requiresAdmin, params string[] basePaths) => new()
    {
        Id = id, Name = id, Description = id, Risk = RiskLevel.Safe, RequiresAdmin = requiresAdmin,
        Targets = basePaths.Select(p => new CleanTarget { BasePath = p }).ToList(),
    };

    [Fact]
    public async Task ScanGivesSizesCountsAndStatuses()
    {
        string dir = NewFolder("scan");
        Sandbox.WriteFile(Path.Combine(dir, "a.tmp"), 1000);
        Sandbox.WriteFile(Path.Combine(dir, "sub", ".hidden"), 500);
        File.CreateSymbolicLink(Path.Combine(dir, "link"), "/usr");   // not followed
        var found = Category("found", false, dir, Path.Combine(dir, "absent"));
        // A category whose only path is absent is Missing. The found category also lists an absent
        // path yet must still be Scanned.
        var missing = Category("missing", false, Path.Combine(dir, "absent"));
        var admin = Category("admin", true, dir);
        Sandbox.WriteFile(Path.Combine(NativeMethods.TrashDir, "files", "old.txt"), 300);
        // The recyclebin id with no targets is still expected to size the sandboxed trash, which
        // holds the 300-byte old.txt.
        var trash = Category("recyclebin", false);
        var progress = new List<string>();

        await new DiskScanner().ScanCategoriesAsync([found, missing, admin, trash], new SyncProgress(progress), CancellationToken.None);

        // 1500 bytes and 2 items come from a.tmp (1000) and sub/.hidden (500). The hidden file
        // counts, while the symlink and the absent path add nothing.
        Assert.Equal((ScanStatus.Scanned, 1500L, 2L), (found.Status, found.SizeBytes, found.ItemCount));
        Assert.Equal(ScanStatus.Missing, missing.Status);
        // Only a run without administrator rights sees RequiresAdmin, so the expected value
        // follows the current process.
        Assert.Equal(NativeMethods.IsAdministrator() ? ScanStatus.Scanned : ScanStatus.RequiresAdmin, admin.Status);
        Assert.Equal(ScanStatus.Scanned, trash.Status);
        Assert.True(trash.SizeBytes >= 300);
        // Each category is announced by name with this exact Chinese prefix before it is scanned.
        Assert.Contains("正在扫描: found", progress);
    }

    [Fact]
    public async Task ScanIsCancelled()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call. ThrowsAnyAsync also accepts
        // TaskCanceledException, which derives from OperationCanceledException.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new DiskScanner().ScanCategoriesAsync([Category("x", false, Sandbox.Temp)], null, cts.Token));
    }

    [Fact]
    public void ResolveTargetsHonoursProfilePrefixesAndFilePattern()
    {
        string dir = NewFolder("resolve");
        foreach (var name in new[] { "Default", "Profile 1", "System Profile" })
            Directory.CreateDirectory(Path.Combine(dir, name));
        Sandbox.WriteFile(Path.Combine(dir, "x.log"), 1);

        // The prefix "Profile " keeps "Profile 1" but not "System Profile", where the word is not
        // at the start.
        var profiles = DiskScanner.ResolveTargets(new CleanTarget { BasePath = dir, EnumerateProfiles = true, ProfilePrefixes = ["Default", "Profile "] });
        // An empty prefix list keeps all three subfolders. The file x.log is not a folder and is
        // not counted.
        var all = DiskScanner.ResolveTargets(new CleanTarget { BasePath = dir, EnumerateProfiles = true, ProfilePrefixes = [] });
        // A FilePattern resolves to matching files directly in the base folder rather than
        // subfolders.
        var files = DiskScanner.ResolveTargets(new CleanTarget { BasePath = dir, FilePattern = "*.log" });

        Assert.Equal(["Default", "Profile 1"], profiles.Select(Path.GetFileName).Order());
        Assert.Equal(3, all.Count());
        Assert.Equal([Path.Combine(dir, "x.log")], files);
        // An absent base resolves to an empty sequence instead of throwing.
        Assert.Empty(DiskScanner.ResolveTargets(new CleanTarget { BasePath = Path.Combine(dir, "absent") }));
    }

    [Fact]
    public async Task TopDirsAreFirstLevelFoldersLargestFirst()
    {
        string root = NewFolder("top");
        Sandbox.WriteFile(Path.Combine(root, "small", "f"), 100);
        Sandbox.WriteFile(Path.Combine(root, "big", "deep", "f"), 5000);
        Sandbox.WriteFile(Path.Combine(root, "loose-file"), 9000);
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), "/usr");

        var dirs = await new DiskScanner().AnalyzeTopDirsAsync(root, null, CancellationToken.None);

        // The 9000-byte loose file sits at the root, not in a folder, so it makes no entry. The
        // link is skipped, and big ranks first with its nested 5000 bytes, at depth 1.
        Assert.Equal([(Path.Combine(root, "big"), 5000L, 1), (Path.Combine(root, "small"), 100L, 1)],
            dirs.Select(d => (d.Path, d.SizeBytes, d.Depth)));
    }

    [Fact]
    public async Task ScanCommandFillsCategoriesAndBigFoldersWithChangeSincePreviousScan()
    {
        var main = new MainViewModel();
        var scan = main.Scan;
        // With user profile analysis on, the scan is expected to add folders under home to
        // BigDirs.
        main.SettingsStore.ShowUserProfileAnalysis = true;
        Sandbox.WriteFile(Path.Combine(Sandbox.Temp, "scan-job", "a.tmp"), 4000);
        Sandbox.WriteFile(Path.Combine(Sandbox.Home, ".cache", "first.bin"), 1000);

        await RunScan(scan);
        var temp = scan.Categories.Single(c => c.Model.Id == "temp.user").Model;
        Assert.Equal(ScanStatus.Scanned, temp.Status);
        Assert.True(temp.SizeBytes >= 4000);
        Assert.Contains(scan.BigDirs, d => d.Path.StartsWith(Sandbox.Home));   // home analysed: "/" is the system drive
        Assert.Contains("扫描完成", scan.ProgressText);

        // Growth of 3 MB and 2 MB makes the change since the first scan easy to assert.
        Sandbox.WriteFile(Path.Combine(Sandbox.Home, "grown", "big.bin"), 3_000_000);
        Sandbox.WriteFile(Path.Combine(Sandbox.Home, ".cache", "grown.bin"), 2_000_000);
        await RunScan(scan);
        // .cache grew by the 2,000,000-byte file, so its DeltaBytes against the earlier snapshot
        // is at least that.
        var cache = scan.BigDirs.Single(d => d.Path == Path.Combine(Sandbox.Home, ".cache"));
        Assert.True(cache.DeltaBytes >= 2_000_000);
        // A cutoff one second ahead finds the snapshot just saved, whose stored size must match
        // what the page shows.
        var saved = AppSettings.Load().FindPreviousScan("/", DateTime.Now.AddSeconds(1));
        Assert.Equal(cache.SizeBytes, saved!.Dirs.Single(d => d.Path == cache.Path).SizeBytes);
    }

    /// <summary>Runs the scan page's scan command as its button does and waits for it to finish.</summary>
    internal static async Task RunScan(ScanViewModel scan)
    {
        // The scan is waited on by polling IsScanning every 50 ms until the command's work ends.
        scan.ScanCommand.Execute(null);
        while (scan.IsScanning) await Task.Delay(50);
    }

    /// <summary>Reports synchronously, unlike Progress&lt;T&gt;, so the list is complete when the scan returns.</summary>
    private sealed class SyncProgress(List<string> sink) : IProgress<string>
    {
        /// <summary>
        /// Adds are serialized on the list itself, so Report calls from more than one thread cannot
        /// corrupt it.
        /// </summary>
        public void Report(string value) { lock (sink) sink.Add(value); }
    }
}
