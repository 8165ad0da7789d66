/*
 * Tests three things. Settings changed through SettingsViewModel must be saved at once and seen by
 * a freshly built MainViewModel. Dashboard shortcuts must switch to the scan page and create the
 * trash folder. The main model, dashboard and scan page must share one admin command.
 */
using DiskCleaner.Services;
using DiskCleaner.ViewModels;
using Xunit;

namespace DiskCleaner.Tests;

public class SettingsAndAdminTests
{
    [Fact]
    public void SettingsPageSavesAtOnceAndNextStartReadsThem()
    {
        var settings = new SettingsViewModel(AppSettings.Load());
        settings.DeleteToRecycleBin = true;
        string recycleText = settings.CleanModeDescription;

        settings.DeleteToRecycleBin = false;
        settings.ShowUserProfileAnalysis = false;

        // The clean mode description must change text when the delete mode flips.
        Assert.NotEqual(recycleText, settings.CleanModeDescription);
        var next = new MainViewModel();
        Assert.False(next.Settings.DeleteToRecycleBin);
        Assert.False(next.Settings.ShowUserProfileAnalysis);
        Assert.Equal("清理方式：永久删除(不可恢复)", next.Scan.CleanModeHint);
        // Both switches are turned back on through the page, which saves them at once, so later
        // tests in the shared sandbox start with them on.
        next.Settings.DeleteToRecycleBin = true;
        next.Settings.ShowUserProfileAnalysis = true;
    }

    [Fact]
    public void DashboardShortcutsNavigateAndOpenTheTrash()
    {
        var main = new MainViewModel();
        Directory.CreateDirectory(NativeMethods.TrashDir);
        // The trash folder is created and then deleted, so the open command has to recreate it.
        Directory.Delete(NativeMethods.TrashDir, recursive: true);

        main.Dashboard.GoScanCommand.Execute(null);
        main.Dashboard.OpenRecycleBinCommand.Execute(null);

        Assert.Same(main.Scan, main.CurrentPage);
        Assert.True(main.IsNavScanSelected);
        Assert.True(Directory.Exists(NativeMethods.TrashDir));   // created before xdg-open shows it
    }

    [Fact]
    public void AdminButtonsSayAlreadyAdminWhenRoot()
    {
        var main = new MainViewModel();
        // The same instance on every page means one admin action serves all three buttons.
        Assert.Same(main.AdminCommand, main.Dashboard.AdminCommand);
        Assert.Same(main.AdminCommand, main.Scan.AdminCommand);
        // Not root, the button would start pkexec; these tests leave that to a person.
        if (!NativeMethods.IsAdministrator()) return;

        main.Dashboard.AdminCommand.Execute(null);

        Assert.Equal("当前已以管理员权限运行，系统级项目可直接清理。", main.StatusText);
    }
}
