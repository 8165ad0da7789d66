/*
 * Root view model that owns the shared drive list, the settings loaded once at startup and the
 * three page models. It switches CurrentPage, keeping the navigation flags and status line in
 * step. ReloadDrives rebuilds Drives from DriveInfo, with corrected capacity figures on macOS, and
 * then tells the dashboard and scan pages to refresh. The constructor order matters: settings,
 * then AdminCommand, then pages, then drives, then the default scan drive, and finally the
 * dashboard. OnAdminAction asks NativeMethods to relaunch with elevated rights and shuts this
 * instance down once that relaunch has started.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using DiskCleaner.Models;
using DiskCleaner.Services;

namespace DiskCleaner.ViewModels
{
    public sealed class MainViewModel : ViewModelBase
    {
        private readonly AppSettings _settings;

        public ObservableCollection<DiskInfo> Drives { get; } = new();

        // Pages
        public DashboardViewModel Dashboard { get; }
        public ScanViewModel Scan { get; }
        public SettingsViewModel Settings { get; }

        // Navigation commands
        public RelayCommand GoDashboardCommand { get; }
        public RelayCommand GoScanCommand { get; }
        public RelayCommand GoSettingsCommand { get; }
        public RelayCommand AdminCommand { get; }

        private ViewModelBase _currentPage;
        public ViewModelBase CurrentPage
        {
            get => _currentPage;
            private set => SetProperty(ref _currentPage, value);
        }

        /// <summary>
        /// This is evaluated on every read and not cached here, so the badge and prompt properties
        /// re-query the privilege state each time they are bound.
        /// </summary>
        public bool IsAdmin => NativeMethods.IsAdministrator();

        public string AdminBadgeText => IsAdmin ? "管理员模式" : "普通模式";
        public string AdminBadgeBrush => IsAdmin ? "#22B573" : "#F5A623";
        public string AdminButtonText => IsAdmin ? "当前已是管理员模式" : "以管理员身份重启";

        // 非管理员提示条（醒目、委婉），按画布风格在仪表盘与扫描页顶部展示
        public string AdminPromptText => IsAdmin
            ? "当前为管理员模式，已获得完整清理能力，可处理系统临时文件、更新缓存、系统日志等系统级项目。"
            : "当前为普通权限：系统临时文件、更新缓存、系统日志等系统级项目将跳过。建议以管理员身份运行以获得完整清理能力。";
        public string AdminPromptForeground => IsAdmin ? "#2E7D5B" : "#9A6B00";
        public string AdminPromptBackground => IsAdmin ? "#E6F7EF" : "#FFF4E5";
        public string AdminPromptBorderBrush => IsAdmin ? "#A8DCC4" : "#E8C07A";

        private string _statusText = "就绪。";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        // Navigation bool properties (for RadioButton IsChecked bindings)
        private bool _isNavDashboardSelected = true;
        private bool _isNavScanSelected;
        private bool _isNavSettingsSelected;

        /// <summary>
        /// A radio group sets the old flag to false and the new one to true. Only the true
        /// assignment navigates, and only when the value really changed, so reaching here again
        /// from NavigateTo cannot loop.
        /// </summary>
        public bool IsNavScanSelected
        {
            get => _isNavScanSelected;
            set { if (SetProperty(ref _isNavScanSelected, value) && value) NavigateTo(Scan); }
        }

        public bool IsNavDashboardSelected
        {
            get => _isNavDashboardSelected;
            set { if (SetProperty(ref _isNavDashboardSelected, value) && value) NavigateTo(Dashboard); }
        }

        public bool IsNavSettingsSelected
        {
            get => _isNavSettingsSelected;
            set { if (SetProperty(ref _isNavSettingsSelected, value) && value) NavigateTo(Settings); }
        }

        public MainViewModel()
        {
            _settings = AppSettings.Load();
            // The dashboard and scan pages keep this command, so it must exist before they are built.
            AdminCommand = new RelayCommand(OnAdminAction);

            // The pages are built before ReloadDrives, because ReloadDrives calls OnDrivesChanged
            // on Dashboard and Scan and would otherwise find them unset.
            Dashboard = new DashboardViewModel(this, _settings);
            Scan = new ScanViewModel(this, _settings);
            Settings = new SettingsViewModel(_settings);

            GoDashboardCommand = new RelayCommand(() => NavigateTo(Dashboard));
            GoScanCommand = new RelayCommand(() => NavigateTo(Scan));
            GoSettingsCommand = new RelayCommand(() => NavigateTo(Settings));

            // This fills Drives before a default drive is chosen, since that choice searches the
            // freshly loaded list.
            ReloadDrives();

            // A non-system selection is replaced by the system drive, or by the first drive if
            // none is marked as system. With no ready drives, the selection stays null.
            if (Scan.SelectedDrive == null || !Scan.SelectedDrive.IsSystemDrive)
                Scan.SelectedDrive = Drives.FirstOrDefault(d => d.IsSystemDrive)
                                     ?? Drives.FirstOrDefault();

            NavigateTo(Dashboard);
        }

        /// <summary>
        /// The backing fields are written directly because the public setters call NavigateTo when
        /// set to true. All three change events are then raised, so exactly one flag reads true for
        /// a known page and bound radio buttons follow.
        /// </summary>
        public void NavigateTo(ViewModelBase page)
        {
            CurrentPage = page;
            _isNavDashboardSelected = page == Dashboard;
            _isNavScanSelected = page == Scan;
            _isNavSettingsSelected = page == Settings;
            OnPropertyChanged(nameof(IsNavDashboardSelected));
            OnPropertyChanged(nameof(IsNavScanSelected));
            OnPropertyChanged(nameof(IsNavSettingsSelected));
            StatusText = page switch
            {
                DashboardViewModel => "就绪。选择「磁盘扫描」开始检查可清理空间。",
                ScanViewModel => "扫描为只读操作，不会删除任何文件。",
                _ => "设置已加载。"
            };
        }

        public void ReloadDrives()
        {
            // The list is cleared and refilled in place, so bindings to the same
            // ObservableCollection instance see the new contents.
            Drives.Clear();
#pragma warning disable CA1416
            // Only ready fixed and removable volumes are listed, sorted by name. CA1416 is
            // suppressed around these DriveInfo members because the platform-compatibility
            // analyzer flags them.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady &&
                (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable))
                .OrderBy(d => d.Name))
            {
                // .NET 在 macOS 上常把 AvailableFreeSpace 设为已用量，这里改用
                // GetVolumeCapacityInfo 取真实 total/free，及系统的可清除空间。
                long total = d.TotalSize;
                long free = d.AvailableFreeSpace;
                long purgeable = 0;
                // The native figures replace the DriveInfo values only when the call succeeds with
                // a positive total and a non-negative free size. Otherwise the DriveInfo values
                // stay and purgeable remains 0.
                if (OperatingSystem.IsMacOS() &&
                    NativeMethods.GetVolumeCapacityInfo(d.Name, out long rt, out long ra, out long rp) &&
                    rt > 0 && ra >= 0)
                {
                    total = rt; free = ra; purgeable = rp;
                }

                // A trailing backslash is trimmed, so "C:\" becomes "C:". Used space is clamped at
                // zero in case free exceeds total.
                Drives.Add(new DiskInfo
                {
                    Name = d.Name.TrimEnd('\\'),
                    Label = string.IsNullOrEmpty(d.VolumeLabel) ? "未命名" : d.VolumeLabel,
                    FileSystem = d.DriveFormat,
                    DriveType = d.DriveType == DriveType.Fixed ? "本地磁盘" : "可移动磁盘",
                    TotalBytes = total,
                    FreeBytes = free,
                    UsedBytes = Math.Max(0, total - free),
                    PurgeableBytes = purgeable,
                });
                // Drives[^1] is the entry just added, so the log records the IsSystemDrive flag
                // computed by DiskInfo.
                NativeMethods.LogDiagnostics($"卷 {d.Name} free={free} total={total} isSystem={Drives[^1].IsSystemDrive}");
            }
#pragma warning restore CA1416
            // Both pages are notified after the loop, once per reload rather than once per drive.
            Dashboard.OnDrivesChanged();
            Scan.OnDrivesChanged();
        }

        private void OnAdminAction()
        {
            if (IsAdmin)
            {
                StatusText = "当前已以管理员权限运行，系统级项目可直接清理。";
                return;
            }

            StatusText = "正在请求系统授权，请在弹出的系统窗口中输入密码…";
            try
            {
                // A false result covers an elevation request that did not start, including one the
                // user cancelled. This instance then keeps running with normal rights.
                var started = NativeMethods.RelaunchAsAdministrator(null);
                if (!started)
                {
                    StatusText = "提权请求未完成（可能已取消），系统级项目将被跳过。";
                    return;
                }
                StatusText = "授权已通过，正在以管理员模式重启应用…";
                // The shutdown is queued on the UI thread instead of run inline. It happens only
                // under a classic desktop lifetime, and it exits with code 0 so the elevated copy
                // replaces this one.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (Avalonia.Application.Current?.ApplicationLifetime
                        is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
                        lt.Shutdown(0);
                });
            }
            catch (Exception ex)
            {
                // Failures from the relaunch request are shown in the status line instead of
                // escaping the command.
                StatusText = "提权请求异常：" + ex.Message;
            }
        }

        /// <summary>
        /// Exposes the same AppSettings instance that was handed to the pages, so edits made
        /// through it are seen everywhere.
        /// </summary>
        public AppSettings SettingsStore => _settings;
    }
}
