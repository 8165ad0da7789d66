/*
 * Tests AppSettings in two ways. First, its settings must reach settings.json in the sandboxed XDG
 * config folder and come back through Load. Second, its scan history must stay bounded, oldest
 * first, and be searchable by drive and time.
 */
using DiskCleaner.Services;
using Xunit;

namespace DiskCleaner.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SavesToConfigFolderAndLoadsBack()
    {
        var settings = new AppSettings { DeleteToRecycleBin = false, ShowIrreversibleItems = true, ShowUserProfileAnalysis = false };
        // RecordClean is expected to write the file itself, since no Save call comes before the
        // existence check.
        settings.RecordClean(1234, TimeSpan.FromSeconds(1));

        Assert.True(File.Exists(Path.Combine(Sandbox.Config, "DiskCleaner", "settings.json")));
        var loaded = AppSettings.Load();
        Assert.False(loaded.DeleteToRecycleBin);
        Assert.True(loaded.ShowIrreversibleItems);
        Assert.False(loaded.ShowUserProfileAnalysis);
        Assert.Equal(settings.TotalCleanCount, loaded.TotalCleanCount);
        Assert.Equal(settings.TotalCleanBytes, loaded.TotalCleanBytes);
    }

    [Fact]
    public void ScanHistoryKeepsNewestTwentyAndFindsEarlierScanOfSameDrive()
    {
        var settings = new AppSettings();
        // Twenty-five scans alternate drives, with even i on "/". Dropping the five oldest (i =
        // 0–4) leaves i = 5 first.
        for (int i = 0; i < 25; i++)
            settings.RecordScan(i % 2 == 0 ? "/" : "/mnt/data", [("/dir" + i, i)]);

        Assert.Equal(20, settings.ScanHistory.Count);
        Assert.Equal("/dir5", settings.ScanHistory[0].Dirs[0].Path);

        // Snapshots recorded within the same tick share a time, so give them distinct times.
        var start = DateTime.Now.AddHours(-1);
        for (int i = 0; i < settings.ScanHistory.Count; i++) settings.ScanHistory[i].Time = start.AddMinutes(i);
        var cutoff = settings.ScanHistory[^1].Time;   // newest is "/" (i = 24), excluded by the cutoff
        var prev = settings.FindPreviousScan("/", cutoff);
        // With i = 24 cut off, the latest earlier "/" scan is i = 22, the previous even index.
        Assert.Equal("/dir22", prev!.Dirs[0].Path);
        // A drive that was never recorded yields null rather than a scan from another drive.
        Assert.Null(settings.FindPreviousScan("/media/usb", DateTime.Now));
    }
}
