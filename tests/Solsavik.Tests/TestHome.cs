using System.Runtime.CompilerServices;

namespace Solsavik.Tests;

/// <summary>Points the user profile at a fresh temporary folder before Config is first touched.</summary>
static class TestHome
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "solsavik-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Dir, ".solsavik"));
        Environment.SetEnvironmentVariable("HOME", Dir);
        Environment.SetEnvironmentVariable("USERPROFILE", Dir);
        // A config left by an earlier run, with a mode the commands don't know.
        File.WriteAllText(Path.Combine(Dir, ".solsavik", "config.json"),
            """{ "settings": { "mode": "yolo", "effort": "high", "aboutUser": "Ana" } }""");
    }
}
