/*
 * Tests cleaning inside the sandbox, both through MainViewModel's scan page with the confirm event
 * answered yes and directly through CleanerService. Moving user temp contents to the XDG trash
 * must leave a .trashinfo record and raise the stored clean count. Emptying the trash must pass
 * through the strong confirm. Permanent deletion must clear only registered cache contents and
 * report a refusal for an unregistered root.
 */
using DiskCleaner.Models;
using DiskCleaner.Services;
using DiskCleaner.ViewModels;
using Xunit;

namespace DiskCleaner.Tests;

public class CleanTests
{
    /// <summary>
    /// Trashed items land in the trash folder's files subfolder, while their .trashinfo records sit
    /// beside it under info.
    /// </summary>
    private static string TrashFiles => Path.Combine(NativeMethods.TrashDir, "files");

    /// <summary>Scans, keeps only the given categories ticked, and cleans with the confirm answered yes.</summary>
    private static async Task<(CleanReport? Report, IReadOnlyList<CleanCategory> Confirmed)> ScanAndClean(MainViewModel main, params string[] ids)
    {
        var scan = main.Scan;
        await DiskScannerTests.RunScan(scan);
        // Every category not named in ids is unticked, so only the chosen ones reach the confirm
        // list.
        foreach (var c in scan.Categories) c.IsSelected = ids.Contains(c.Model.Id);

        IReadOnlyList<CleanCategory> confirmed = [];
        CleanReport? report = null;
        // The handler keeps the list the confirm step received and answers yes without showing a
        // dialog.
        scan.ConfirmCleanRequested += list => { confirmed = list; return Task.FromResult(true); };
        scan.CleanCompleted += r => report = r;
        // The clean is waited on by polling IsScanning, so the test relies on that flag staying
        // true until the clean ends.
        scan.CleanCommand.Execute(null);
        while (scan.IsScanning) await Task.Delay(50);
        return (report, confirmed);
    }

    [Fact]
    public async Task CleanMovesTempContentsToTrashWithInfoAndRecordsHistory()
    {
        var main = new MainViewModel();
        main.SettingsStore.DeleteToRecycleBin = true;
        string file = Sandbox.WriteFile(Path.Combine(Sandbox.Temp, "clean-job", "junk.tmp"), 2000);
        long countBefore = main.SettingsStore.TotalCleanCount;

        var (report, _) = await ScanAndClean(main, "temp.user");

        Assert.NotNull(report);
        Assert.False(File.Exists(file));
        // The whole clean-job folder is trashed, not just its file. Its trashed name may carry a
        // suffix, hence the wildcard match.
        var trashed = Directory.GetDirectories(TrashFiles, "clean-job*").Single();
        Assert.True(File.Exists(Path.Combine(trashed, "junk.tmp")));
        string info = File.ReadAllText(Path.Combine(NativeMethods.TrashDir, "info", Path.GetFileName(trashed) + ".trashinfo"));
        Assert.Contains("Path=" + Path.Combine(Sandbox.Temp, "clean-job"), info);
        Assert.Equal(countBefore + 1, AppSettings.Load().TotalCleanCount);
    }

    [Fact]
    public async Task EmptiesTheTrashAfterTheStrongConfirm()
    {
        // This is saved before MainViewModel is constructed, so the model's settings load sees the
        // irreversible-items switch.
        var settings = AppSettings.Load();
        settings.ShowIrreversibleItems = true;
        settings.Save();
        var main = new MainViewModel();
        Sandbox.WriteFile(Path.Combine(TrashFiles, "deleted-before.txt"), 700);

        var (report, confirmed) = await ScanAndClean(main, "recyclebin");

        Assert.NotNull(report);
        Assert.True(confirmed.Single().NeedsStrongConfirm);
        // A size of at least 700 bytes shows the planted file was counted at scan time, before the
        // trash was emptied.
        Assert.True(confirmed.Single().SizeBytes >= 700);
        Assert.Empty(Directory.EnumerateFileSystemEntries(TrashFiles));
    }

    [Fact]
    public async Task DeletesPermanentlyOnlyInsideWhitelistedRoots()
    {
        // The trash files folder is created up front so the enumeration check further down has a
        // folder to read.
        Directory.CreateDirectory(TrashFiles);
        string thumbnails = Path.Combine(Sandbox.Home, ".cache", "thumbnails");
        string thumb = Sandbox.WriteFile(Path.Combine(thumbnails, "large", "t.png"), 100);
        string outside = Path.Combine(Sandbox.Root, "not-registered");
        string kept = Sandbox.WriteFile(Path.Combine(outside, "keep.txt"), 100);
        var unregistered = new CleanCategory
        {
            Id = "x", Name = "x", Description = "x", Risk = RiskLevel.Safe,
            Targets = [new CleanTarget { BasePath = outside }],
        };
        var selected = new[] { CleanCategories.All.Single(c => c.Id == "thumbnail.cache"), unregistered };

        // Passing toRecycleBin: false takes the permanent-delete path, with no progress sink.
        var report = await new CleanerService().CleanAsync(selected, toRecycleBin: false, null, CancellationToken.None);

        // The thumbnail subfolder is removed while the registered thumbnails root itself remains.
        Assert.False(Directory.Exists(Path.GetDirectoryName(thumb)));
        Assert.True(Directory.Exists(thumbnails));
        Assert.DoesNotContain(Directory.EnumerateFileSystemEntries(TrashFiles), e => e.Contains("large"));
        Assert.True(File.Exists(kept));
        Assert.Contains(report.Failures, f => f.StartsWith(outside));   // refused by PathGuard
    }
}
