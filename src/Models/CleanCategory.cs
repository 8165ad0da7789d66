using System.Collections.Generic;

namespace DiskCleaner.Models;

/// <summary>一个清理分类（如 回收站 / 应用缓存）。</summary>
public sealed class CleanCategory
{
    /// <summary>唯一标识。</summary>
    public required string Id { get; init; }
    /// <summary>显示名称。</summary>
    public required string Name { get; init; }
    /// <summary>说明文本。</summary>
    public required string Description { get; init; }
    /// <summary>风险等级。</summary>
    public required RiskLevel Risk { get; init; }
    /// <summary>是否需强确认。</summary>
    public bool NeedsStrongConfirm { get; init; }
    /// <summary>本类别是否需要管理员权限。</summary>
    public bool RequiresAdmin { get; init; }

    /// <summary>默认是否勾选。</summary>
    public bool DefaultSelected { get; init; } = true;

    /// <summary>该类别下所有目标。</summary>
    public IReadOnlyList<CleanTarget> Targets { get; init; } = [];

    /// <summary>估计可释放字节数。</summary>
    public long SizeBytes { get; set; }
    /// <summary>估计文件/目录数量。</summary>
    public long ItemCount { get; set; }
    /// <summary>扫描状态。</summary>
    public ScanStatus Status { get; set; }
    /// <summary>错误说明。</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>显示文本：大小。</summary>
    public string SizeText => SizeBytes < 1024L * 1024 * 1024
        ? $"{SizeBytes / 1e6:0} MB"
        : $"{SizeBytes / 1e9:0.00} GB";
    /// <summary>风险显示文本。</summary>
    public string RiskText => Risk switch
    {
        RiskLevel.Safe => "可安全清理",
        RiskLevel.Confirm => "需确认",
        _ => "不建议碰"
    };
}
