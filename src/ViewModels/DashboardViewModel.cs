/*
 * Dashboard page model that shows system-drive figures and cleaning totals without holding data of
 * its own. It reads drives from MainViewModel's shared collection and totals from the shared
 * AppSettings each time a getter runs. It is told to refresh by MainViewModel.ReloadDrives through
 * OnDrivesChanged, and by whatever records a clean through OnCleanRecorded. Its commands either
 * navigate through MainViewModel or open system tools via NativeMethods. The admin command is
 * reused from MainViewModel, so that command must already exist when this constructor runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DiskCleaner.Models;
using DiskCleaner.Services;

namespace DiskCleaner.ViewModels
{
    public sealed class DashboardViewModel : ViewModelBase
    {
        private readonly MainViewModel _main;
        private readonly AppSettings _settings;

        public DashboardViewModel(MainViewModel main, AppSettings settings)
        {
            _main = main;
            _settings = settings;

            // The lambda reads main.Scan only when the command runs, so Scan can still be unset
            // while MainViewModel is building this page.
            GoScanCommand = new RelayCommand(() => main.NavigateTo(main.Scan));
            OpenStorageCommand = new RelayCommand(() => NativeMethods.OpenStorageSettings());
            OpenRecycleBinCommand = new RelayCommand(() => NativeMethods.OpenRecycleBin());
            OpenCleanMgrCommand = new RelayCommand(() => NativeMethods.OpenCleanMgr());
            AdminCommand = main.AdminCommand;
        }

        public ObservableCollection<DiskInfo> Drives => _main.Drives;

        public RelayCommand GoScanCommand { get; }
        public RelayCommand OpenStorageCommand { get; }
        public RelayCommand OpenRecycleBinCommand { get; }
        public RelayCommand OpenCleanMgrCommand { get; }
        public RelayCommand AdminCommand { get; }

        public bool IsAdmin => _main.IsAdmin;

        public string FreeText
        {
            get
            {
                // The system drive is the first entry with IsSystemDrive; with none, FreeText
                // shows "--" and FreeGB shows "0". These two getters also log the value they used,
                // while UsedPercent does not.
                var sys = Drives.FirstOrDefault(d => d.IsSystemDrive); LogUiProbe(sys);
                return sys?.FreeText ?? "--";
            }
        }

        public string FreeGB
        {
            get
            {
                var sys = Drives.FirstOrDefault(d => d.IsSystemDrive); LogUiProbe(sys);
                return sys?.FreeGB.ToString("0.0") ?? "0";
            }
        }

        public string UsedPercent
        {
            get
            {
                var sys = Drives.FirstOrDefault(d => d.IsSystemDrive);
                return sys?.UsedPercent.ToString("0.0") ?? "0";
            }
        }

        public string TotalCleanText => FormatBytes(_settings.TotalCleanBytes);
        public string CleanCountText => _settings.TotalCleanCount.ToString();
        public string LastCleanText =>
            _settings.LastCleanTime?.ToString("yyyy-MM-dd HH:mm") ?? "暂无记录";
        public string TodayText => DateTime.Now.ToString("yyyy年MM月dd日 dddd");

        /// <summary>
        /// Any exception from logging is swallowed, so a diagnostics failure cannot break a
        /// property getter during binding.
        /// </summary>
        private static void LogUiProbe(DiskInfo? sys)
        {
            try
            {
                NativeMethods.LogDiagnostics(
                    $"仪表盘系统盘UI取值: name={sys?.Name ?? "null"} freeBytes={sys?.FreeBytes ?? 0} freeGB={sys?.FreeGB ?? 0:0.0} purgeable={sys?.PurgeableBytes ?? 0}");
            }
            catch { }
        }

        /// <summary>
        /// These getters compute from Drives on demand, so without this call bound views keep
        /// showing the values from before a reload. IsAdmin is included so the view re-reads the
        /// current privilege state.
        /// </summary>
        public void OnDrivesChanged()
        {
            OnPropertyChanged(nameof(FreeText));
            OnPropertyChanged(nameof(FreeGB));
            OnPropertyChanged(nameof(UsedPercent));
            OnPropertyChanged(nameof(IsAdmin));
        }

        public void OnCleanRecorded()
        {
            OnPropertyChanged(nameof(TotalCleanText));
            OnPropertyChanged(nameof(CleanCountText));
            OnPropertyChanged(nameof(LastCleanText));
        }

        /// <summary>
        /// Uses decimal units with a 1000 step: 1_500_000_000 gives "1.50 GB", 2_500_000 gives "2.5
        /// MB", and 999 rounds to "1 KB", with 0 shown as "0 KB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1_000_000_000L) return $"{bytes / 1e9:0.00} GB";
            if (bytes >= 1_000_000L) return $"{bytes / 1e6:0.0} MB";
            return $"{bytes / 1e3:0} KB";
        }
    }
}
