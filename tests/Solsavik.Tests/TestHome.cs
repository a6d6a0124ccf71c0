using System.Runtime.CompilerServices;

namespace Solsavik.Tests;

/// <summary>Points the user profile at a fresh temporary folder before Config is first touched.</summary>
static class TestHome
{
    /// <summary>The repository root (the tests run from tests/Solsavik.Tests/bin/Debug/TFM).</summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "solsavik-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Dir, ".solsavik"));
        Environment.SetEnvironmentVariable("HOME", Dir);
        Environment.SetEnvironmentVariable("USERPROFILE", Dir);
        // The stand-ins for powershell.exe and cmd.exe come first, so the code starts them as on Windows.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // A config left by an earlier run, with a mode the commands don't know.
        File.WriteAllText(Path.Combine(Dir, ".solsavik", "config.json"),
            """{ "settings": { "mode": "yolo", "effort": "high", "aboutUser": "Ana" } }""");
    }
}
