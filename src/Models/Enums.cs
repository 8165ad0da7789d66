namespace DiskCleaner.Models;

public enum RiskLevel
{
    /// <summary>
    /// Risk of deleting the location; no behavior defined here.
    /// </summary>
    Safe,
    Confirm,
    Never,
}

public enum ScanStatus
{
    NotScanned,
    Scanned,
    Error,
    RequiresAdmin,
}

public enum TargetMode
{
    Contents,
    Whole,
}
