namespace DiskCleaner.Models;

/// <summary>单个清理目标（一个类别可包含多个目标）。</summary>
public sealed class CleanTarget
{
    /// <summary>待扫描的根路径，支持环境变量。</summary>
    public required string BasePath { get; init; }
    /// <summary>目录还是文件模式。</summary>
    public TargetMode Mode { get; init; }
    /// <summary>文件模式下的匹配模式（如 "*.tmp"）。</summary>
    public string? FilePattern { get; init; }
    /// <summary>是否按各用户配置文件子目录枚举。</summary>
    public bool EnumerateProfiles { get; init; }
    /// <summary>配合 EnumerateProfiles 使用的子目录前缀。</summary>
    public string[]? ProfilePrefixes { get; init; }
    /// <summary>是否需要管理员权限。</summary>
    public bool RequiresAdmin { get; init; }
}
