using System.Runtime.CompilerServices;

namespace S3Lite.Tests;

/// <summary>Points the config folder (XDG_CONFIG_HOME) at a fresh temporary folder for the whole test run.</summary>
internal static class TestEnvironment
{
    public static string ConfigHome { get; } = Path.Combine(Path.GetTempPath(), "s3lite-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }
}
