using System.Diagnostics;

namespace Solsavik.Tests;

/// <summary>
/// Runs the stand-in provider stubs/FakeProvider (tests/run builds it) on a free port, for a test class
/// (IClassFixture) or collection (ICollectionFixture), and stops it at the end. To point a custom provider
/// at it: <c>Config.Current.Providers[Providers.CustomId("Fake")] = new ProviderConfig { Kind = "openai",
/// BaseUrl = fx.Url + "/v1", Name = "Fake" }</c> (kind "anthropic" takes <c>fx.Url</c> without /v1).
/// </summary>
public sealed class FakeProviderFixture : IDisposable
{
    readonly Process _proc;
    /// <summary>http://127.0.0.1:PORT, without /v1.</summary>
    public readonly string Url;

    public FakeProviderFixture()
    {
        var port = Host.FreePort();
        var dll = Path.Combine(TestHome.Repo, "stubs", "FakeProvider", "bin", "Debug", "net10.0", "FakeProvider.dll");
        _proc = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, port.ToString() }, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // It prints one line once it listens.
        var ready = _proc.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result == null)
        {
            _proc.Kill(true);
            throw new InvalidOperationException($"FakeProvider não iniciou ({dll}): {_proc.StandardError.ReadToEnd()}");
        }
        Url = $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        _proc.Kill(true);
        _proc.WaitForExit();
        _proc.Dispose();
    }
}
