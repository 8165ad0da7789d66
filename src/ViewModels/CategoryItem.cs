/*
 * Wraps one CleanCategory for the UI: it passes through the model's name, description, risk and
 * size text, and maps risk and scan status to a brush string, a status label and two flags. Every
 * derived property reads the model again on each access and raises no change event itself. So
 * after a scan updates the model, NotifySizeChanged must be called for bound views to refresh.
 */
using DiskCleaner.Models;

namespace DiskCleaner.ViewModels
{
    public sealed class CategoryItem : ViewModelBase
    {
        private bool _isSelected;

        public CategoryItem(CleanCategory model)
        {
            Model = model;
            // The initial value is written to the field directly, so building the item never
            // raises PropertyChanged or SelectionChanged.
            _isSelected = model.DefaultSelected;
        }

        public CleanCategory Model { get; }

        public bool IsSelected
        {
            get => _isSelected;
            // SelectionChanged fires only after SetProperty reports a real change, so assigning
            // the current value again notifies no one.
            set { if (SetProperty(ref _isSelected, value)) SelectionChanged?.Invoke(); }
        }

        public event System.Action? SelectionChanged;

        public string Name => Model.Name;
        public string Description => Model.Description;

        public string RiskText => Model.RiskText;
        public string RiskBrush => Model.Risk switch
        {
            RiskLevel.Safe => "#22B573",
            RiskLevel.Confirm => "#F5A623",
            _ => "#E5484D",
        };

        public bool IsStrongConfirm => Model.NeedsStrongConfirm;

        public string SizeText => Model.SizeText;

        public string StatusText => Model.Status switch
        {
            ScanStatus.Scanned => "已扫描",
            ScanStatus.RequiresAdmin => "需管理员权限",
            ScanStatus.Error => "扫描异常",
            _ => "未扫描"
        };

        public bool IsRequiresAdmin => Model.Status == ScanStatus.RequiresAdmin;
        /// <summary>
        /// Only Scanned and NotScanned allow selection; RequiresAdmin, Error and any other status
        /// return false.
        /// </summary>
        public bool CanSelect => Model.Status is ScanStatus.Scanned or ScanStatus.NotScanned;

        public void NotifySizeChanged()
        {
            OnPropertyChanged(nameof(SizeText));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsRequiresAdmin));
            OnPropertyChanged(nameof(CanSelect));
        }
    }
}
