using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeTec.Desktop.Tests;

/// <summary>
/// Keeps every test away from the user's files: LocalApplicationData follows XDG_DATA_HOME on
/// Linux, read on each call, and the folder it names must exist.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        UseFreshAppDataFolder();
        Environment.SetEnvironmentVariable("SIGNALING_WEBSOCKET_URL", null);
    }

    public static string UseFreshAppDataFolder()
    {
        var folder = Directory.CreateTempSubdirectory("normetec-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    public static void WithVariable(string name, string? value, Action action)
    {
        var previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable(name, previous);
        }
    }
}
