using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

/// <summary>
/// Real MCP servers from npm, which tests/run installs into .tools/mcp: the filesystem server over stdio
/// (started through cmd.exe, the stand-in here) and the "everything" server over streamable HTTP.
/// </summary>
[Collection("config")]
public sealed class McpTests : IDisposable
{
    static readonly string Modules = Path.Combine(TestHome.Repo, ".tools", "mcp", "node_modules", "@modelcontextprotocol");
    readonly string _dir = Directory.CreateDirectory(Path.Combine(TestHome.Dir, "mcp-" + Guid.NewGuid().ToString("N")[..6])).FullName;
    Process? _everything;

    public void Dispose()
    {
        foreach (var n in Mcp.Servers.Keys.ToList()) Mcp.Remove(n);
        if (_everything != null) { _everything.Kill(true); _everything.WaitForExit(); _everything.Dispose(); }
    }

    /// <summary>The everything server on a free port, bound to 127.0.0.1 (its CLI only takes PORT, so
    /// a preloaded module gives listen() the host).</summary>
    string StartEverything()
    {
        var port = Host.FreePort();
        var psi = new ProcessStartInfo("node")
        {
            ArgumentList = { "--import", "data:text/javascript,import net from 'node:net';const l=net.Server.prototype.listen;net.Server.prototype.listen=function(p,...a){return l.call(this,p,'127.0.0.1',...a)}",
                Path.Combine(Modules, "server-everything", "dist", "index.js"), "streamableHttp" },
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["PORT"] = port.ToString();
        _everything = Process.Start(psi)!;
        _everything.OutputDataReceived += (_, _) => { };
        _everything.BeginOutputReadLine();
        // It says so on stderr once it listens.
        var ready = new TaskCompletionSource();
        _everything.ErrorDataReceived += (_, e) => { if (e.Data?.Contains("listening on port") == true) ready.TrySetResult(); };
        _everything.BeginErrorReadLine();
        Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(30)), "o servidor everything não iniciou");
        return $"http://127.0.0.1:{port}/mcp";
    }

    [Fact]
    public async Task StdioAndHttpServersStart_TheirToolsRunThroughTheAgentsList_ReconnectAndRemove()
    {
        File.WriteAllText(Path.Combine(_dir, "nota.txt"), "olá do MCP");
        Mcp.Save("fs", new McpServerConfig { Command = "node", Args = [Path.Combine(Modules, "server-filesystem", "dist", "index.js"), _dir] });
        Mcp.Save("tudo", new McpServerConfig { Url = StartEverything() });
        Mcp.Save("quebrado", new McpServerConfig { Command = "node", Args = [Path.Combine(_dir, "nao-existe.js")] });
        Mcp.Save("longe", new McpServerConfig { Url = $"http://127.0.0.1:{Host.FreePort()}/mcp" });
        Mcp.Save("parado", new McpServerConfig { Command = "node", Enabled = false });
        Assert.Contains("\"fs\"", File.ReadAllText(Config.ConfigFile));

        await Mcp.StartAll();
        var h = new Host();
        var o = await h.Run("/mcp");
        Assert.Matches(@"- ✅ \*\*fs\*\* — conectado · \d+ ferramentas · secure-filesystem-server", o);
        Assert.Contains("  - `read_text_file` ", o);
        Assert.Matches(@"- ✅ \*\*tudo\*\* — conectado · \d+ ferramentas", o);
        Assert.Contains("- ❌ **quebrado** — erro\n  `o servidor encerrou: ", o);
        Assert.Contains("Cannot find module", Mcp.Get("quebrado")!.Error);
        Assert.Contains("- ❌ **longe** — erro\n", o);
        Assert.Contains("- ⏸ **parado** — desativado", o);

        var ctx = new ToolCtx { Cwd = _dir, Session = h.Session };
        var read = await Tools.Find("mcp__fs__read_text_file")!.Run(new() { ["path"] = Path.Combine(_dir, "nota.txt") }, ctx);
        Assert.Equal(new ToolResult(true, "olá do MCP"), read);
        Assert.False((await Tools.Find("mcp__fs__read_text_file")!.Run(new() { ["path"] = "/etc/passwd" }, ctx)).Ok);
        var echo = Mcp.AgentTools().Single(t => t.Name == "mcp__tudo__echo");
        Assert.Equal("[MCP tudo] ", echo.Description[..11]);
        Assert.Equal(new ToolResult(true, "Echo: oi"), await echo.Run(new() { ["message"] = "oi" }, ctx));

        var before = Mcp.Get("fs");
        Assert.Contains("Reconectando servidores MCP…", await h.Run("/mcp reconnect"));
        Assert.NotSame(before, Mcp.Get("fs"));
        Assert.Equal("conectado", Mcp.Get("fs")!.Status);
        Assert.Equal(new ToolResult(true, "olá do MCP"), await Tools.Find("mcp__fs__read_text_file")!.Run(new() { ["path"] = Path.Combine(_dir, "nota.txt") }, ctx));

        // A server that died is started again by the next call.
        var conn = Mcp.Get("fs")!;
        var transport = typeof(McpConnection).GetField("_transport", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(conn)!;
        var proc = (Process)transport.GetType().GetField("_p", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(transport)!;
        proc.Kill(true);
        var closed = transport.GetType().GetProperty("Closed")!;
        for (var i = 0; i < 100 && !(bool)closed.GetValue(transport)!; i++) await Task.Delay(100);
        Assert.Equal(new ToolResult(true, "olá do MCP"), await Tools.Find("mcp__fs__read_text_file")!.Run(new() { ["path"] = Path.Combine(_dir, "nota.txt") }, ctx));
        Assert.Same(conn, Mcp.Get("fs"));

        // Renaming saves under the new name and stops the old connection; the page then connects it.
        Mcp.Save("tudo2", Mcp.Servers["tudo"], "tudo");
        await Mcp.Restart("tudo2");
        Assert.Equal((null, false), (Mcp.Get("tudo"), Mcp.Servers.ContainsKey("tudo")));
        Assert.Null(Tools.Find("mcp__tudo__echo"));

        Mcp.Remove("fs");
        Assert.Null(Mcp.Get("fs"));
        Assert.Null(Tools.Find("mcp__fs__read_text_file"));
        Assert.DoesNotContain("\"fs\"", File.ReadAllText(Config.ConfigFile));
        Assert.NotNull(Tools.Find("mcp__tudo2__echo"));
    }

    [Fact]
    public void Import_ReadsAClaudeOrCursorJson()
    {
        var names = Mcp.Import("""
            {
              // Claude Desktop / Cursor
              "mcpServers": {
                "github": { "command": "npx", "args": ["-y", "@modelcontextprotocol/server-github"], "env": { "GITHUB_TOKEN": "t" } },
                "remoto": { "url": "http://127.0.0.1:9/mcp", "headers": { "Authorization": "Bearer x" }, "disabled": true },
                "zed": { "command": ["node", "srv.js"], "args": ["--x"] },
                "vazio": {},
                "texto": "?",
              }
            }
            """);
        Assert.Equal(["github", "remoto", "zed"], names);
        var s = Mcp.Servers;
        Assert.Equal(("npx", "-y @modelcontextprotocol/server-github", "t"), (s["github"].Command, Mcp.JoinArgs(s["github"].Args), s["github"].Env["GITHUB_TOKEN"]));
        Assert.True(s["remoto"].IsRemote);
        Assert.False(s["remoto"].Enabled);
        Assert.Equal("Bearer x", s["remoto"].Headers["Authorization"]);
        Assert.Equal(("node", "srv.js --x"), (s["zed"].Command, Mcp.JoinArgs(s["zed"].Args)));
        Assert.Contains("\"github\"", File.ReadAllText(Config.ConfigFile));
        Assert.Throws<McpException>(() => Mcp.Import("""{"mcpServers": {"x": {}}}"""));
    }
}
