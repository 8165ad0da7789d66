/*
 * Collects the outcome of one clean run: deleted and failed counts, estimated bytes, recycle-bin
 * mode, elapsed time and failure messages.
 */
namespace DiskCleaner.Models;

/// <summary>清理执行结果报告。</summary>
public sealed class CleanReport
{
    public long DeletedCount { get; set; }
    public long FailedCount { get; set; }
    public long EstimatedBytes { get; set; }
    public bool ToRecycleBin { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>失败条目列表（路径 + 原因）。</summary>
    public List<string> Failures { get; } = [];
}
