using System.Text.Json.Nodes;
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

/// <summary>Turns through FakeProvider, as MainWindow.RunMessage calls Agent.Run.</summary>
[Collection("config")]
public class AgentTests(FakeProviderFixture fx) : IClassFixture<FakeProviderFixture>, IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("agent").FullName;
    readonly (string? p, string? m, string mode, string cwd) _saved = (Config.Settings.Provider, Config.Settings.Model, Config.Settings.Mode, Config.Settings.Cwd);
    readonly List<string> _asked = new(), _results = new();
    readonly System.Text.StringBuilder _text = new();

    public void Dispose()
    {
        var s = Config.Settings;
        (s.Provider, s.Model, s.Mode, s.Cwd) = _saved;
        Config.Current.Providers.Remove("custom-fake");
        Config.Save();
    }

    Task Turn(Session session, string text, string mode, Func<ApprovalRequest, Task<ApprovalChoice>>? approve = null,
        string kind = "openai", Action? onToolStart = null, CancellationToken ct = default)
    {
        Config.Current.Providers["custom-fake"] = new ProviderConfig
        {
            Kind = kind, Name = "Fake", BaseUrl = kind == "openai" ? fx.Url + "/v1" : fx.Url, Models = [new ModelInfo("fake-eco", "fake-eco", 8192)],
        };
        var s = Config.Settings;
        (s.Provider, s.Model, s.Mode, s.Cwd) = ("custom-fake", "fake-eco", mode, _dir);
        var ev = new AgentEvents
        {
            OnText = t => _text.Append(t),
            OnToolStart = (_, _, _) => onToolStart?.Invoke(),
            OnToolResult = (_, ok, output) => _results.Add((ok ? "ok: " : "falha: ") + output),
            RequestApproval = approve ?? (r => { _asked.Add(r.Kind + (r.Dangerous ? "!" : "")); return Task.FromResult(ApprovalChoice.AllowOnce); }),
        };
        return Agent.Run(session, new JsonObject { ["role"] = "user", ["content"] = text, ["display"] = text }, ev, ct);
    }

    static string Call(string tool, JsonObject args) => $"ferramenta: {tool} {args.ToJsonString()}";

    [Theory]
    [InlineData("openai")]
    [InlineData("anthropic")]
    public async Task PlainTurn_StreamsStoresTitlesCountsAndSaves(string kind)
    {
        var session = new Session();
        await Turn(session, "Olá, agente\nsegunda linha", "auto", kind: kind);

        Assert.Equal("Você disse: Olá, agente\nsegunda linha", _text.ToString());
        var reply = session.Messages[^1];
        Assert.Equal(("assistant", "fake-eco"), (reply["role"]!.ToString(), reply["model"]!.ToString()));
        Assert.Equal("Olá, agente", session.Title);
        Assert.True(session.InputTokens > 0 && session.OutputTokens > 0);
        Assert.Equal(session.InputTokens + session.OutputTokens, session.ContextTokens);
        var saved = Session.Load(session.Id)!;
        Assert.Equal(2, saved.Messages.Count);
        Assert.Equal("Olá, agente\nsegunda linha", saved.LastUserMsg!["display"]!.ToString());
    }

    [Fact]
    public async Task AnthropicFormat_RunsAToolAndAnswersWithItsResult()
    {
        var session = new Session();
        await Turn(session, Call("write_file", new() { ["path"] = "a.txt", ["content"] = "oi" }), "auto", kind: "anthropic");
        Assert.Equal("oi", File.ReadAllText(Path.Combine(_dir, "a.txt")));
        Assert.StartsWith("A ferramenta disse: ", _text.ToString());
        Assert.Equal("tool", session.Messages[^2]["role"]!.ToString());
    }

    [Fact]
    public async Task AskMode_ObeysDenyAllowOnceAndAllowSession()
    {
        var session = new Session();
        var write = (string name) => Call("write_file", new() { ["path"] = name, ["content"] = "x" });
        var answers = new Queue<ApprovalChoice>([ApprovalChoice.Deny, ApprovalChoice.AllowOnce, ApprovalChoice.AllowSession]);
        Task<ApprovalChoice> Approve(ApprovalRequest r) { _asked.Add(r.Kind); return Task.FromResult(answers.Dequeue()); }

        await Turn(session, write("negado.txt"), "ask", Approve);
        Assert.False(File.Exists(Path.Combine(_dir, "negado.txt")));
        Assert.StartsWith("falha: Negado pelo usuário", _results[^1]);
        Assert.False(session.Messages.Single(m => m["role"]?.ToString() == "tool")["ok"]!.GetValue<bool>());

        await Turn(session, write("uma-vez.txt"), "ask", Approve);
        Assert.True(File.Exists(Path.Combine(_dir, "uma-vez.txt")));
        Assert.Empty(session.AlwaysAllow);

        await Turn(session, write("sessao.txt"), "ask", Approve);
        Assert.Equal(["write"], session.AlwaysAllow);
        await Turn(session, write("sem-pedir.txt"), "ask", Approve);
        Assert.True(File.Exists(Path.Combine(_dir, "sem-pedir.txt")));
        Assert.Equal(["write", "write", "write"], _asked);
    }

    [Fact]
    public async Task EachModeAsksOnlyForWhatItDoesNotAllow_DangerousAlwaysAsks_PlanOffersNoWrite()
    {
        var write = Call("write_file", new() { ["path"] = "m.txt", ["content"] = "x" });
        var shell = Call("shell", new() { ["command"] = "Write-Output ok" });
        var danger = Call("shell", new() { ["command"] = "git push --force origin main" });

        await Turn(new Session(), write + "\n" + shell, "edits");
        Assert.Equal(["exec"], _asked);
        _asked.Clear();
        await Turn(new Session(), write + "\n" + shell, "auto");
        Assert.Empty(_asked);
        var session = new Session();
        session.AlwaysAllow.Add("exec");
        await Turn(session, danger, "auto", r => { _asked.Add(r.Kind + (r.Dangerous ? "!" : "")); return Task.FromResult(ApprovalChoice.Deny); });
        Assert.Equal(["exec!"], _asked);

        File.Delete(Path.Combine(_dir, "m.txt"));
        await Turn(new Session(), write, "plan");
        Assert.False(File.Exists(Path.Combine(_dir, "m.txt")));
        Assert.Contains("não está disponível no modo Plano", _results[^1]);
    }

    [Fact]
    public async Task Cancelling_EndsTheApprovalWaitAndTheRunningTool_LeavingNoCallWithoutResult()
    {
        // The window never completes the approval when the user cancels.
        var session = new Session();
        using var cts = new CancellationTokenSource();
        var waiting = Turn(session, Call("shell", new() { ["command"] = "Write-Output x" }), "ask",
            _ => { cts.CancelAfter(200); return new TaskCompletionSource<ApprovalChoice>().Task; }, ct: cts.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        Assert.Equal("[cancelado pelo usuário]", session.Messages[^1]["content"]!.ToString());

        using var cts2 = new CancellationTokenSource();
        var running = Turn(session, Call("shell", new() { ["command"] = "Start-Sleep 30" }), "auto", onToolStart: () => cts2.CancelAfter(1500), ct: cts2.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        var calls = session.Messages.Where(m => m["tool_calls"] is JsonArray).SelectMany(m => m["tool_calls"]!.AsArray()).Select(c => c!["id"]!.ToString());
        Assert.All(calls, id => Assert.Contains(Session.Load(session.Id)!.Messages, m => m["tool_call_id"]?.ToString() == id));
    }

    [Fact]
    public async Task ParallelCallsSharingIndexZero_KeepTheirOwnArguments()
    {
        // Some providers send every parallel call at index 0, told apart only by the id of its first delta.
        var port = Host.FreePort();
        using var http = new System.Net.HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        string Delta(string? id, string? name, string args) => "data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0,
            ["delta"] = new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = 0, ["id"] = id,
                ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args } }) } }) }.ToJsonString() + "\n\n";
        _ = Task.Run(async () =>
        {
            var c = await http.GetContextAsync();
            c.Response.ContentType = "text/event-stream";
            var sse = Delta("a", "read_file", "{\"path\":") + Delta(null, null, "\"a.txt\"}") + Delta("b", "list_dir", "{\"path\":")
                + Delta(null, null, "\"src") + Delta("b", null, "\"}") + "data: [DONE]\n\n";
            await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(sse));
            c.Response.Close();
        });
        Config.Current.Providers["custom-fake"] = new ProviderConfig { Kind = "openai", Name = "Fake", BaseUrl = $"http://127.0.0.1:{port}/v1" };
        var r = await Providers.StreamChat("custom-fake", new ChatRequest { Model = "m", Messages = [new() { ["role"] = "user", ["content"] = "oi" }] }, default);
        Assert.Equal(["a read_file {\"path\":\"a.txt\"}", "b list_dir {\"path\":\"src\"}"],
            r.Message["tool_calls"]!.AsArray().Select(c => $"{c!["id"]} {c["function"]!["name"]} {c["function"]!["arguments"]}"));
    }
}
