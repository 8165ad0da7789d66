/*
 * Shows the outcome of a cleaning run. The constructor reads a CleanReport once and fills the text
 * controls with the deleted count, freed size, elapsed time and a summary. The failure panel is
 * revealed only when failures exist.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DiskCleaner.Models;

namespace DiskCleaner.Views;

public partial class CleanResultDialog : Window
{
    public CleanResultDialog(CleanReport report)
    {
        InitializeComponent();

        var freed = report.EstimatedBytes;
        var failures = report.Failures;

        HeaderText.Text     = $"成功 {report.DeletedCount} 项";
        FreedText.Text      = FormatSize(freed);
        // Clamping to at least 1 ms keeps the dialog from showing zero; for example, 1500 ms
        // displays as 1.5 seconds.
        var ms = Math.Max(1, (long)report.Elapsed.TotalMilliseconds);
        ElapsedText.Text    = ms < 1000 ? $"{ms} 毫秒" : $"{ms / 1000.0:0.0} 秒";
        DetailText.Text     = failures.Count > 0
            ? $"本次共尝试 {report.DeletedCount + report.FailedCount} 项，成功清理 {report.DeletedCount} 项，释放空间 {FormatSize(freed)}，{failures.Count} 项未完成。"
            : $"本次共清理 {report.DeletedCount} 项，释放空间 {FormatSize(freed)}。";

        if (failures.Count > 0)
        {
            FailedPanel.IsVisible = true;
            // Lists only the first 12 failures, and a trailing line counts the rest, so 15
            // failures adds a line with 3.
            FailedText.Text       = string.Join(Environment.NewLine, failures.Take(12));
            if (failures.Count > 12)
                FailedText.Text  += $"{Environment.NewLine}· 其余 {failures.Count - 12} 项…";
        }
    }

    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int idx = 0;
        // Divides by 1024 until the value is below 1024 or reaches TB, so 1536 gives 1.50 KB.
        // Values under 1024 print as whole bytes.
        while (value >= 1024 && idx < units.Length - 1) { value /= 1024; idx++; }
        return idx == 0 ? $"{bytes} B" : $"{value:0.00} {units[idx]}";
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
