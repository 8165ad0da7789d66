using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskCleaner.Tests;

/// <summary>
/// Points HOME, TMPDIR and XDG_CONFIG_HOME at a fresh temporary folder before any category,
/// PathGuard or setting loads, so no test touches the real user's files.
/// </summary>
internal static class Sandbox
{
    public static string Root { get; private set; } = "";
    public static string Home => Path.Combine(Root, "home");
    public static string Temp => Path.Combine(Root, "tmp");
    public static string Config => Path.Combine(Home, ".config");

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Directory.CreateTempSubdirectory("diskcleaner-tests-").FullName;
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(Home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, recursive: true); } catch { } };
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
    }

    /// <summary>Writes a file of the given size, creating its folders.</summary>
    public static string WriteFile(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
