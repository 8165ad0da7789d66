/*
 * Wraps platform operations for Linux and macOS: checking and gaining root, moving items into the
 * per-user trash folder and emptying it, opening paths and storage tools, and reading volume
 * capacity. Elevation methods start pkexec or osascript and judge the result by exit code or
 * printed uid within a timeout. On macOS, capacity comes first from parsing diskutil info output
 * and falls back to Objective-C runtime calls that build NSString, NSURL and NSArray objects and
 * read volume resource keys. Diagnostics are appended under a lock to a log file in the
 * application directory.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DiskCleaner.Services;

/// <summary>macOS 平台能力封装：osascript 提权、移废纸篓、打开访达。
/// 文件名保持 NativeMethods 以减少对 App/ViewModel 的大范围改动。</summary>
internal static class NativeMethods
{
    #region P/Invoke

    // objc_msgSend 按不同参数个数与返回类型声明多个重载
    [DllImport("libobjc", EntryPoint = "objc_getClass")]
    private static extern nint ObjCGetClass(string name);
    [DllImport("libobjc", EntryPoint = "sel_registerName")]
    private static extern nint SelRegister(string name);
    /// <summary>
    /// objc_msgSend is one C entry point whose real signature depends on the method sent, so each
    /// argument count and return type needs its own declaration; MsgSend_0Long reads a 64-bit
    /// integer return.
    /// </summary>
    [DllImport("libobjc", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend_0Ptr(nint receiver, nint sel);
    [DllImport("libobjc", EntryPoint = "objc_msgSend")]
    private static extern long MsgSend_0Long(nint receiver, nint sel);
    [DllImport("libobjc", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend_1Ptr(nint receiver, nint sel, nint a1);
    [DllImport("libobjc", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend_2Ptr(nint receiver, nint sel, nint a1, nint a2);
    #endregion

    #region 提权（Linux pkexec / macOS osascript）

    /// <summary>返回当前进程的有效用户 ID（root 为 0）。</summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    /// <summary>判断当前是否以管理员/root 身份运行。</summary>
    public static bool IsAdministrator()
    {
        // geteuid reports the effective user, so a process started through pkexec or an
        // administrator shell counts as root; if libc cannot be loaded the call throws and the
        // result is false.
        try { return geteuid() == 0; } catch { return false; }
    }

    /// <summary>
    /// 以管理员/root 身份重新启动本程序。
    /// Linux: pkexec 弹出 polkit 图形授权框，同时传 DISPLAY/XAUTHORITY 使 root 进程能连接当前用户 X11；
    /// macOS: osascript 弹出系统管理员密码框。
    /// argument 为附加参数。返回 true 表示子进程执行成功（用户已授权）。
    /// </summary>
    public static bool RelaunchAsAdministrator(string? argument = null)
    {
        try
        {
            // Environment.ProcessPath can be null when the executable path cannot be determined,
            // and without it there is nothing to relaunch.
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return false;

            // Every platform other than Linux takes the osascript branch.
            if (OperatingSystem.IsLinux())
            {
                // pkexec 会为 root 子进程重置环境，需显式传递 DISPLAY/XAUTHORITY
                var psi = new ProcessStartInfo("/usr/bin/pkexec")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                // The arguments are passed as pkexec env DISPLAY=... XAUTHORITY=... /bin/sh -c
                // '"$0" "$@" &' exePath [argument], so the variables are set inside the root
                // process after pkexec has reset the environment.
                psi.ArgumentList.Add("env");
                string? display = Environment.GetEnvironmentVariable("DISPLAY");
                // Unset or empty variables are left out rather than passed as empty assignments.
                if (!string.IsNullOrEmpty(display)) psi.ArgumentList.Add("DISPLAY=" + display);
                string? xauth = Environment.GetEnvironmentVariable("XAUTHORITY");
                if (!string.IsNullOrEmpty(xauth)) psi.ArgumentList.Add("XAUTHORITY=" + xauth);
                // sh backgrounds the program with its output sent to /dev/null, so pkexec returns
                // as soon as authorization succeeds, as osascript does on macOS.
                psi.ArgumentList.Add("/bin/sh");
                psi.ArgumentList.Add("-c");
                // Inside sh -c the first word after the script becomes $0 and the rest become $@,
                // so exePath and the optional argument reach the program as separate words without
                // extra quoting.
                psi.ArgumentList.Add("\"$0\" \"$@\" > /dev/null 2>&1 &");
                psi.ArgumentList.Add(exePath);
                if (!string.IsNullOrEmpty(argument)) psi.ArgumentList.Add(argument);
                // True means authorization was granted and the elevated instance was started; it
                // is not awaited.
                using var pr = Process.Start(psi);
                if (pr is null) return false;
                // Two minutes gives the user time to answer the authorization dialog; an
                // unanswered dialog ends as failure.
                const int timeoutMs = 120000;
                if (!pr.WaitForExit(timeoutMs))
                {
                    // Kill can throw if the process exited just after the timeout; that is ignored
                    // since false is returned either way.
                    try { pr.Kill(entireProcessTree: true); } catch { }
                    return false;
                }
                // Only exit code 0 counts as granted; a refused or dismissed dialog makes pkexec
                // exit nonzero.
                return pr.ExitCode == 0;
            }
            else
            {
                // macOS
                string psiArg = Quote(exePath);
                // Each piece is single-quoted for the shell, e.g. a'b becomes 'a'\''b', so spaces
                // and quotes in paths survive.
                if (!string.IsNullOrEmpty(argument)) psiArg += " " + Quote(argument);
                // Escape then protects backslashes and double quotes inside the AppleScript string
                // literal; the trailing & backgrounds the program so the administrator shell
                // returns as soon as it is started.
                string oscript = $"do shell script \"{Escape(psiArg)} > /dev/null 2>&1 &\" with administrator privileges";
                using var pr = Process.Start(
                    new ProcessStartInfo("/usr/bin/osascript")
                    {
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        ArgumentList = { "-e", oscript }
                    });
                if (pr is null) return false;
                // 超时不能视为授权成功
                const int timeoutMs = 120000;
                // As on Linux, a timeout kills osascript and reports failure.
                if (!pr.WaitForExit(timeoutMs))
                {
                    try { pr.Kill(entireProcessTree: true); } catch { }
                    return false;
                }
                return pr.ExitCode == 0;
            }
        }
        catch
        {
            // Any exception, such as pkexec or osascript being absent, reports false.
            return false;
        }
    }

    /// <summary>
    /// 以当前用户的普通权限重启目标程序。
    /// 子进程使用应用目录为工作目录。
    /// 返回 true 表示普通用户进程已启动。
    /// </summary>
    public static bool RelaunchAsNormal(string? argument = null)
    {
        try
        {
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return false;

            // No elevation is involved: the program is started directly and runs with whatever
            // identity this process has, with the application directory as working directory.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            if (!string.IsNullOrEmpty(argument)) psi.ArgumentList.Add(argument);
            // The Process handle is neither kept nor waited for; true means only that Start did
            // not throw.
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 验证管理员授权是否真正可用：通过系统授权服务执行 id -u，确认 uid 为 0。
    /// Linux: pkexec（polkit 图形授权框）；macOS: osascript（系统管理员密码框）。
    /// 返回 true 表示拿到了 root（用户输密码/已授权）。
    /// </summary>
    public static bool VerifyAdministratorAuthorization()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                var psi = new ProcessStartInfo("/usr/bin/pkexec")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // id -u prints the effective uid, which is 0 only if the command really ran as
                // root.
                psi.ArgumentList.Add("id");
                psi.ArgumentList.Add("-u");
                using var pr = Process.Start(psi);
                if (pr is null) return false;
                // Standard output is read in the background while WaitForExit runs, so a full pipe
                // cannot block the child and a dialog left unanswered still meets the timeout.
                var uid = pr.StandardOutput.ReadToEndAsync();
                const int timeoutMs = 60000;
                if (!pr.WaitForExit(timeoutMs))
                {
                    try { pr.Kill(entireProcessTree: true); } catch { }
                    return false;
                }
                // Result is read after exit, when output has ended; Trim drops the trailing
                // newline so "0\n" compares equal to "0".
                return uid.Result.Trim() == "0";
            }
            else
            {
                using var pr = Process.Start(
                    new ProcessStartInfo("/usr/bin/osascript")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        ArgumentList = { "-e", "do shell script \"id -u\" with administrator privileges" }
                    });
                if (pr is null) return false;
                // As on Linux, output is drained while waiting, so the timeout applies.
                var uid = pr.StandardOutput.ReadToEndAsync();
                const int timeoutMs = 60000;
                if (!pr.WaitForExit(timeoutMs))
                {
                    try { pr.Kill(entireProcessTree: true); } catch { }
                    return false;
                }
                return uid.Result.Trim() == "0";
            }
        }
        catch
        {
            // Failure to start the helper or read its output reports false.
            return false;
        }
    }
    #endregion

    #region 回收站 / 资源管理器 / 设置

    /// <summary>回收站路径（Linux 按 freedesktop trash 规范；macOS 为 ~/.Trash）。</summary>
    internal static string TrashDir => OperatingSystem.IsLinux()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Trash")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash");

    /// <summary>
    /// Linux trash keeps moved items under files and a matching .trashinfo record under info.
    /// </summary>
    private static string TrashFilesDir => Path.Combine(TrashDir, "files");
    private static string TrashInfoDir => Path.Combine(TrashDir, "info");

    /// <summary>将文件或文件夹移入回收站（项目名兼容 Windows）。Linux: ~/.local/share/Trash/files；macOS: ~/.Trash</summary>
    public static bool MoveToRecycleBin(string path)
    {
        try
        {
            // The full path is the move source and, on Linux, the original location written to the
            // info record.
            string fullPath = Path.GetFullPath(path);

            if (OperatingSystem.IsLinux())
            {
                Directory.CreateDirectory(TrashFilesDir);
                Directory.CreateDirectory(TrashInfoDir);

                // Trailing separators are trimmed first so /tmp/cache/ yields cache rather than an
                // empty name; a path with no last segment falls back to item.
                string name = Path.GetFileName(fullPath.TrimEnd('/', '\\'));
                if (string.IsNullOrEmpty(name)) name = "item";
                string destPath = Path.Combine(TrashFilesDir, name);
                // On a name clash the local time to the second is appended to the name, e.g. cache
                // becomes cache- followed by that timestamp.
                if (File.Exists(destPath) || Directory.Exists(destPath))
                    destPath = Path.Combine(TrashFilesDir, $"{name}-{DateTime.Now:yyyyMMddHHmmss}");

                if (File.Exists(fullPath))
                {
                    // File.Move copies across volumes, but Directory.Move throws IOException
                    // there, which the method reports as false.
                    File.Move(fullPath, destPath);
                }
                else if (Directory.Exists(fullPath)) { Directory.Move(fullPath, destPath); }
                else return false;

                // 写入 .trashinfo 元数据
                string destName = Path.GetFileName(destPath);
                // The record's Path is the original full path with each percent sign written as
                // %25, e.g. /tmp/a%b becomes /tmp/a%25b, and DeletionDate is local time without a
                // zone.
                string info = $"[Trash Info]\nPath={fullPath.Replace("%", "%25")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n";
                // The record is named after the destination name plus .trashinfo so the entry in
                // files and its record pair up.
                File.WriteAllText(Path.Combine(TrashInfoDir, destName + ".trashinfo"), info);
                return true;
            }
            else
            {
                // macOS: 移入 ~/.Trash（Finder 回收站本体位置）
                Directory.CreateDirectory(TrashDir);
                string name = Path.GetFileName(fullPath.TrimEnd('/', '\\'));
                if (string.IsNullOrEmpty(name)) name = "item";
                string destPath = Path.Combine(TrashDir, name);
                if (File.Exists(destPath) || Directory.Exists(destPath))
                    destPath = Path.Combine(TrashDir, $"{name}-{DateTime.Now:yyyyMMddHHmmss}");

                // macOS writes no metadata; the item is only moved into ~/.Trash under the chosen
                // name.
                if (File.Exists(fullPath)) { File.Move(fullPath, destPath); return true; }
                if (Directory.Exists(fullPath)) { Directory.Move(fullPath, destPath); return true; }
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Both catch blocks give the same result: any exception becomes false.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 以当前用户身份清空回收站内容；rootPath 不参与处理。
    /// 返回 0 表示成功。
    /// </summary>
    public static int EmptyRecycleBin(string? rootPath = null)
    {
        try
        {
            // macOS: 清空 ~/.Trash；Linux: 清空 ~/.local/share/Trash/files / info
            if (OperatingSystem.IsLinux())
            {
                if (Directory.Exists(TrashFilesDir))
                {
                    // Each entry is deleted in its own try, so one locked or protected item does
                    // not stop the rest; such failures are silent and 0 is still returned.
                    foreach (string file in Directory.EnumerateFiles(TrashFilesDir))
                        try { File.Delete(file); } catch { }
                    foreach (string dir in Directory.EnumerateDirectories(TrashFilesDir))
                        try { Directory.Delete(dir, true); } catch { }
                }
                if (Directory.Exists(TrashInfoDir))
                {
                    // Only top-level files of info are deleted, matching the flat records that
                    // MoveToRecycleBin writes.
                    foreach (string file in Directory.EnumerateFiles(TrashInfoDir))
                        try { File.Delete(file); } catch { }
                }
                return 0;
            }

            // On macOS only the top level of ~/.Trash is walked; subdirectories are removed
            // recursively.
            string trashDir = TrashDir;
            if (!Directory.Exists(trashDir)) return 0;
            foreach (string file in Directory.EnumerateFiles(trashDir))
                try { File.Delete(file); } catch { }
            foreach (string dir in Directory.EnumerateDirectories(trashDir))
                try { Directory.Delete(dir, true); } catch { }
            return 0;
        }
        catch
        {
            // 1 comes only from an exception outside the per-item handlers, such as enumeration
            // itself failing.
            return 1;
        }
    }

    /// <summary>在资源管理器 / 访达中打开目录。</summary>
    public static void OpenInExplorer(string path)
    {
        try
        {
            // Nonexistent paths are ignored; xdg-open or open hands an existing path to the
            // desktop's default handler.
            if (Directory.Exists(path) || File.Exists(path))
            {
                if (OperatingSystem.IsLinux())
                    Process.Start(new ProcessStartInfo("/usr/bin/xdg-open") { UseShellExecute = false, ArgumentList = { path } });
                else
                    Process.Start(new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { path } });
            }
        }
        catch { }
    }

    /// <summary>打开存储设置（Linux: baobab/Files；macOS: 系统设置）。</summary>
    public static void OpenStorageSettings()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // When baobab is not found, the home folder is opened in the default file manager
                // instead.
                if (File.Exists("/usr/bin/baobab") || File.Exists("/bin/baobab"))
                    Process.Start(new ProcessStartInfo("/usr/bin/baobab") { UseShellExecute = false });
                else
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    Process.Start(new ProcessStartInfo("/usr/bin/xdg-open") { UseShellExecute = false, ArgumentList = { home } });
                }
            }
            else
            {
                // open passes this URL to System Settings to show its storage pane.
                Process.Start(new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { "x-apple.systempreferences:com.apple.preference?=Storage" } });
            }
        }
        catch { }
    }

    /// <summary>兼容旧入口名 → OpenStorageSettings。</summary>
    public static void OpenStorageSense() => OpenStorageSettings();

    /// <summary>打开文件管理器中的回收站目录。</summary>
    public static void OpenRecycleBin()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                string dir = TrashDir;
                // The trash folder is created first so xdg-open has a folder to show even before
                // anything was trashed.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("/usr/bin/xdg-open") { UseShellExecute = false, ArgumentList = { dir } });
            }
            else
            {
                Process.Start(new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { TrashDir } });
            }
        }
        catch { }
    }

    /// <summary>无 cleanmgr → 统一打开存储设置。</summary>
    public static void OpenCleanMgr() => OpenStorageSettings();
    #endregion

    #region NSString / NSURL 封装

    private static nint CreateNSString(string text)
    {
        // 先把 UTF-8 复制到非托管内存，交给 NSString 复制后立即释放。
        nint utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            // StringToCoTaskMemUTF8 adds the terminating zero byte that stringWithUTF8String:
            // reads up to.
            return MsgSend_1Ptr(ObjCGetClass("NSString"), SelRegister("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }
    #endregion

    /// <summary>读取卷的 NSURLVolumeAvailableCapacityForImportantUsageKey（字节）。非 macOS 或失败返回 -1。</summary>
    public static long GetImportantUsageFreeBytes(string volumePath)
    {
        // -1 marks unavailable, distinct from a real reading of zero free bytes.
        if (!OperatingSystem.IsMacOS()) return -1;
        try
        {
            nint nsPath = CreateNSString(volumePath);
            if (nsPath == nint.Zero) return -1;
            nint url = MsgSend_1Ptr(ObjCGetClass("NSURL"), SelRegister("fileURLWithPath:"), nsPath);
            if (url == nint.Zero) return -1;
            nint nsKey = CreateNSString("NSURLVolumeAvailableCapacityForImportantUsageKey");
            if (nsKey == nint.Zero) return -1;
            nint keysArr = MsgSend_1Ptr(ObjCGetClass("NSArray"), SelRegister("arrayWithObject:"), nsKey);
            if (keysArr == nint.Zero) return -1;
            // The error out-parameter is passed as zero, so failure shows only as a zero
            // dictionary and no NSError is read.
            nint dict = MsgSend_2Ptr(url, SelRegister("resourceValuesForKeys:error:"), keysArr, nint.Zero);
            if (dict == nint.Zero) return -1;
            nint val = MsgSend_1Ptr(dict, SelRegister("objectForKey:"), nsKey);
            if (val == nint.Zero) return -1;
            // longLongValue is sent to the NSNumber stored under the key, giving bytes as a 64-bit
            // integer.
            return MsgSend_0Long(val, SelRegister("longLongValue"));
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>读取卷容量信息（字节），仅 macOS。优先用 diskutil info；失败时回退到 NSURL 卷资源键：
    /// total = NSURLVolumeTotalCapacityKey，available = max(actual, important)，
    /// purgeable = important - actual（important 大于 actual 时）。</summary>
    public static bool GetVolumeCapacityInfo(string path, out long totalBytes, out long availableBytes, out long purgeableBytes)
    {
        // Outputs are zeroed first so every return path, including non-macOS, leaves defined
        // values.
        totalBytes = 0; availableBytes = 0; purgeableBytes = 0;
        if (!OperatingSystem.IsMacOS()) { return false; } // Linux 用 DriveInfo，不依赖本方法
        try
        {
            // diskutil yields no purgeable figure on this path, so purgeable is reported as zero
            // when it succeeds.
            if (TryDiskutilInfo(path, out long dtTotal, out long dtFree))
            {
                totalBytes = dtTotal;
                availableBytes = dtFree;
                purgeableBytes = 0;
                LogDiagnostics($"容量读取 diskutil 成功 path={path} total={totalBytes} free={availableBytes}");
                // Success needs a positive total and non-negative free space.
                return totalBytes > 0 && availableBytes >= 0;
            }

            // 回退：NSURLVolume 键
            totalBytes = ReadVolumeKey(path, "NSURLVolumeTotalCapacityKey");
            long actualAvail = ReadVolumeKey(path, "NSURLVolumeAvailableCapacityKey");
            long importantAvail = ReadVolumeKey(path, "NSURLVolumeAvailableCapacityForImportantUsageKey");
            // Example: actual 40e9 and important 55e9 give available 55e9 and purgeable 15e9; if
            // important is not larger, or is 0 from a failed read, actual is used and purgeable is
            // 0.
            if (importantAvail > actualAvail && importantAvail > 0)
            {
                availableBytes = importantAvail;
                purgeableBytes = importantAvail - actualAvail;
            }
            else
            {
                availableBytes = actualAvail;
                purgeableBytes = 0;
            }
            LogDiagnostics($"容量读取 NSURL path={path} total={totalBytes} actual={actualAvail} important={importantAvail} purgeable={purgeableBytes} available={availableBytes}");
            // ReadVolumeKey returns 0 on failure, so a failed total read makes the whole call
            // false.
            return totalBytes > 0 && availableBytes >= 0;
        }
        catch (Exception ex)
        {
            // Exceptions from the Objective-C calls in ReadVolumeKey also land here.
            LogDiagnostics("容量读取异常 path=" + path + " ex=" + ex.Message);
            return false;
        }
    }

    /// <summary>调用 diskutil info 获取总量/可用量（字节）。</summary>
    private static bool TryDiskutilInfo(string path, out long totalBytes, out long freeBytes)
    {
        totalBytes = 0; freeBytes = 0;
        try
        {
            ProcessStartInfo psi = new("/usr/sbin/diskutil")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add("info");
            psi.ArgumentList.Add(path);
            using Process? pr = Process.Start(psi);
            if (pr is null) return false;
            // Standard output is read to the end before WaitForExit, so the timeout counts only
            // from when diskutil has closed its output.
            string output = pr.StandardOutput.ReadToEnd();
            const int timeoutMs = 30000;
            if (!pr.WaitForExit(timeoutMs))
            {
                try { pr.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            // 总量优先取 Container，没有则退到 Volume；可用量取 Volume Free，缺失时用 总量 - 已用
            totalBytes = ParseDiskutilBytes(output, "Container Total Space:") ?? ParseDiskutilBytes(output, "Volume Total Space:") ?? 0;
            freeBytes = ParseDiskutilBytes(output, "Volume Free Space:") ?? 0;
            // Missing or zero free falls back to total minus used, e.g. 500e9 total and 120e9 used
            // give 380e9; if Used is absent too, used is 0 and free becomes the whole total.
            if (freeBytes <= 0)
            {
                long used = ParseDiskutilBytes(output, "Volume Used Space:") ?? 0;
                if (totalBytes > 0 && used >= 0)
                    freeBytes = totalBytes - used;
            }

            return totalBytes > 0 && freeBytes >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>解析 diskutil info 中形如 "Key:   12345678901 B (12.3 GB)" 的字节值。</summary>
    private static long? ParseDiskutilBytes(string output, string key)
    {
        // Ordinal search takes the first occurrence of the key anywhere in the output.
        int idx = output.IndexOf(key, StringComparison.Ordinal);
        if (idx < 0) return null;
        string rest = output[(idx + key.Length)..];
        int paren = rest.IndexOf('(');
        // Only text before the first '(' is scanned, skipping the readable size, e.g. "
        // 12345678901 B (12.3 GB)" yields 12345678901; if that line has no '(', scanning runs on
        // into later lines.
        string numPart = paren >= 0 ? rest[..paren] : rest;
        foreach (string tok in numPart.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first token that parses as a long wins; words such as B are skipped.
            if (long.TryParse(tok, out long v)) return v;
        }
        return null;
    }

    /// <summary>读取 NSURL 资源键为 long 字节数（失败返回 0）。</summary>
    private static long ReadVolumeKey(string path, string keyName)
    {
        // This repeats the call chain of GetImportantUsageFreeBytes but returns 0 on failure and
        // has no try, so exceptions reach the caller's handler.
        nint nsPath = CreateNSString(path);
        if (nsPath == nint.Zero) return 0;
        nint url = MsgSend_1Ptr(ObjCGetClass("NSURL"), SelRegister("fileURLWithPath:"), nsPath);
        if (url == nint.Zero) return 0;
        nint nsKey = CreateNSString(keyName);
        if (nsKey == nint.Zero) return 0;
        nint keysArr = MsgSend_1Ptr(ObjCGetClass("NSArray"), SelRegister("arrayWithObject:"), nsKey);
        if (keysArr == nint.Zero) return 0;
        nint dict = MsgSend_2Ptr(url, SelRegister("resourceValuesForKeys:error:"), keysArr, nint.Zero);
        if (dict == nint.Zero) return 0;
        nint val = MsgSend_1Ptr(dict, SelRegister("objectForKey:"), nsKey);
        if (val == nint.Zero) return 0;
        return MsgSend_0Long(val, SelRegister("longLongValue"));
    }

    /// <summary>
    /// POSIX single-quoting: each ' becomes '\'' (close quote, escaped quote, reopen), e.g. a'b
    /// becomes 'a'\''b'.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Serialises appends from threads in this process so log lines do not interleave.
    /// </summary>
    private static readonly object LogLock = new();
    internal static void LogDiagnostics(string message)
    {
        try
        {
            lock (LogLock)
            {
                string? baseDir = AppContext.BaseDirectory;
                // Any logging failure is swallowed, so diagnostics cannot disturb the caller.
                if (string.IsNullOrEmpty(baseDir)) return;
                File.AppendAllText(Path.Combine(baseDir, "diagnostics.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
