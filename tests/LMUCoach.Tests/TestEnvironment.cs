using System.Runtime.CompilerServices;

namespace LMUCoach.Tests;

/// <summary>Points LocalApplicationData (where the diagnostic logs go) at a temporary folder for the whole test run.</summary>
internal static class TestEnvironment
{
    public static string LocalAppData { get; } = Directory.CreateTempSubdirectory("lmucoach-appdata-").FullName;

    /// <summary>
    /// The module initializer runs before any test in this assembly, so the variable is set before
    /// anything resolves the folder.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectLocalAppData()
    {
        // On Linux and macOS, .NET derives LocalApplicationData from XDG_DATA_HOME. Setting the
        // variable has no effect on Windows.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        // The folder lives for the whole test run and is removed only when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(LocalAppData, recursive: true);
    }
}
