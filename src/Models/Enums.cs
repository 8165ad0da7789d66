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
    /// <summary>No target of the category exists on this machine.</summary>
    Missing,
}

public enum TargetMode
{
    Contents,
    Whole,
}
