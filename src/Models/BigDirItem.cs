/*
 * Holds one scanned path with its byte size, nesting depth, advice text and change since an
 * earlier scan, and derives display strings and a colour from those values for binding. Size text
 * switches to GB at a binary gigabyte but divides by decimal units, while delta text picks KB, MB
 * or GB by decimal thresholds.
 */
namespace DiskCleaner.Models;

/// <summary>代表用户目录下的一个大文件夹或文件（按大小排序）。</summary>
public sealed class BigDirItem
{
    /// <summary>完整路径。</summary>
    public required string Path { get; init; }
    /// <summary>累计大小（字节）。</summary>
    public required long SizeBytes { get; init; }
    /// <summary>嵌套深度。</summary>
    public required int Depth { get; init; }
    /// <summary>建议动作（清理/保留/需确认）。</summary>
    public string Advice { get; init; } = "需确认";
    /// <summary>上次扫描到本次扫描的变化量（字节，>0 增长 / <0 减少 / 0 未知或无变化）。</summary>
    public long DeltaBytes { get; init; }
    /// <summary>显示大小（如 "123 MB" / "1.23 GB"）。</summary>
    public string SizeText => SizeBytes < 1024L * 1024 * 1024
        ? $"{SizeBytes / 1e6:0} MB"
        : $"{SizeBytes / 1e9:0.00} GB";
    /// <summary>变化量显示文本：+8 GB / −5 GB / 空串（与上次相同）。</summary>
    public string DeltaText
    {
        // A negative delta is negated before formatting, so the sign comes only from the prefix;
        // zero gives an empty string.
        get { long d = DeltaBytes; return d > 0 ? "+" + FormatDelta(DeltaBytes) : d < 0 ? "−" + FormatDelta(-DeltaBytes) : ""; }
    }
    /// <summary>变化量前景色（增长=浅红 #E5484D / 减少=浅绿 #22B573 / 持平透明）。</summary>
    public string DeltaBrush
    {
        // The zero case returns fully transparent black, so an unchanged item shows no coloured
        // delta.
        get { long d = DeltaBytes; return d > 0 ? "#E5484D" : d < 0 ? "#22B573" : "#00000000"; }
    }
    /// <summary>是否有变化量。</summary>
    public bool HasDelta => DeltaBytes != 0;
    /// <summary>
    /// Example: 1,234,000 bytes is below 1e9 but at least 1e6, so it formats as "1 MB" with no
    /// decimals; 999 bytes gives "1 KB".
    /// </summary>
    private static string FormatDelta(long bytes) => bytes >= 1_000_000_000L ? $"{bytes / 1e9:0.00} GB" : bytes >= 1_000_000L ? $"{bytes / 1e6:0} MB" : $"{bytes / 1e3:0} KB";
}
