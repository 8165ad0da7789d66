/*
 * Decides whether a path may be deleted: after volume roots are refused, a path passes only if it
 * equals or lies under the expanded BasePath of some configured clean target. Paths outside that
 * allow-list are refused with one of two messages, chosen by whether they fall under a fixed
 * deny-list of system and personal folders and volume roots. Comparisons are ordinal and
 * case-sensitive, and the allow-list is built once on first use.
 */
using System.IO;

namespace DiskCleaner.Services;

/// <summary>路径安全守卫：所有删除前必须通过此白名单校验。</summary>
public static class PathGuard
{
    /// <summary>展开路径中的环境变量并转为绝对路径。</summary>
    public static string Expand(string path)
        => Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));

    /// <summary>校验解析后的绝对路径是否允许操作（防 BasePath 笔误如 "C:\g"）。</summary>
    public static bool IsAllowedPath(string resolvedPath, out string? error)
    {
        error = null;
        string full;
        try { full = Path.GetFullPath(resolvedPath); }
        catch (Exception ex) { error = "路径无效: " + ex.Message; return false; }

        string trimmed = full.TrimEnd('\\', '/');
        // A trimmed length under 2 refuses the filesystem root and empty paths, e.g. "/" trims to
        // an empty string.
        if (trimmed.Length < 2) { error = $"拒绝操作卷根目录: {full}"; return false; }

        // The allow-list is checked first, so a target under a denied folder such as home still
        // passes; the deny-list only chooses the error message.
        if (AllowedRoots.Any(r => IsSameOrUnder(trimmed, r))) return true;

        // 校验黑名单目录：不在任何白名单前缀下，且命中敏感目录 则拒绝
        if (DeniedRoots().Any(s => IsSameOrUnder(trimmed, s)))
        {
            error = $"目标位于禁止操作目录内: {full}";
            return false;
        }

        error = $"目标未在白名单登记，已拒绝: {full}";
        return false;
    }

    private static bool IsSameOrUnder(string candidate, string root)
    {
        string ro = root.TrimEnd('\\', '/');
        string ca = candidate.TrimEnd('\\', '/');
        if (string.Equals(ca, ro, StringComparison.Ordinal)) return true;
        // A separator is appended before StartsWith so siblings sharing a prefix don't match, e.g.
        // /tmp/cache2 is not under /tmp/cache.
        return ca.StartsWith(ro + "/", StringComparison.Ordinal) || ca.StartsWith(ro + "\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lazy builds the set once, thread-safe by default, from the category list at first use; later
    /// changes to targets are not picked up.
    /// </summary>
    private static readonly Lazy<HashSet<string>> AllowedRootsLazy = new(BuildAllowedRoots);
    private static HashSet<string> AllowedRoots => AllowedRootsLazy.Value;

    private static HashSet<string> BuildAllowedRoots()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cat in CleanCategories.All)
        {
            foreach (var t in cat.Targets)
            {
                // A BasePath that fails to expand is skipped instead of failing the whole set.
                try { set.Add(Expand(t.BasePath)); } catch { }
            }
        }
        return set;
    }

    /// <summary>敏感/系统目录，任何情况下禁止自动删除（Linux / macOS）。</summary>
    private static IEnumerable<string> DeniedRoots()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var list = new List<string>
        {
            "/bin", "/sbin", "/usr", "/lib", "/lib64", "/etc", "/boot", "/dev", "/proc", "/sys", "/run",
            "/snap", "/var", "/root", "/home",
            home,
            localAppData,
            appData,
            Path.Combine(home, "Desktop"),
            Path.Combine(home, "Documents"),
            Path.Combine(home, "Downloads"),
            Path.Combine(home, "Pictures"),
            Path.Combine(home, "Videos"),
            Path.Combine(home, "Music"),
            Path.Combine(home, "Public"),
            Path.Combine(home, ".ssh"),
            Path.Combine(home, ".gnupg"),
            Path.Combine(home, ".config"),
            Path.Combine(home, ".local", "share", "Trash")
        };
        // 仅把各卷根目录本身加入禁止项。
        try
        {
            // Each mounted volume's root is added, e.g. /mnt/usb; "/" trims to an empty string and
            // is skipped, as root is already refused earlier.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string rootTrim = drive.RootDirectory.FullName.TrimEnd('/', '\\');
                if (rootTrim.Length >= 1 && !list.Contains(rootTrim, StringComparer.Ordinal))
                    list.Add(rootTrim);
            }
        }
        catch { }
        // ~/.doubao 目录始终禁止清理。
        string doubaoHome = Path.Combine(home, ".doubao");
        // One more hidden folder under home is added after the volume roots, without creating a
        // duplicate entry.
        if (!list.Contains(doubaoHome, StringComparer.Ordinal))
            list.Add(doubaoHome);
        return list;
    }
}
