using System.IO;
using System.IO.Enumeration;
using DiskCleaner.Models;

namespace DiskCleaner.Services;

/// <summary>只读扫描：统计各清理类别的占用，并分析卷根目录与用户目录的一级大目录。不删除任何文件。</summary>
public sealed class DiskScanner
{
    /// <summary>
    /// Hidden and system entries are included; symlinks (reparse points) are neither counted nor
    /// followed, and folders that cannot be read are skipped.
    /// </summary>
    private static readonly EnumerationOptions WalkOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Lists one level only, and skips symlinked folders so they never appear as top-level entries.
    /// </summary>
    private static readonly EnumerationOptions ChildOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// 解析一个清理目标对应的实际路径。只返回存在的路径：按配置子目录枚举、按文件模式匹配，或基础路径本身。
    /// </summary>
    public static IEnumerable<string> ResolveTargets(CleanTarget target)
    {
        string basePath = PathGuard.Expand(target.BasePath);
        // A missing base path gives no paths, which the category scan reports as Missing.
        if (!Path.Exists(basePath)) return [];
        try
        {
            if (target.EnumerateProfiles)
            {
                // An empty prefix list takes every sub-folder.
                string[] prefixes = target.ProfilePrefixes ?? [];
                // Prefixes match the start of the folder name only, ordinal and case-sensitive:
                // "Profile " takes "Profile 1" but not "System Profile". Files in the base folder
                // are never returned here.
                return Directory.GetDirectories(basePath)
                    .Where(d => prefixes.Length == 0 ||
                                prefixes.Any(p => Path.GetFileName(d).StartsWith(p, StringComparison.Ordinal)))
                    .ToList();
            }
            // GetFiles without a SearchOption matches the base folder's top level only.
            if (!string.IsNullOrEmpty(target.FilePattern))
                return Directory.GetFiles(basePath, target.FilePattern);
            // The base path may be a file or a folder; Measure handles both.
            return [basePath];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable base folder is treated like an absent one, giving no paths.
            return [];
        }
    }

    /// <summary>统计每个类别的大小、文件数与状态（在后台线程执行，结果直接写回类别对象）。</summary>
    public Task ScanCategoriesAsync(IReadOnlyList<CleanCategory> categories, IProgress<string>? progress, CancellationToken ct)
        => Task.Run(() =>
        {
            // Checked once per scan, not per category.
            bool isAdmin = NativeMethods.IsAdministrator();
            foreach (var category in categories)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"正在扫描: {category.Name}");
                // Reset before any early continue, so a category skipped as RequiresAdmin or
                // Missing shows no figures left over from an earlier scan.
                category.SizeBytes = 0;
                category.ItemCount = 0;
                category.ErrorMessage = null;

                if (category.RequiresAdmin && !isAdmin)
                {
                    category.Status = ScanStatus.RequiresAdmin;
                    continue;
                }

                try
                {
                    // 回收站没有目标：统计 EmptyRecycleBin 所清空的回收站目录，为空时也算已扫描。
                    bool isRecycleBin = category.Id == "recyclebin";
                    // The recycle bin ignores its Targets. Its folder is always listed, so it is
                    // never Missing; an absent folder measures as zero bytes and zero files.
                    var paths = isRecycleBin
                        ? [NativeMethods.TrashDir]
                        : category.Targets.SelectMany(ResolveTargets).ToList();
                    // Missing only when no target resolves at all; one existing target among
                    // absent ones is enough to scan.
                    if (paths.Count == 0)
                    {
                        category.Status = ScanStatus.Missing;
                        continue;
                    }

                    foreach (var path in paths)
                    {
                        var (bytes, files) = Measure(path, ct);
                        category.SizeBytes += bytes;
                        category.ItemCount += files;
                    }
                    category.Status = ScanStatus.Scanned;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Partial sums from targets measured before the failure are dropped.
                    category.SizeBytes = 0;
                    category.ItemCount = 0;
                    category.Status = ScanStatus.Error;
                    category.ErrorMessage = ex.Message;
                }
            }
        }, ct);

    /// <summary>分析卷根目录的一级子目录（按大小降序）；本身是其他挂载点的子目录不计入。</summary>
    public Task<IReadOnlyList<BigDirItem>> AnalyzeTopDirsAsync(string driveRoot, IProgress<string>? progress, CancellationToken ct)
        => Task.Run(() => AnalyzeChildren(driveRoot, progress, ct), ct);

    /// <summary>分析用户目录的一级子目录（含隐藏目录，按大小降序）。</summary>
    public Task<IReadOnlyList<BigDirItem>> AnalyzeUserProfileAsync(IProgress<string>? progress, CancellationToken ct)
        => Task.Run(() => AnalyzeChildren(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), progress, ct), ct);

    private static IReadOnlyList<BigDirItem> AnalyzeChildren(string root, IProgress<string>? progress, CancellationToken ct)
    {
        // Built once per call. Trailing separators are trimmed so a drive name and a directory's
        // FullName compare equal; the match is ordinal and case-sensitive.
        var mountPoints = DriveInfo.GetDrives()
            .Select(d => d.Name.TrimEnd('/', '\\'))
            .ToHashSet(StringComparer.Ordinal);
        var items = new List<BigDirItem>();
        foreach (var dir in new DirectoryInfo(root).EnumerateDirectories("*", ChildOptions))
        {
            ct.ThrowIfCancellationRequested();
            // A child that is itself another mount point is left out of the list entirely.
            if (mountPoints.Contains(dir.FullName.TrimEnd('/', '\\'))) continue;
            progress?.Report($"正在分析: {dir.FullName}");
            // The mount set is passed on so deeper mount points are not walked either; the file
            // count is not used here.
            items.Add(new BigDirItem { Path = dir.FullName, SizeBytes = Measure(dir.FullName, ct, mountPoints).Bytes, Depth = 1 });
        }
        // Largest first, for example 5000 before 100.
        return items.OrderByDescending(i => i.SizeBytes).ToList();
    }

    /// <summary>
    /// 统计一个文件或目录（递归）的字节数与文件数；不存在时为 0。
    /// Folders listed in <paramref name="skipDirs"/> (other mount points) are not walked.
    /// </summary>
    private static (long Bytes, long Files) Measure(string path, CancellationToken ct, IReadOnlySet<string>? skipDirs = null)
    {
        // A single file counts as one item.
        if (File.Exists(path)) return (new FileInfo(path).Length, 1);
        if (!Directory.Exists(path)) return (0, 0);
        long bytes = 0, files = 0;
        // The length comes from the enumeration entry, so no FileInfo is created per file. Folders
        // are filtered out of the results but still recursed into, unless their full path is a
        // mount point in skipDirs.
        var lengths = new FileSystemEnumerable<long>(path, (ref FileSystemEntry e) => e.Length, WalkOptions)
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
            ShouldRecursePredicate = (ref FileSystemEntry e) => skipDirs is null || !skipDirs.Contains(e.ToFullPath()),
        };
        foreach (long length in lengths)
        {
            // Checked for each file, so a very large tree can be stopped in the middle of a walk.
            ct.ThrowIfCancellationRequested();
            bytes += length;
            files++;
        }
        return (bytes, files);
    }
}
