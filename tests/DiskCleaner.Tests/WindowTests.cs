/*
 * Headless UI tests that open the real MainWindow over a MainViewModel. They switch pages through
 * the sidebar radio buttons and find controls by their markup names. They check the dialogs, row
 * buttons, the drive selector and the indeterminate progress bar. Page expects exactly one visual
 * descendant of a type. Where bindings, templates or animations must settle, the tests run pending
 * dispatcher jobs or wait briefly. Click sends a real press and release so pointer handling runs
 * as it would for a user. One plain Fact checks a converter outside the headless app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DiskCleaner.Controls;
using DiskCleaner.Converters;
using DiskCleaner.Models;
using DiskCleaner.Services;
using DiskCleaner.ViewModels;
using DiskCleaner.Views;
using System.Globalization;
using Xunit;

namespace DiskCleaner.Tests;

public class WindowTests
{
    private static MainWindow OpenMainWindow()
    {
        // The DataContext is set after the constructor has subscribed to DataContextChanged, so
        // the scan events are hooked before Show.
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        return window;
    }

    /// <summary>
    /// Single throws if the page is absent or appears twice, which doubles as an assertion.
    /// </summary>
    private static T Page<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Single();

    [AvaloniaFact]
    public void OpensOnDashboardAndSidebarSwitchesPages()
    {
        var window = OpenMainWindow();
        Assert.NotNull(Page<DashboardPage>(window));

        window.FindControl<RadioButton>("NavScan")!.IsChecked = true;
        Assert.NotNull(Page<ScanPage>(window));
        Assert.IsType<ScanViewModel>(((MainViewModel)window.DataContext!).CurrentPage);

        window.FindControl<RadioButton>("NavSettings")!.IsChecked = true;
        Assert.NotNull(Page<SettingsPage>(window));
        // Pending dispatcher jobs are run so the settings page's templates and bindings settle
        // before the images with a Source are counted.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(3, Page<SettingsPage>(window).GetVisualDescendants().OfType<Image>().Count(i => i.Source is not null));
    }

    [AvaloniaFact]
    public void DashboardShowsSystemDriveAndCleanCount()
    {
        var window = OpenMainWindow();
        var vm = (MainViewModel)window.DataContext!;
        vm.SettingsStore.RecordClean(5_000_000, TimeSpan.FromSeconds(1));
        // OnCleanRecorded refreshes the dashboard from the store so the CleanCount text can match
        // TotalCleanCount.
        vm.Dashboard.OnCleanRecorded();

        var page = Page<DashboardPage>(window);
        // The system drive is the one named "/", and its FreeText must appear in the
        // SystemFreeText block.
        Assert.Equal(vm.Drives.Single(d => d.Name == "/").FreeText, page.FindControl<TextBlock>("SystemFreeText")!.Text);
        Assert.Equal(vm.SettingsStore.TotalCleanCount.ToString(), page.FindControl<TextBlock>("CleanCount")!.Text);
    }

    [AvaloniaFact]
    public void ConfirmNeedsTheTickAndTheStrongTickForIrreversibleItems()
    {
        var safe = CleanCategories.All.First(c => !c.NeedsStrongConfirm);
        var trash = CleanCategories.All.Single(c => c.Id == "recyclebin");

        // The second argument is the recycle-bin mode. The dialog is only constructed here, not
        // shown.
        var plain = new ConfirmCleanDialog([safe], true);
        var confirm = plain.FindControl<Button>("ConfirmBtn")!;
        Assert.False(confirm.IsEnabled);
        plain.FindControl<CheckBox>("ConfirmCheck")!.IsChecked = true;
        Assert.True(confirm.IsEnabled);

        var strong = new ConfirmCleanDialog([safe, trash], true);
        confirm = strong.FindControl<Button>("ConfirmBtn")!;
        strong.FindControl<CheckBox>("ConfirmCheck")!.IsChecked = true;
        // Adding an irreversible category keeps the button disabled until the strong tick is also
        // set.
        Assert.False(confirm.IsEnabled);
        strong.FindControl<CheckBox>("StrongConfirmCheck")!.IsChecked = true;
        Assert.True(confirm.IsEnabled);
    }

    [AvaloniaFact]
    public async Task CleanAsksTheConfirmDialogAndCancelKeepsFiles()
    {
        var window = OpenMainWindow();
        var scan = ((MainViewModel)window.DataContext!).Scan;
        string file = Sandbox.WriteFile(Path.Combine(Sandbox.Temp, "dialog-job", "f.tmp"), 100);
        await DiskScannerTests.RunScan(scan);
        foreach (var c in scan.Categories) c.IsSelected = c.Model.Id == "temp.user";

        // The confirm dialog opens as a window owned by the main window. Closing it with false
        // answers no to the scan model.
        scan.CleanCommand.Execute(null);
        var dialog = Assert.IsType<ConfirmCleanDialog>(Assert.Single(window.OwnedWindows));
        dialog.Close(false);
        // A short wait lets the declined clean unwind before checking that the file and the busy
        // flag are unchanged.
        await Task.Delay(50);

        Assert.True(File.Exists(file));
        Assert.False(scan.IsScanning);
    }

    [AvaloniaFact]
    public void BigFolderViewButtonOpensItsPath()
    {
        var window = OpenMainWindow();
        var scan = ((MainViewModel)window.DataContext!).Scan;
        // A hand-added entry is enough to render a row, so no scan is needed.
        scan.BigDirs.Add(new BigDirItem { Path = Sandbox.Home, SizeBytes = 1, Depth = 1 });
        window.FindControl<RadioButton>("NavScan")!.IsChecked = true;
        Dispatcher.UIThread.RunJobs();

        // The row's button is found by its 查看 text and must bind the page's open command with the
        // folder path as parameter.
        var view = Page<ScanPage>(window).GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "查看");
        Assert.Same(scan.OpenPathCommand, view.Command);
        Assert.Equal(Sandbox.Home, view.CommandParameter);
    }

    [AvaloniaFact]
    public async Task DriveChosenInTheSelectorIsTheOneAnalysed()
    {
        var window = OpenMainWindow();
        var vm = (MainViewModel)window.DataContext!;
        string data = Path.Combine(Sandbox.Root, "data2");
        Sandbox.WriteFile(Path.Combine(data, "small", "a.bin"), 1000);
        Sandbox.WriteFile(Path.Combine(data, "large", "b.bin"), 5000);
        // A sandbox folder poses as an extra drive, so analysing it reads only the files written
        // above.
        vm.Drives.Add(new DiskInfo { Name = data, Label = "", FileSystem = "ext4", DriveType = "Fixed", TotalBytes = 1, FreeBytes = 0, UsedBytes = 1 });
        // OnDrivesChanged lets the scan page pick up the added drive for its selector.
        vm.Scan.OnDrivesChanged();
        window.FindControl<RadioButton>("NavScan")!.IsChecked = true;
        Dispatcher.UIThread.RunJobs();

        var combo = Page<ScanPage>(window).GetVisualDescendants().OfType<ComboBox>().Single();
        // Clicking, rather than setting the selection in code, checks that the drop-down opens and
        // selects through pointer input.
        Click(window, combo);
        Assert.True(combo.IsDropDownOpen);
        var item = combo.GetRealizedContainers().OfType<ComboBoxItem>().Single(i => i.DataContext is DiskInfo { Name: var n } && n == data);
        // The item lives in the drop-down's popup, which has its own visual root, so the click is
        // sent to that top level.
        Click((TopLevel)item.GetVisualRoot()!, item);
        Assert.Equal(data, vm.Scan.SelectedDrive?.Name);
        Assert.False(combo.IsDropDownOpen);

        await DiskScannerTests.RunScan(vm.Scan);
        // Folders under home may also be analysed, so they are filtered out. Large (5000 bytes)
        // must come before small (1000 bytes).
        Assert.Equal([Path.Combine(data, "large"), Path.Combine(data, "small")],
            vm.Scan.BigDirs.Select(d => d.Path).Where(p => !p.StartsWith(Sandbox.Home)));
    }

    [AvaloniaFact]
    public async Task IndeterminateBarStopsWhenRemovedAndRestartsWhenBack()
    {
        var bar = new ScrollingProgressBar { IsIndeterminate = true, Width = 300 };
        var window = new Window { Content = bar };
        window.Show();
        var transform = (TranslateTransform)bar.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PART_ScrollBlock").RenderTransform!;
        // Waiting 100 ms gives the animation time to move the scroll block away from X = 0.
        await Task.Delay(100);
        Assert.NotEqual(0, transform.X);

        // Taking the bar out of the window must stop the animation and put the block back at X =
        // 0.
        window.Content = null;
        await Task.Delay(100);
        Assert.Equal(0, transform.X);

        // Reattaching the bar must start the animation again.
        window.Content = bar;
        await Task.Delay(100);
        Assert.NotEqual(0, transform.X);
    }

    [Fact]
    public void StarWidthIsTheSameUnderACommaCulture()
    {
        var saved = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so formatting and parsing with the current culture
        // would misread 30.23.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(new GridLength(30.23, GridUnitType.Star),
                new PercentToStarConverter().Convert(30.23, typeof(GridLength), null, CultureInfo.CurrentCulture));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    /// <summary>Presses and releases the left mouse button over the middle of a control.</summary>
    private static void Click(TopLevel top, Control control)
    {
        // TranslatePoint maps the control's centre from its own space into the top level's
        // coordinates. The result is non-null because the control sits in that tree.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
        // Running jobs lets the press and release be processed before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }
}
