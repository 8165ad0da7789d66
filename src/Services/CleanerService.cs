/*
 * Carries out a clean of the selected categories and returns a CleanReport of counts, failures and
 * elapsed time. CleanAsync empties the recycle bin through NativeMethods, skips admin-only work
 * when not elevated, expands each target with DiskScanner.ResolveTargets, vets each path with
 * PathGuard, and deletes on the thread pool. Cancellation is checked between steps and propagates,
 * while other deletion errors only raise the failure count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DiskCleaner.Models;

namespace DiskCleaner.Services;

public sealed class CleanerService
{
    /// <summary>
    /// Read once when the service is created and reused for every admin check below.
    /// </summary>
    private readonly bool _isAdmin = NativeMethods.IsAdministrator();

    public async Task<CleanReport> CleanAsync(IReadOnlyList<CleanCategory> selected, bool toRecycleBin,
        IProgress<string>? progress, CancellationToken ct)
    {
        // EstimatedBytes is the sum of the categories' scanned SizeBytes, not the amount actually
        // freed.
        var report = new CleanReport { EstimatedBytes = selected.Sum(c => c.SizeBytes), ToRecycleBin = toRecycleBin, Elapsed = TimeSpan.Zero };
        var sw = Stopwatch.StartNew();

        foreach (var category in selected)
        {
            ct.ThrowIfCancellationRequested();
            if (category.Id == "recyclebin")
            {
                progress?.Report("正在清空回收站…");
                // A zero code means success and counts as one deleted item, however many entries
                // the bin held.
                int errorCode = NativeMethods.EmptyRecycleBin(null);
                if (errorCode != 0)
                    report.Failures.Add($"回收站清空失败(错误码 {errorCode})");
                else
                    report.DeletedCount++;
                continue;
            }

            // The category-level check records the skip in Failures, whereas the target-level
            // check below skips silently.
            if (category.RequiresAdmin && !_isAdmin)
            {
                report.Failures.Add($"{category.Name}: 需要管理员权限，已跳过");
                continue;
            }

            foreach (var target in category.Targets)
            {
                ct.ThrowIfCancellationRequested();
                if (target.RequiresAdmin && !_isAdmin) continue;

                foreach (var resolved in DiskScanner.ResolveTargets(target))
                {
                    ct.ThrowIfCancellationRequested();
                    // reason may come back null, hence the fallback text.
                    if (!PathGuard.IsAllowedPath(resolved, out string? reason))
                    {
                        report.Failures.Add($"{ShortPath(resolved)}: {reason ?? "未通过安全校验"}");
                        continue;
                    }

                    progress?.Report($"正在清理: {category.Name} · {ShortPath(resolved)}");
                    bool isWhole = target.Mode == TargetMode.Whole;
                    long deleted = 0, failed = 0;
                    // Deletion runs on the thread pool. ConfigureAwait(true) resumes on the
                    // captured context, so progress and report updates stay there. The lambda
                    // writes deleted and failed, which are read only after the await.
                    await Task.Run(() =>
                    {
                        (deleted, failed) = DeleteResolved(resolved, isWhole, toRecycleBin, ct);
                    }, ct).ConfigureAwait(true);

                    report.DeletedCount += deleted;
                    report.FailedCount += failed;
                }
            }
        }

        sw.Stop();
        report.Elapsed = sw.Elapsed;
        return report;
    }

    /// <summary>
    /// Counts top-level items only. In Contents mode, a folder with 3 files and 2 subfolders, one
    /// file locked, yields (4, 1), and subfolder contents are not counted separately. If
    /// enumeration throws partway, the deleted count so far is kept and one failure is added.
    /// </summary>
    private static (long Deleted, long Failed) DeleteResolved(string resolved, bool deleteWhole, bool toRecycleBin, CancellationToken ct)
    {
        long deleted = 0, failed = 0;
        try
        {
            if (File.Exists(resolved))
                return TryDeleteFile(resolved, toRecycleBin) ? (1, 0) : (0, 1);

            if (!Directory.Exists(resolved)) return (0, 0);

            if (deleteWhole)
            {
                if (TryDeleteDirectoryWhole(resolved, toRecycleBin)) deleted++;
                else failed++;
            }
            else
            {
                foreach (var file in Directory.EnumerateFiles(resolved))
                {
                    ct.ThrowIfCancellationRequested();
                    if (TryDeleteFile(file, toRecycleBin)) deleted++;
                    else failed++;
                }
                foreach (var dir in Directory.EnumerateDirectories(resolved))
                {
                    ct.ThrowIfCancellationRequested();
                    if (TryDeleteDirectoryWhole(dir, toRecycleBin)) deleted++;
                    else failed++;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failed++;
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the catch-all, so cancellation ends the clean instead of being
            // counted as a failure.
            throw;
        }
        catch
        {
            failed++;
        }

        return (deleted, failed);
    }

    private static bool TryDeleteFile(string file, bool toRecycleBin)
    {
        try
        {
            if (toRecycleBin)
                return NativeMethods.MoveToRecycleBin(file);
            // File.Delete does not throw for a missing file, so a file that vanished in the
            // meantime counts as deleted.
            File.Delete(file);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryDeleteDirectoryWhole(string dir, bool toRecycleBin)
    {
        try
        {
            if (toRecycleBin)
                return NativeMethods.MoveToRecycleBin(dir);
            // If a recursive delete fails partway, this returns false even though some contents
            // may already be gone.
            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static string ShortPath(string path)
    {
        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Replaces the home prefix with ~, ignoring case; for example, /home/u/.cache/x becomes
        // ~/.cache/x.
        if (path.StartsWith(userHome, StringComparison.OrdinalIgnoreCase))
            return "~" + path[userHome.Length..];
        return path;
    }
}
