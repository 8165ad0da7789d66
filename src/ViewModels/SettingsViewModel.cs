/*
 * Binds the three settings toggles, writing each change into the AppSettings instance given to the
 * constructor and saving it at once. Any other holder of that instance sees the new value. Setting
 * a toggle to its current value does nothing.
 */
using DiskCleaner.Services;

namespace DiskCleaner.ViewModels;

/// <summary>设置页 ViewModel。</summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly AppSettings _settings;

    public SettingsViewModel(AppSettings settings) => _settings = settings;

    public bool DeleteToRecycleBin
    {
        get => _settings.DeleteToRecycleBin;
        set
        {
            if (_settings.DeleteToRecycleBin != value)
            {
                _settings.DeleteToRecycleBin = value;
                _settings.Save();
                OnPropertyChanged(nameof(DeleteToRecycleBin));
                // The description depends on the mode, so it is refreshed together with it.
                OnPropertyChanged(nameof(CleanModeDescription));
            }
        }
    }

    public bool ShowIrreversibleItems
    {
        get => _settings.ShowIrreversibleItems;
        set
        {
            if (_settings.ShowIrreversibleItems != value)
            {
                // ScanViewModel reads this only in its constructor, so the category list changes
                // only when a new scan view model is built.
                _settings.ShowIrreversibleItems = value;
                _settings.Save();
                OnPropertyChanged(nameof(ShowIrreversibleItems));
            }
        }
    }

    public bool ShowUserProfileAnalysis
    {
        get => _settings.ShowUserProfileAnalysis;
        set
        {
            if (_settings.ShowUserProfileAnalysis != value)
            {
                _settings.ShowUserProfileAnalysis = value;
                _settings.Save();
                OnPropertyChanged(nameof(ShowUserProfileAnalysis));
            }
        }
    }

    public string CleanModeDescription => DeleteToRecycleBin
        ? "推荐。删除的文件移入回收站，可随时恢复；占用的空间在清空回收站前不会真正释放。"
        : "高风险。文件将被彻底删除且无法恢复，仅建议对明确知晓的缓存使用。";

    /// <summary>
    /// ToString(3) gives major.minor.build; the literal is used only when the assembly reports no
    /// version.
    /// </summary>
    public string VersionText => $"版本 {typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "3.2.3"}";
    public string AboutText => "DiskCleaner 万象磁盘清理工具 · 通用磁盘清理，所有清理操作执行前均需用户确认。";
}
