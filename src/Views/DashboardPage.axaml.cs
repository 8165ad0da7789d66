/*
 * Code-behind for the dashboard view, which only loads its markup-defined controls.
 */
using Avalonia.Controls;

namespace DiskCleaner.Views;

/// <summary>仪表盘：系统盘空间、磁盘概览、清理记录与快捷操作；绑定 DashboardViewModel。</summary>
public partial class DashboardPage : UserControl
{
    public DashboardPage()
    {
        InitializeComponent();
    }
}
