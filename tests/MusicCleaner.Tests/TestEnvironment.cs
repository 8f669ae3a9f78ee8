using System.Runtime.CompilerServices;

namespace MusicCleaner.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temp folder before any store
/// is created, so test runs never share or touch a real user's state.
/// </summary>
internal static class TestEnvironment
{
    public static string DataHome { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "MusicCleaner.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>Creates an empty temp folder for one test.</summary>
    public static string CreateTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "MusicCleaner.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
