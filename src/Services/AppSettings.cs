/*
 * Persists user preferences, cleaning totals and a capped history of per-drive directory size
 * snapshots as indented JSON in a folder under the application data directory. Load returns
 * defaults whenever the file is absent, unreadable or deserializes to null. RecordClean and
 * RecordScan each update the in-memory state and then save at once. FindPreviousScan later reads
 * the stored snapshots so a scan can be compared with an earlier one of the same drive.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskCleaner.Services;

/// <summary>一次扫描的快照：目录路径 → 大小(字节)。用于识别同一目录上一次的大小。</summary>
public sealed class ScanSnapshot
{
    /// <summary>
    /// Local time of the snapshot; FindPreviousScan filters and orders snapshots by this value.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    /// <summary>被扫描的磁盘名称/标识，用于只在同一磁盘间对比。</summary>
    public string Drive { get; set; } = string.Empty;
    /// <summary>
    /// RecordScan stores these largest first.
    /// </summary>
    public List<DirSnapshot> Dirs { get; set; } = new();
}

public sealed class DirSnapshot
{
    public string Path { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

/// <summary>应用设置与累计统计，持久化到应用数据目录下的 DiskCleaner/settings.json。</summary>
public sealed class AppSettings
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet; Save creates it before
    /// writing.
    /// </summary>
    private static string SettingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "DiskCleaner");
    private static string SettingsFile => Path.Combine(SettingsDir, "settings.json");

    /// <summary>是否将文件移入回收站(可恢复)。默认 true。</summary>
    public bool DeleteToRecycleBin { get; set; } = true;

    /// <summary>是否展示不可逆的清理项目(默认隐藏)。</summary>
    public bool ShowIrreversibleItems { get; set; }

    /// <summary>是否展示对用户目录的自动分析。</summary>
    public bool ShowUserProfileAnalysis { get; set; } = true;

    /// <summary>最近一次清理时间。</summary>
    public DateTime? LastCleanTime { get; set; }
    /// <summary>最近一次清理释放的字节数。</summary>
    public long LastCleanBytes { get; set; }
    /// <summary>累计清理次数。</summary>
    public long TotalCleanCount { get; set; }
    /// <summary>累计清理字节数。</summary>
    public long TotalCleanBytes { get; set; }

    /// <summary>扫描记忆(最近若干次扫描快照)，用于识别大目录变大/变小。</summary>
    public List<ScanSnapshot> ScanHistory { get; set; } = new();
    /// <summary>
    /// When RecordScan leaves 21 snapshots, one is removed from the front, which keeps the newest
    /// 20.
    /// </summary>
    private const int MaxScanHistory = 20;

    /// <summary>
    /// Enum values are written as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                var s = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                // Deserialize gives null when the file holds the JSON literal null, and that case
                // falls through to defaults as well.
                if (s is not null) return s;
            }
        }
        catch { /* 设置损坏时使用默认值 */ }
        return new AppSettings();
    }

    /// <summary>
    /// Any failure while saving is swallowed, so in-memory values stay changed but are not
    /// persisted.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(SettingsFile, json);
        }
        catch { /* 保存失败忽略 */ }
    }

    /// <summary>
    /// Example: cleans of 500 and then 300 bytes leave LastCleanBytes 300, TotalCleanCount 2 and
    /// TotalCleanBytes 800.
    /// </summary>
    public void RecordClean(long bytes, TimeSpan elapsed)
    {
        LastCleanTime = DateTime.Now;
        LastCleanBytes = bytes;
        TotalCleanCount++;
        TotalCleanBytes += bytes;
        Save();
    }

    /// <summary>记录一次扫描快照；仅保留最近 MaxScanHistory 次。</summary>
    public void RecordScan(string drive, IReadOnlyList<(string Path, long SizeBytes)> dirs)
    {
        ScanHistory.Add(new ScanSnapshot
        {
            Time = DateTime.Now,
            Drive = drive,
            Dirs = dirs.Select(d => new DirSnapshot { Path = d.Path, SizeBytes = d.SizeBytes })
                       .OrderByDescending(d => d.SizeBytes).ToList()
        });
        // Add appends, so the oldest snapshots sit at the front and RemoveRange drops exactly the
        // excess from there.
        if (ScanHistory.Count > MaxScanHistory)
            ScanHistory.RemoveRange(0, ScanHistory.Count - MaxScanHistory);
        Save();
    }

    /// <summary>
    /// 找到与当前扫描同盘且时间较早的最近一次快照(用于识别变化量)。
    /// 仅匹配早于 cutoff 的记录。
    /// </summary>
    public ScanSnapshot? FindPreviousScan(string drive, DateTime cutoff) =>
        ScanHistory
            .Where(s => string.Equals(s.Drive, drive, StringComparison.OrdinalIgnoreCase) && s.Time < cutoff)
            .OrderByDescending(s => s.Time)
            .FirstOrDefault();
}
