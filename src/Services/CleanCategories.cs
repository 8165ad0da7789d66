/*
 * Defines the fixed catalogue of cleanable locations the cleaner offers. Each CleanCategory pairs
 * display text and a risk level with zero or more CleanTarget paths, and CleanerService later
 * walks those targets in order. Home-based paths are composed from the profile and ~/.cache roots,
 * while system ones are absolute /var paths flagged as needing admin rights. The list is built
 * once and exposed through All, so every caller shares the same category objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DiskCleaner.Models;

namespace DiskCleaner.Services;

/// <summary>
/// Only composes path strings. Whether a target actually exists is left to the code that resolves
/// and deletes it.
/// </summary>
public static class CleanCategories
{
    /// <summary>
    /// Expression-bodied, so it is re-read on each access; HomeCaches and Build read it while the
    /// catalogue is being built.
    /// </summary>
    private static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Root for the per-user cache targets below. For example, a home of /home/u gives
    /// /home/u/.cache and the thumbnails target /home/u/.cache/thumbnails.
    /// </summary>
    private static string HomeCaches => Path.Combine(UserProfile, ".cache");

    /// <summary>
    /// Path.GetTempPath honours TMPDIR on Unix and falls back to /tmp, so temp.user follows the
    /// process environment at build time.
    /// </summary>
    private static string UserTemp => Path.GetTempPath();

    /// <summary>
    /// Returns a fresh list on each call, and entries here follow two patterns. Categories that set
    /// RequiresAdmin also set it on each of their targets, because CleanerService checks rights at
    /// both levels. Every Confirm-risk entry sets DefaultSelected to false. All targets use
    /// TargetMode.Contents, which empties a directory's top level but keeps the directory itself.
    /// </summary>
    private static List<CleanCategory> Build() => new()
    {
        new CleanCategory
        {
            // Ids are matched as strings elsewhere. CleanerService special-cases "recyclebin",
            // which is why that entry can have an empty Targets list and still do work. Targets
            // with EnumerateProfiles are expanded by DiskScanner.ResolveTargets; the
            // Chromium-based entries pass "Default" and "Profile " as prefixes, while Firefox and
            // JetBrains pass an empty list.
            Id = "temp.user", Name = "用户临时文件",
            Description = "当前用户临时目录(TMPDIR)下的临时文件，由系统/软件运行产生，可安全重建。",
            Risk = RiskLevel.Safe,
            Targets = [new CleanTarget { BasePath = UserTemp, Mode = TargetMode.Contents }],
        },
        new CleanCategory
        {
            Id = "temp.system", Name = "系统临时文件",
            Description = "/var/tmp 下的系统临时文件（重启后仍保留的临时数据）。",
            Risk = RiskLevel.Safe,
            RequiresAdmin = true,
            Targets = [new CleanTarget { BasePath = "/var/tmp", Mode = TargetMode.Contents, RequiresAdmin = true }],
        },
        new CleanCategory
        {
            Id = "logs.system", Name = "系统日志",
            Description = "/var/log 下的系统运行日志（syslog/journal 等），仅占用空间。",
            Risk = RiskLevel.Safe,
            RequiresAdmin = true,
            Targets = [new CleanTarget { BasePath = "/var/log", Mode = TargetMode.Contents, RequiresAdmin = true }],
        },
        new CleanCategory
        {
            Id = "crash.dump", Name = "崩溃报告",
            Description = "系统与应用崩溃转储(/var/crash、systemd-coredump)。平时可清理，排查崩溃问题期间建议保留。",
            Risk = RiskLevel.Confirm,
            DefaultSelected = false,
            RequiresAdmin = true,
            Targets =
            [
                new CleanTarget { BasePath = "/var/crash", Mode = TargetMode.Contents, RequiresAdmin = true },
            ],
        },

        // ---------- 用户缓存 ----------
        new CleanCategory
        {
            Id = "thumbnail.cache", Name = "缩略图缓存",
            Description = "文件管理器缩略图缓存(~/.cache/thumbnails)，会自动重建。",
            Risk = RiskLevel.Safe,
            Targets = [new CleanTarget { BasePath = Path.Combine(HomeCaches, "thumbnails"), Mode = TargetMode.Contents }],
        },
        // ---------- 浏览器 ----------
        new CleanCategory
        {
            Id = "browser.chrome", Name = "Chrome/Chromium 浏览器缓存",
            Description = "Chrome/Chromium 的 Cache/Code Cache(所有配置)。不影响历史记录、书签、密码。需先关闭浏览器。",
            Risk = RiskLevel.Safe,
            Targets =
            [
                new CleanTarget { BasePath = Path.Combine(HomeCaches, "google-chrome"), Mode = TargetMode.Contents, EnumerateProfiles = true, ProfilePrefixes = ["Default", "Profile "] },
                new CleanTarget { BasePath = Path.Combine(HomeCaches, "chromium"), Mode = TargetMode.Contents, EnumerateProfiles = true, ProfilePrefixes = ["Default", "Profile "] },
            ],
        },
        new CleanCategory
        {
            Id = "browser.edge", Name = "Edge 浏览器缓存",
            Description = "Microsoft Edge 的 Cache/Code Cache(所有配置)。不影响历史记录、收藏夹、密码。需先关闭浏览器。",
            Risk = RiskLevel.Safe,
            Targets = [new CleanTarget { BasePath = Path.Combine(HomeCaches, "microsoft-edge"), Mode = TargetMode.Contents, EnumerateProfiles = true, ProfilePrefixes = ["Default", "Profile "] }],
        },
        new CleanCategory
        {
            Id = "browser.firefox", Name = "Firefox 浏览器缓存",
            Description = "Firefox 的缓存(所有配置目录)。不影响历史记录、书签、密码。需先关闭 Firefox。",
            Risk = RiskLevel.Safe,
            Targets = [new CleanTarget { BasePath = Path.Combine(HomeCaches, "mozilla", "firefox"), Mode = TargetMode.Contents, EnumerateProfiles = true, ProfilePrefixes = [] }],
        },
        // ---------- 开发者缓存 ----------
        new CleanCategory
        {
            Id = "nuget.http", Name = "NuGet HTTP 缓存",
            Description = "NuGet 下载元数据/内容缓存(http-cache 等)，可自动重新下载。",
            Risk = RiskLevel.Safe,
            Targets =
            [
                new CleanTarget { BasePath = Path.Combine(UserProfile, ".local", "share", "NuGet", "http-cache"), Mode = TargetMode.Contents },
                new CleanTarget { BasePath = Path.Combine(UserProfile, ".local", "share", "NuGet", "plugins-cache"), Mode = TargetMode.Contents },
            ],
        },
        new CleanCategory
        {
            Id = "nuget.packages", Name = "NuGet 全局包缓存",
            Description = "~/.nuget/packages 下已还原的包。删除后离线/断网构建可能失败，联网时按需重新下载。",
            Risk = RiskLevel.Confirm,
            DefaultSelected = false,
            Targets = [new CleanTarget { BasePath = Path.Combine(UserProfile, ".nuget", "packages"), Mode = TargetMode.Contents }],
        },
        // ---------- 系统包管理器缓存 ----------
        new CleanCategory
        {
            Id = "apt.cache", Name = "apt 软件包缓存",
            Description = "apt 下载的 .deb 安装包缓存(/var/cache/apt/archives)，可被 apt clean 重建，不影响已装软件。",
            Risk = RiskLevel.Safe,
            RequiresAdmin = true,
            Targets =
            [
                new CleanTarget { BasePath = "/var/cache/apt/archives", Mode = TargetMode.Contents, RequiresAdmin = true },
            ],
        },
        new CleanCategory
        {
            Id = "dnf.cache", Name = "dnf/yum 软件包缓存",
            Description = "dnf/yum 下载的 RPM 包缓存(/var/cache/dnf)，可被 dnf clean all 重建，不影响已装软件。",
            Risk = RiskLevel.Safe,
            RequiresAdmin = true,
            Targets =
            [
                new CleanTarget { BasePath = "/var/cache/dnf", Mode = TargetMode.Contents, RequiresAdmin = true },
            ],
        },
        new CleanCategory
        {
            Id = "jetbrains.cache", Name = "JetBrains IDE 缓存",
            Description = "JetBrains 各 IDE 的 caches/index 目录，重新打开项目时会重建。清理前请关闭 IDE。",
            Risk = RiskLevel.Confirm,
            DefaultSelected = false,
            Targets = [new CleanTarget { BasePath = Path.Combine(HomeCaches, "JetBrains"), Mode = TargetMode.Contents, EnumerateProfiles = true, ProfilePrefixes = [] }],
        },
        new CleanCategory
        {
            Id = "recyclebin", Name = "回收站",
            Description = "清空回收站(~/.local/share/Trash)。已删除文件将无法恢复，请谨慎操作。",
            Risk = RiskLevel.Confirm,
            DefaultSelected = false,
            NeedsStrongConfirm = true,
            Targets = [],
        },
    };

    /// <summary>
    /// Initialised once with the type, so the profile, temp and cache paths are captured at that
    /// moment. The same CleanCategory instances, including the SizeBytes values CleanerService
    /// sums, go to every caller.
    /// </summary>
    public static IReadOnlyList<CleanCategory> All { get; } = Build();
}
