/*
 * Holds one volume's name, label, file system, type and byte counts for display, deriving
 * decimal-GB values, rounded percentages and caption strings. On macOS and Linux the system drive
 * is the volume named "/"; elsewhere it is the volume whose name plus a backslash matches the root
 * of the system directory. Purgeable space is shown only as an extra detail line.
 */
namespace DiskCleaner.Models;

/// <summary>本机磁盘/卷信息（仅展示，不参与删除）。</summary>
public sealed class DiskInfo
{
    public required string Name { get; init; }
    public required string Label { get; init; }
    public required string FileSystem { get; init; }
    public required string DriveType { get; init; }
    public required long TotalBytes { get; init; }
    public required long FreeBytes { get; init; }
    public required long UsedBytes { get; init; }
    /// <summary>APFS 等文件系统中可被系统自动回收的空间（purgeable，含快照）。0 表示无。</summary>
    public long PurgeableBytes { get; init; }
    public double TotalGB => TotalBytes / 1e9;
    public double FreeGB => FreeBytes / 1e9;
    public double UsedGB => UsedBytes / 1e9;
    /// <summary>
    /// A zero total gives 0 instead of dividing by zero; otherwise one decimal is kept, e.g. 250e9
    /// used of 500e9 total gives 50.0.
    /// </summary>
    public double UsedPercent => TotalBytes == 0 ? 0 : Math.Round(UsedBytes * 100.0 / TotalBytes, 1);
    /// <summary>
    /// Free is derived from the already rounded used percentage, e.g. 37.4 used gives 62.6 free.
    /// </summary>
    public double FreePercent => Math.Round(100.0 - UsedPercent, 1);
    /// <summary>是否系统盘（用于高亮标记）。</summary>
    public bool IsSystemDrive => OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()
        ? Name == "/"
        : string.Equals(Path.GetPathRoot(Environment.SystemDirectory), Name + "\\", StringComparison.OrdinalIgnoreCase);
    /// <summary>主标题：根目录 "/" 特殊显示为本地磁盘。</summary>
    public string DisplayTitle => Name == "/" ? "/ · 本地磁盘" : Name + " · " + DriveType;
    /// <summary>总容量文本。</summary>
    public string CapacityText => $"共 {TotalGB:0.#} GB";
    /// <summary>可用容量文本。</summary>
    public string FreeText => $"可用 {FreeGB:0.#} GB";
    /// <summary>容量详情文本。</summary>
    public string DetailText
    {
        get
        {
            string s = $"总容量 {TotalGB:0.#} GB · 已用 {UsedGB:0.#} GB · 可用 {FreeGB:0.#} GB";
            // The purgeable note goes on its own line and appears only when purgeable bytes are
            // positive.
            if (PurgeableBytes > 0) s += $"\n其中可清除(purgeable) {PurgeableGB:0.#} GB 已计入可用";
            return s;
        }
    }
    /// <summary>可清除空间（GB 数值）。</summary>
    public double PurgeableGB => PurgeableBytes / 1e9;
    public override string ToString() => DisplayTitle;
}
