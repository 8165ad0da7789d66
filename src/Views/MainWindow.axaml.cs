/*
 * Code-behind for the main window. It follows whichever MainViewModel is set as its DataContext
 * and answers that model's scan events with modal dialogs centred on the window. The confirm
 * dialog's bool result goes back to the scan model, and the result dialog shows the finished
 * clean. When the DataContext changes, the handlers are moved from the old model to the new one,
 * so a replaced model stops opening dialogs.
 */
using Avalonia.Controls;
using DiskCleaner.Models;
using DiskCleaner.ViewModels;

namespace DiskCleaner.Views;

/// <summary>
/// 主窗口：侧边栏导航 + 页面区 + 状态栏；负责弹出扫描页请求的清理确认与清理结果对话框。
/// </summary>
public partial class MainWindow : Window
{
    private MainViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm != null)
        {
            _vm.Scan.ConfirmCleanRequested -= ConfirmCleanAsync;
            _vm.Scan.CleanCompleted -= ShowCleanResult;
        }

        // A DataContext that is not a MainViewModel leaves _vm null, and no scan events stay
        // hooked.
        _vm = DataContext as MainViewModel;
        if (_vm != null)
        {
            _vm.Scan.ConfirmCleanRequested += ConfirmCleanAsync;
            _vm.Scan.CleanCompleted += ShowCleanResult;
        }
    }

    /// <summary>Closing the dialog any other way than its confirm button returns false.</summary>
    private Task<bool> ConfirmCleanAsync(IReadOnlyList<CleanCategory> selected)
        => new ConfirmCleanDialog(selected, _vm!.SettingsStore.DeleteToRecycleBin)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.ShowDialog<bool>(this);

    private void ShowCleanResult(CleanReport report)
        => new CleanResultDialog(report) { WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog(this);
}
