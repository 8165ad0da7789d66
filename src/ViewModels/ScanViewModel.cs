/*
 * Runs the scan page: it builds one item per cleaning category, runs a read-only scan of every
 * category plus a big-directory analysis of the selected drive root and, optionally, of the user
 * profile, then compares those directories with the previous snapshot of the same drive. A
 * separate clean path removes the selected categories only after the view confirms. Scan and clean
 * share one CancellationTokenSource and the IsScanning flag. That flag gates all three main
 * commands, and starting either operation cancels the one that is running. Selection totals are
 * recomputed on every item selection change and after each scan. Drives and admin state are read
 * through MainViewModel.
 */
using System.Collections.ObjectModel;
using DiskCleaner.Models;
using DiskCleaner.Services;

namespace DiskCleaner.ViewModels;

/// <summary>扫描页 ViewModel。</summary>
public sealed class ScanViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AppSettings _settings;
    private readonly DiskScanner _scanner = new();
    private readonly CleanerService _cleaner = new();

    /// <summary>
    /// Shared by scan and clean. It is null while neither runs, and CancelScanCommand cancels
    /// whichever operation holds it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private DiskInfo? _selectedDrive;
    private bool _isScanning;
    private double _progressValue;
    private string _progressText = "尚未扫描。扫描仅统计占用，不会删除任何文件。";
    private string _summaryText = "尚未扫描";
    private long _selectedTotalBytes;

    public ObservableCollection<CategoryItem> Categories { get; } = new();
    public ObservableCollection<BigDirItem> BigDirs { get; } = new();

    /// <summary>
    /// The view supplies the confirmation dialog through this handler; with no handler attached,
    /// CleanAsync returns without cleaning.
    /// </summary>
    public event Func<IReadOnlyList<CleanCategory>, Task<bool>>? ConfirmCleanRequested;
    public event Action<CleanReport>? CleanCompleted;

    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand CancelScanCommand { get; }
    public AsyncRelayCommand CleanCommand { get; }
    public RelayCommand OpenPathCommand { get; }
    public RelayCommand AdminCommand { get; }

    /// <summary>
    /// These are read through to MainViewModel on every get.
    /// </summary>
    public bool IsAdmin => _main.IsAdmin;
    public string AdminPromptText => _main.AdminPromptText;
    public string AdminPromptForeground => _main.AdminPromptForeground;
    public string AdminPromptBackground => _main.AdminPromptBackground;
    public string AdminPromptBorderBrush => _main.AdminPromptBorderBrush;
    public string AdminButtonText => _main.AdminButtonText;

    public ScanViewModel(MainViewModel main, AppSettings settings)
    {
        _main = main;
        _settings = settings;

        // 构建审计类别
        foreach (var c in CleanCategories.All)
        {
            // Categories that need strong confirmation are left out entirely while irreversible
            // items are hidden, and this check runs only when the view model is constructed.
            if (c.NeedsStrongConfirm && !settings.ShowIrreversibleItems) continue;
            var item = new CategoryItem(c);
            item.SelectionChanged += OnSelectionChanged;
            Categories.Add(item);
        }

        // The system drive is preferred, then the first drive, and the result is null when there
        // are no drives.
        SelectedDrive = main.Drives.FirstOrDefault(d => d.IsSystemDrive) ?? main.Drives.FirstOrDefault();

        ScanCommand = new AsyncRelayCommand(ScanAsync, () => !IsScanning);
        CancelScanCommand = new RelayCommand(() => _cts?.Cancel(), () => IsScanning);
        // Clean is offered only while idle and when the selected items have a nonzero size
        // estimate.
        CleanCommand = new AsyncRelayCommand(CleanAsync, () => !IsScanning && SelectedTotalBytes > 0);
        OpenPathCommand = new RelayCommand(p => NativeMethods.OpenInExplorer(p?.ToString() ?? ""));
        AdminCommand = main.AdminCommand;

        // Initializes SelectedTotalBytes and SummaryText from the items' starting selections.
        OnSelectionChanged();
    }

    public ObservableCollection<DiskInfo> Drives => _main.Drives;

    /// <summary>有多个磁盘时才显示磁盘选择下拉框。</summary>
    public bool ShowDriveSelector => _main.Drives.Count > 1;

    /// <summary>单盘时改为只读提示。</summary>
    public bool HideDriveSelector => _main.Drives.Count <= 1;

    public string SingleDriveText
    {
        get
        {
            // Uses the same fallback as SelectedDrive: the system drive, else the first drive.
            var sys = _main.Drives.FirstOrDefault(x => x.IsSystemDrive) ?? _main.Drives.FirstOrDefault();
            return sys is null ? "未检测到可用磁盘。"
                : $"macOS 当前仅检测到系统磁盘「{sys.Label}」（{sys.Name}），将直接扫描该磁盘。";
        }
    }

    /// <summary>磁盘列表变化时刷新相关绑定。</summary>
    public void OnDrivesChanged()
    {
        OnPropertyChanged(nameof(ShowDriveSelector));
        OnPropertyChanged(nameof(HideDriveSelector));
        OnPropertyChanged(nameof(SingleDriveText));
    }

    public DiskInfo? SelectedDrive
    {
        // The getter fills the field lazily, so a null selection is replaced as soon as drives
        // exist; assigning null is undone on the next read.
        get => _selectedDrive ??= _main.Drives.FirstOrDefault(d => d.IsSystemDrive) ?? _main.Drives.FirstOrDefault();
        set => SetProperty(ref _selectedDrive, value);
    }

    public bool IsScanning
    {
        get => _isScanning;
        set
        {
            // Dependent notifications and command refreshes are raised only on an actual change.
            if (SetProperty(ref _isScanning, value))
            {
                OnPropertyChanged(nameof(IsNotScanning));
                ScanCommand.RaiseCanExecuteChanged();
                CancelScanCommand.RaiseCanExecuteChanged();
                CleanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsNotScanning => !IsScanning;

    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }
    public double ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }
    public string SummaryText { get => _summaryText; set => SetProperty(ref _summaryText, value); }

    public long SelectedTotalBytes
    {
        get => _selectedTotalBytes;
        set
        {
            if (SetProperty(ref _selectedTotalBytes, value))
            {
                OnPropertyChanged(nameof(SelectedTotalText));
                CleanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The threshold is 1,073,741,824 bytes, but the divisors are decimal: 1,000,000,000 bytes
    /// shows as "1000 MB", and 2,000,000,000 bytes shows as "2.00 GB".
    /// </summary>
    public string SelectedTotalText => SelectedTotalBytes < 1_073_741_824
        ? $"{SelectedTotalBytes / 1e6:0} MB"
        : $"{SelectedTotalBytes / 1e9:0.00} GB";

    public string CleanModeHint
    {
        // Read from settings on every get; nothing here raises a change notification for it.
        get => _settings.DeleteToRecycleBin ? "清理方式：移入回收站(可恢复)" : "清理方式：永久删除(不可恢复)";
    }

    private void OnSelectionChanged()
    {
        // Missing categories are excluded. The query is deferred, so Sum and Count each enumerate
        // Categories again.
        var selected = Categories.Where(c => c.IsSelected && c.Model.Status != ScanStatus.Missing);
        SelectedTotalBytes = selected.Sum(c => c.Model.SizeBytes);
        int n = selected.Count();
        // SelectedTotalText is read after SelectedTotalBytes is assigned, so it shows the new
        // total.
        SummaryText = n == 0 ? "未选择任何项目" : $"已选 {n} 项 · 预估释放 {SelectedTotalText}";
    }

    // ---------------------------------------------------------------- 扫描

    private async Task ScanAsync()
    {
        // Any running scan or clean is cancelled and its token source disposed before it is
        // replaced, so only the newest operation keeps a live token.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Kept locally so the finally block can tell whether _cts still belongs to this run.
        var ct = _cts.Token;
        IsScanning = true;
        ProgressValue = 0;
        BigDirs.Clear();

        try
        {
            // Progress posts reports to the synchronization context captured when it was created,
            // so ProgressText updates return to the thread that built it.
            var progress = new Progress<string>(s => ProgressText = s);
            // Every category is scanned, not only the selected ones, so each item gets a size.
            var all = Categories.Select(c => c.Model).ToList();

            await _scanner.ScanCategoriesAsync(all, progress, ct);

            // Fallback when no drive is selected. On Windows, GetFullPath then GetPathRoot turns
            // "C:" into "C:\"; elsewhere a drive's name is its mount point, which is the root itself.
            var defaultDrive = OperatingSystem.IsWindows() ? "C:" : "/";
            // Example: with no selected drive on Windows, "C:" becomes "C:\"; the final "C:\" is
            // used only if GetPathRoot returns null.
            string driveRoot = !OperatingSystem.IsWindows() ? SelectedDrive?.Name ?? defaultDrive
                               : Path.GetPathRoot(Path.GetFullPath(SelectedDrive?.Name ?? defaultDrive))
                               ?? "C:\\";
            var collected = new List<BigDirItem>();
            foreach (var d in await _scanner.AnalyzeTopDirsAsync(driveRoot, progress, ct))
            {
                // Zero-size directories are dropped, so they are neither shown nor recorded in the
                // scan history.
                if (d.SizeBytes > 0)
                    collected.Add(d);
            }

            if (_settings.ShowUserProfileAnalysis)
            {
                // The profile analysis runs whenever any drive is marked as the system drive,
                // whichever drive is selected.
                bool hasSystemDrive = _main.Drives.Any(d => d.IsSystemDrive);
                if (hasSystemDrive)
                {
                    foreach (var d in await _scanner.AnalyzeUserProfileAsync(progress, ct))
                    {
                        if (d.SizeBytes > 0)
                            collected.Add(d);
                    }
                }
            }

            // 判定本次扫描与上次对比（从持久化历史中读取上一次同盘扫描）。
            string driveTag = SelectedDrive?.Name ?? driveRoot.TrimEnd('\\');
            // The tag is the drive Name, or the root without its trailing backslash ("C:\" gives
            // "C:"). It must equal the tag of earlier scans for a comparison to be found; case is
            // ignored.
            ApplyScanMemory(driveTag, collected);

            // The scan changed sizes inside the models, so each item re-raises its bindings.
            foreach (var c in Categories) c.NotifySizeChanged();
            OnSelectionChanged();
            // Counts every Scanned category whether or not it is selected, unlike
            // SelectedTotalBytes.
            long found = Categories.Where(c => c.Model.Status == ScanStatus.Scanned).Sum(c => c.Model.SizeBytes);
            ProgressText = $"扫描完成。可清理空间合计约 {FormatBytes(found)}；下方大目录仅作参考，不在清理范围。";
            ProgressValue = 100;
            _main.StatusText = "扫描完成(只读，未删除任何文件)。";
        }
        catch (OperationCanceledException)
        {
            ProgressText = "扫描已取消。";
        }
        catch (Exception ex)
        {
            ProgressText = $"扫描出错: {ex.Message}";
        }
        finally
        {
            // Runs after success, cancellation or error alike, so the commands are re-enabled in
            // every case.
            IsScanning = false;
            // The token source is disposed once its own operation ends, unless a newer one has
            // taken its place.
            if (_cts?.Token == ct) { _cts.Dispose(); _cts = null; }
        }
    }

    // ---------------------------------------------------------------- 清理

    private async Task CleanAsync()
    {
        // The pattern binds before &&, so an item qualifies when it is selected and its status is
        // Scanned or RequiresAdmin.
        var selected = Categories.Where(c => c.IsSelected && c.Model.Status is ScanStatus.Scanned or ScanStatus.RequiresAdmin)
                                 .Select(c => c.Model).ToList();
        if (selected.Count == 0) return;

        if (ConfirmCleanRequested is null) return;
        // Confirmation happens before any state changes; declining leaves the token, flags and
        // progress untouched.
        var ok = await ConfirmCleanRequested(selected);
        if (!ok) return;

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsScanning = true;
        ProgressValue = 0;

        try
        {
            var progress = new Progress<string>(s => ProgressText = s);
            var report = await _cleaner.CleanAsync(selected, _settings.DeleteToRecycleBin, progress, ct);
            long freed = report.EstimatedBytes;
            // A clean that frees nothing is not recorded, so it does not raise TotalCleanCount.
            if (freed > 0) _settings.RecordClean(freed, report.Elapsed);
            // Reloads the drives to pick up new free space, then tells the dashboard to reread the
            // totals.
            _main.ReloadDrives();
            _main.Dashboard.OnCleanRecorded();
            ProgressValue = 100;
            _main.StatusText = $"清理完成：{FormatBytes(freed)} (失败 {report.FailedCount} 项)。";
            CleanCompleted?.Invoke(report);
        }
        catch (OperationCanceledException)
        {
            ProgressText = "清理已取消。";
        }
        catch (Exception ex)
        {
            ProgressText = $"清理出错: {ex.Message}";
        }
        finally
        {
            IsScanning = false;
            // The token source is disposed once its own operation ends, unless a newer one has
            // taken its place.
            if (_cts?.Token == ct) { _cts.Dispose(); _cts = null; }
        }
    }

    /// <summary>
    /// Examples: 2,345,678,901 gives "2.35 GB", 25,000,000 gives "25 MB" and 250,000 gives "250
    /// KB". Negative values fall through to KB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1_000_000_000) return $"{bytes / 1e9:0.00} GB";
        if (bytes >= 1_000_000) return $"{bytes / 1e6:0} MB";
        return $"{bytes / 1e3:0} KB";
    }

    /// <summary>
    /// 把本次扫描结果与持久化历史中上一次的同盘记录对比。
    /// 差值为本次大小减去上次大小，正值表示目录变大。
    /// </summary>
    private void ApplyScanMemory(string driveName, IReadOnlyList<BigDirItem> collected)
    {
        // This run's snapshot is recorded only at the end of this method, so the lookup finds the
        // latest earlier scan with the same tag.
        var cutoff = DateTime.Now;
        var prev = _settings.FindPreviousScan(driveName, cutoff);

        var prevMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (prev is not null)
        {
            try
            {
                // ToDictionary throws if two paths match case-insensitively; the catch then leaves
                // every delta at 0.
                prevMap = prev.Dirs
                    .ToDictionary(d => d.Path, d => d.SizeBytes, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // 如果历史数据结构异常，则把差值视作 0，避免界面加载中断。
                prevMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
        }

        BigDirs.Clear();
        foreach (var d in collected)
        {
            long delta = 0;
            // A path that was not in the previous snapshot gets delta 0, the same as an unchanged
            // one. Example: 5,000,000 bytes now against 3,000,000 bytes before gives +2,000,000.
            if (prevMap.TryGetValue(d.Path, out var oldSize))
                delta = d.SizeBytes - oldSize;   // 正值=变大

            BigDirs.Add(new BigDirItem
            {
                Path = d.Path,
                SizeBytes = d.SizeBytes,
                Depth = d.Depth,
                Advice = d.Advice,
                DeltaBytes = delta
            });
        }

        // 记录本轮扫描。
        _settings.RecordScan(driveName, collected.Select(d => (d.Path, d.SizeBytes)).ToList());
    }
}
