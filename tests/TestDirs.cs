using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Temp folders for the tests. The hub's own store (LocalApplicationData, which Mono reads from
/// XDG_DATA_HOME) is pointed at a fresh folder before any test touches it.
/// </summary>
static class TestDirs
{
    static TestDirs()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", New());
    }

    public static string New()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ochub-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string root, string rel, string text)
    {
        string path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public static long Now()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
