/*
 * Shows the user the chosen cleanup categories with their count and total byte size, and closes
 * with true on confirm or false on cancel. Confirm is enabled only once the acknowledgement box is
 * ticked, plus a second box when any category needs strong confirmation.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DiskCleaner.Models;

namespace DiskCleaner.Views;

public partial class ConfirmCleanDialog : Window
{
    private readonly IReadOnlyList<CleanCategory> _selected;
    private readonly bool _toRecycleBin;

    public ConfirmCleanDialog(IReadOnlyList<CleanCategory> selected, bool toRecycleBin)
    {
        InitializeComponent();
        _selected = selected;
        _toRecycleBin = toRecycleBin;

        ItemList.ItemsSource = selected;
        HeaderSummary.Text = $"共 {selected.Count} 项 · 合计 {selected.Sum(s => s.SizeBytes):N0} 字节";

        // Categories flagged for strong confirmation are named in a warning panel and add a second
        // required checkbox.
        var irreversible = selected.Where(s => s.NeedsStrongConfirm).ToList();
        if (irreversible.Count > 0)
        {
            IrreversiblePanel.IsVisible = true;
            StrongConfirmCheck.IsVisible = true;
            IrreversibleNames.Text = string.Join("、", irreversible.Select(s => s.Name));
        }
        else
        {
            IrreversiblePanel.IsVisible = false;
            StrongConfirmCheck.IsVisible = false;
        }

        ModeText.Text = _toRecycleBin
            ? "清理方式：移入回收站（可恢复）。释放空间前需另行清空回收站。"
            : "清理方式：永久删除。文件将无法恢复，请谨慎操作。";

        ConfirmCheck.IsCheckedChanged += (_, _) => RefreshEnabled();
        StrongConfirmCheck.IsCheckedChanged += (_, _) => RefreshEnabled();
        // Sets the button's state from the checkboxes as they are before any change.
        RefreshEnabled();
    }

    private void RefreshEnabled()
    {
        // Visibility, set once in the constructor, is the flag for whether the second box is
        // required.
        bool strongRequired = StrongConfirmCheck.IsVisible;
        ConfirmBtn.IsEnabled = ConfirmCheck.IsChecked == true
                               && (!strongRequired || StrongConfirmCheck.IsChecked == true);
    }

    /// <summary>
    /// The bool passed to Close is the dialog's result for the caller.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
    private void Confirm_Click(object? sender, RoutedEventArgs e) => Close(true);
}
