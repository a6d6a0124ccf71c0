/*
 * Implements the client side of MCP over two transports, both using JSON-RPC. StdioTransport
 * launches the configured command through the Windows command interpreter, writes one JSON message
 * per line, and matches replies to pending requests by id. HttpTransport POSTs each message and
 * reads either a JSON body or an SSE stream, carrying session id and protocol version headers.
 * McpConnection picks a transport from Cfg.IsRemote, then runs initialize, the initialized
 * notification and a paged tools/list. After that it runs tools/call and flattens the content into
 * text. McpDisconnectedException makes Call reconnect and retry once; other McpException errors
 * pass straight to the caller.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>
/// Schema is the tool's input schema, stored as a deep clone taken from the server's list.
/// </summary>
public sealed record McpToolInfo(string Name, string Description, JsonObject Schema);
public class McpException(string message) : Exception(message);
/// <summary>Queda da ligação (processo morreu, sessão expirou): quem chama reconecta e refaz.</summary>
public sealed class McpDisconnectedException(string message) : McpException(message);

/// <summary>
/// MCP por stdio: o servidor roda como processo filho e troca mensagens JSON-RPC, uma por linha.
/// </summary>
internal sealed class StdioTransport : IMcpTransport
{
    private readonly Process _p;
    private int _id;
    /// <summary>
    /// Maps a request id to the completion source its caller awaits. ReadLoop completes it, and
    /// Request removes it when done.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _pending = new();
    /// <summary>
    /// Keeps the tail of stderr. The builder is locked on itself, since the pump thread writes and
    /// readers call Diagnostics from other threads.
    /// </summary>
    private readonly StringBuilder _stderr = new();
    private readonly object _writeLock = new();
    /// <summary>
    /// Volatile because ReadLoop and write failures set it while Request runs on other threads.
    /// </summary>
    private volatile bool _closed;
    private readonly Task _errPump;

    public StdioTransport(McpServerConfig c, string cwd)
    {
        // For example, Command "npx" with Args ["-y", "my server"] gives: npx -y "my server".
        string cmdline = string.Join(" ", new[] { c.Command.Trim() }.Concat(c.Args).Select(Quote));
        // /d skips the AutoRun commands. With /s, cmd strips only the outer quotes around the
        // line, so the per-argument quoting survives.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", "/d /s /c \"" + cmdline + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardInputEncoding = new UTF8Encoding(false),
            WorkingDirectory = Directory.Exists(cwd) ? cwd : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        // Entries from the config override inherited variables of the same name.
        foreach (var kv in c.Env) psi.Environment[kv.Key] = kv.Value;
        _p = Process.Start(psi) ?? throw new McpException("não foi possível iniciar o processo");
        // stderr is read continuously so the child process does not stall on a full pipe; null
        // lines are ignored.
        _errPump = Task.Run(() => Tools.Pump(_p.StandardError.BaseStream, l =>
        {
            if (l == null) return;
            lock (_stderr)
            {
                _stderr.AppendLine(l);
                // Keeps only the last 6000 characters; at 6500, the first 500 are dropped.
                if (_stderr.Length > 6000) _stderr.Remove(0, _stderr.Length - 6000);
            }
        }));
        // Started without awaiting and runs until stdout ends; only then is the transport marked
        // closed.
        _ = Task.Run(ReadLoop);
    }

    /// <summary>
    /// An empty argument becomes "". An argument without special characters passes bare. Others are
    /// wrapped in quotes with inner quotes backslash-escaped; for example, a&amp;b becomes
    /// "a&amp;b".
    /// </summary>
    private static string Quote(string a) => a.Length == 0 ? "\"\""
        : a.IndexOfAny(" \t&|<>^\"()%!".ToCharArray()) < 0 ? a
        : "\"" + a.Replace("\"", "\\\"") + "\"";

    /// <summary>O que o processo imprimiu até agora — explica por que não conecta.</summary>
    public string Diagnostics { get { lock (_stderr) return _stderr.ToString().Trim(); } }

    public bool Closed => _closed;

    /// <summary>Resposta do servidor, pedido nosso ou notificação.</summary>
    private async Task ReadLoop()
    {
        try
        {
            string? line;
            while ((line = await _p.StandardOutput.ReadLineAsync()) != null)
            {
                // Blank lines, lines that do not parse, and JSON that is not an object are all
                // skipped.
                if (line.Trim().Length == 0) continue;
                JsonNode? n;
                try { n = JsonNode.Parse(line); } catch { continue; }
                if (n is not JsonObject o) continue;
                bool request = o["method"] != null;
                // A message without "method" is a response and is matched by its integer id. An id
                // no longer pending, such as one that timed out, is dropped.
                if (!request && o["id"] is JsonValue iv && iv.TryGetValue<int>(out int id) && _pending.TryRemove(id, out var tcs))
                {
                    tcs.TrySetResult(o);
                    continue;
                }
                // Server requests that carry an id get an immediate reply; notifications without
                // an id are ignored.
                if (request && o["id"] != null) Reply(o); // o servidor perguntou algo e espera resposta
            }
        }
        catch { }
        // Reached when stdout ends or reading throws; from here on Write refuses new messages.
        _closed = true;
        // O stderr pode chegar depois do fim do stdout; espera um pouco por ele, que traz o motivo.
        await Task.WhenAny(_errPump, Task.Delay(1000));
        string diag = Diagnostics;
        // Each request still waiting fails with the stderr tail, as McpException rather than
        // McpDisconnectedException.
        foreach (var kv in _pending)
            kv.Value.TrySetException(new McpException("o servidor encerrou" + (diag.Length > 0 ? ": " + Last(diag, 600) : "")));
        _pending.Clear();
    }

    /// <summary>
    /// For example, 1000 characters with n = 600 give "…" followed by the last 600.
    /// </summary>
    private static string Last(string s, int n) => s.Length <= n ? s : "…" + s[^n..];

    /// <summary>Requests do servidor que a gente precisa atender de cara, senão ele trava.</summary>
    private void Reply(JsonObject req)
    {
        string? m = req["method"]?.ToString();
        var res = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = req["id"]!.DeepClone() };
        // Answers ping with an empty result and roots/list with an empty list. Any other method
        // gets JSON-RPC code -32601, method not found.
        if (m == "ping") res["result"] = new JsonObject();
        else if (m == "roots/list") res["result"] = new JsonObject { ["roots"] = new JsonArray() };
        else res["error"] = new JsonObject { ["code"] = -32601, ["message"] = "método não suportado pelo Solsavik" };
        Write(res);
    }

    private void Write(JsonObject msg)
    {
        // Once closed, writes fail at once with the disconnect exception, which is what makes Call
        // reconnect.
        if (_closed) throw new McpDisconnectedException("o servidor não está rodando" + (Diagnostics.Length > 0 ? ": " + Last(Diagnostics, 600) : ""));
        try
        {
            // The lock keeps concurrent writers from interleaving; each message stays on one line.
            lock (_writeLock) { _p.StandardInput.Write(msg.ToJsonString() + "\n"); _p.StandardInput.Flush(); }
        }
        catch (IOException e) { _closed = true; throw new McpDisconnectedException("o servidor encerrou: " + e.Message); }
    }

    public async Task<JsonNode?> Request(string method, JsonObject? prms, TimeSpan timeout, CancellationToken ct)
    {
        // Ids increase atomically from 1, so concurrent requests never share one.
        int id = Interlocked.Increment(ref _id);
        // Continuations run asynchronously, so awaiting code does not run inside ReadLoop and hold
        // up reading.
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that arrives quickly still finds its entry.
        _pending[id] = tcs;
        var msg = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (prms != null) msg["params"] = prms;
        try { Write(msg); } catch { _pending.TryRemove(id, out _); throw; }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout and the caller's token cancel the same wait.
        cts.CancelAfter(timeout);
        using var reg = cts.Token.Register(() => tcs.TrySetCanceled());
        // A cancel caused by the timeout becomes McpException; the caller's own cancellation is
        // passed through unchanged.
        try { return Mcp.Unwrap(await tcs.Task); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new McpException("tempo esgotado esperando '" + method + "'"); }
        finally { _pending.TryRemove(id, out _); }
    }

    public Task Notify(string method, JsonObject? prms)
    {
        var msg = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (prms != null) msg["params"] = prms;
        Write(msg);
        // A notification expects no reply, so the write happens at once and a completed task is
        // returned.
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _closed = true;
        // Kill(true) ends the whole process tree, which includes the server that cmd started.
        try { if (!_p.HasExited) _p.Kill(true); } catch { }
        _p.Dispose();
    }
}

/// <summary>MCP por HTTP (Streamable): JSON-RPC em POST, resposta JSON ou SSE, id de sessão.</summary>
internal sealed class HttpTransport : IMcpTransport
{
    private readonly string _url;
    private readonly Dictionary<string, string> _headers;
    /// <summary>
    /// Set from any Mcp-Session-Id response header and sent on every later request.
    /// </summary>
    private string? _session;
    /// <summary>
    /// Taken from the initialize result and sent on later requests.
    /// </summary>
    private string? _protocol;
    private int _id;
    /// <summary>
    /// Never cleared; after expiry Reconnect builds a new transport.
    /// </summary>
    private volatile bool _expired;

    public HttpTransport(McpServerConfig c) { _url = c.Url.Trim(); _headers = c.Headers; }

    public string Diagnostics => "";
    public bool Closed => _expired;

    private HttpRequestMessage Build(JsonObject msg)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _url)
        { Content = new StringContent(msg.ToJsonString(), Encoding.UTF8, "application/json") };
        // Both a plain JSON response and an SSE stream are accepted.
        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        if (_session != null) req.Headers.TryAddWithoutValidation("Mcp-Session-Id", _session);
        if (_protocol != null) req.Headers.TryAddWithoutValidation("MCP-Protocol-Version", _protocol);
        foreach (var kv in _headers) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        return req;
    }

    public async Task<JsonNode?> Request(string method, JsonObject? prms, TimeSpan timeout, CancellationToken ct)
    {
        int id = Interlocked.Increment(ref _id);
        var msg = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (prms != null) msg["params"] = prms;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            // ResponseHeadersRead lets an SSE body be read as a stream instead of buffered first.
            using var res = await Providers.Http.SendAsync(Build(msg), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Any session id in a response replaces the stored one.
            if (res.Headers.TryGetValues("Mcp-Session-Id", out var sid)) _session = sid.FirstOrDefault();
            if (!res.IsSuccessStatusCode)
            {
                // 404 é a sessão expirando no servidor: a conexão inteira virou lixo —
                // o Connection reconecta e refaz.
                if (res.StatusCode == System.Net.HttpStatusCode.NotFound && _session != null && method != "initialize")
                {
                    _expired = true;
                    throw new McpDisconnectedException("a sessão MCP expirou no servidor");
                }
                string body = await res.Content.ReadAsStringAsync(cts.Token);
                throw new McpException(Providers.HttpError(res.StatusCode, body).Message
                    + ((int)res.StatusCode is 401 or 403 ? " — confira o cabeçalho Authorization/token." : ""));
            }
            JsonNode? result;
            if ((res.Content.Headers.ContentType?.MediaType ?? "").Contains("event-stream"))
                result = await ReadSse(res, id, cts.Token);
            else
            {
                var n = JsonNode.Parse(await res.Content.ReadAsStringAsync(cts.Token));
                // For a batch array, the element whose id matches is picked; ids are compared as
                // strings.
                result = n is JsonArray arr ? arr.FirstOrDefault(x => x?["id"]?.ToString() == id.ToString()) : n;
            }
            // result here is the whole response message, so the version comes from its result
            // field.
            if (method == "initialize") _protocol = result?["result"]?["protocolVersion"]?.ToString();
            return Mcp.Unwrap(result ?? throw new McpException("resposta vazia do servidor"));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new McpException("tempo esgotado esperando '" + method + "'"); }
    }

    /// <summary>SSE: varre até chegar na resposta com o id pedido (as notificações passam).</summary>
    private static async Task<JsonNode?> ReadSse(HttpResponseMessage res, int id, CancellationToken ct)
    {
        await using var s = await res.Content.ReadAsStreamAsync(ct);
        using var r = new StreamReader(s, Encoding.UTF8);
        var data = new StringBuilder();
        string? line;
        while ((line = await r.ReadLineAsync(ct)) != null)
        {
            // Consecutive data: lines are joined without separators into one event payload.
            if (line.StartsWith("data:")) data.Append(line[5..].TrimStart());
            else if (line.Length == 0 && data.Length > 0)
            {
                JsonNode? n = null;
                try { n = JsonNode.Parse(data.ToString()); } catch { }
                data.Clear();
                if (n?["id"]?.ToString() == id.ToString() && n["method"] == null) return n;
            }
        }
        // A stream that ends without a final blank line still has its last event checked.
        if (data.Length > 0)
        {
            try { var n = JsonNode.Parse(data.ToString()); if (n?["id"]?.ToString() == id.ToString()) return n; } catch { }
        }
        // A null return makes Request throw the empty-response error.
        return null;
    }

    public async Task Notify(string method, JsonObject? prms)
    {
        var msg = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (prms != null) msg["params"] = prms;
        // Failures are ignored, and the response is disposed at once.
        try { using var _ = await Providers.Http.SendAsync(Build(msg)); }
        catch { }
    }

    public void Dispose()
    {
        // Without a session there is nothing to end on the server.
        if (_session == null) return;
        // encerra a sessão por cortesia (DELETE com o id da sessão)
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Delete, _url);
            req.Headers.TryAddWithoutValidation("Mcp-Session-Id", _session);
            foreach (var kv in _headers) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            // Sent without awaiting, so Dispose returns at once.
            _ = Providers.Http.SendAsync(req);
        }
        catch { }
    }
}

/// <summary>
/// Uma conexão viva com um servidor MCP. Faz o handshake, lista as ferramentas e roda
/// chamadas. Se a conexão cai, a próxima chamada tenta reconectar de cara.
/// </summary>
public sealed class McpConnection : IDisposable
{
    /// <summary>
    /// SemaphoreSlim is used as an async lock, since a lock statement cannot contain an await.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _reconnectLock = new(1, 1);
    private IMcpTransport? _transport;
    public string Name { get; }
    public McpServerConfig Cfg { get; }
    /// <summary>
    /// Holds "parado", "conectando", "conectado" or "erro" in the code shown here.
    /// </summary>
    public string Status { get; internal set; } = "parado";
    public string? Error { get; internal set; }
    public string ServerInfo { get; private set; } = "";
    public List<McpToolInfo> Tools { get; private set; } = new();

    public McpConnection(string name, McpServerConfig cfg) { Name = name; Cfg = cfg; }

    /// <summary>Saída de stderr do processo, pra diagnosticar falha de conexão. Vazio em HTTP.</summary>
    public string Diagnostics => _transport?.Diagnostics ?? "";

    public async Task Connect(CancellationToken ct)
    {
        Status = "conectando";
        Error = null;
        // Each Connect builds a new transport; Reconnect disposes the old one before calling
        // Connect.
        _transport = Cfg.IsRemote ? new HttpTransport(Cfg) : new StdioTransport(Cfg, Config.Settings.Cwd);
        // Handshake. O primeiro npx do servidor pode demorar a baixar o pacote, então o tempo é folgado.
        var init = await _transport.Request("initialize", new JsonObject
        {
            ["protocolVersion"] = "2025-06-18",
            ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = "Solsavik", ["version"] = "1.0" },
        }, TimeSpan.FromSeconds(120), ct);
        // init is already unwrapped to the result. Name and version are joined; for example, "srv
        // 1.2".
        var si = init?["serverInfo"];
        ServerInfo = si == null ? "" : $"{si["name"]} {si["version"]}".Trim();
        // The initialized notification goes out before any other request, as the MCP handshake
        // requires.
        await _transport.Notify("notifications/initialized", null);
        var tools = new List<McpToolInfo>();
        string? cursor = null;
        // Stops when nextCursor is missing or empty, and after 20 pages at most.
        for (int page = 0; page < 20; page++)   // servidor paginado: segue o cursor
        {
            var res = await _transport.Request("tools/list", cursor != null ? new JsonObject { ["cursor"] = cursor } : null, TimeSpan.FromSeconds(60), ct);
            foreach (var item in res?["tools"] as JsonArray ?? new JsonArray())
            {
                if (item is not JsonObject t) continue;
                // A tool with no input schema gets an empty object schema.
                var schema = t["inputSchema"] as JsonObject ?? new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() };
                tools.Add(new McpToolInfo(t["name"]?.ToString() ?? "", t["description"]?.ToString() ?? "", (JsonObject)schema.DeepClone()));
            }
            cursor = res?["nextCursor"]?.ToString();
            if (string.IsNullOrEmpty(cursor)) break;
        }
        // Tools with an empty name are dropped.
        Tools = tools.Where(t => t.Name.Length > 0).ToList();
        Status = "conectado";
    }

    /// <summary>
    /// Refaz o handshake se a conexão caiu — servidor que morreu sozinho, sessão HTTP que
    /// expirou. Uma queda ocasional se resolve dentro da própria chamada. Protegida por lock
    /// pra várias chamadas não reconectarem ao mesmo tempo; quem chamou depois encontra a
    /// nova conexão já viva.
    /// </summary>
    private async Task<bool> Reconnect(CancellationToken ct)
    {
        // A disabled server never reconnects, so Call rethrows the original disconnect.
        if (!Cfg.Enabled) return false;
        await _reconnectLock.WaitAsync(ct);
        try
        {
            // Conferência do lock: dentro da seção crítica, alguém pode ter reconectado já —
            // nesse caso a chamada corrente pode ir direto tentar de novo.
            if (_transport is { Closed: false } && Status == "conectado") return true;
            try { _transport?.Dispose(); } catch { }
            _transport = null;
            Log.Write("MCP '" + Name + "': conexão perdida, reconectando…");
            // A failure here, including a timeout, goes to the catch below and sets Status to
            // "erro".
            await Connect(ct);
            Log.Write($"MCP '{Name}' reconectado: {Tools.Count} ferramentas");
            return true;
        }
        catch (Exception e)
        {
            Status = "erro";
            Error = e is OperationCanceledException ? "reconexão interrompida" : e.Message;
            try { _transport?.Dispose(); } catch { }
            _transport = null;
            Log.Write("MCP '" + Name + "': falha ao reconectar: " + Error);
            // Only the caller's own cancellation is rethrown; every other failure returns false.
            if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
            return false;
        }
        finally { _reconnectLock.Release(); Mcp.Refresh(); }
    }

    public async Task<ToolResult> Call(string tool, JsonObject args, CancellationToken ct)
    {
        try
        {
            // Without a transport the disconnect path runs, so a connection that failed earlier is
            // retried here.
            return Result(await (_transport ?? throw new McpDisconnectedException("não conectado")).Request("tools/call", new JsonObject
            {
                ["name"] = tool,
                ["arguments"] = args.DeepClone(),
            }, Cfg.ToolTimeout, ct));
        }
        catch (McpDisconnectedException)
        {
            // queda pura (sessão expirou, processo morreu): reconecta na hora e refaz a
            // chamada uma vez. Outros erros não entram aqui.
            if (!await Reconnect(ct)) throw;
            return Result(await (_transport ?? throw new McpDisconnectedException("não conectado")).Request("tools/call", new JsonObject
            {
                ["name"] = tool,
                ["arguments"] = args.DeepClone(),
            }, Cfg.ToolTimeout, ct));
        }
    }

    /// <summary>
    /// Joins the content parts with newlines. Text is kept, images become a placeholder, and
    /// resources give their text or else their uri. Unknown part types are written as raw JSON.
    /// </summary>
    private static ToolResult Result(JsonNode? r)
    {
        var content = r?["content"] as JsonArray;
        var sb = new StringBuilder();
        if (content != null)
            foreach (var c in content)
            {
                if (sb.Length > 0) sb.AppendLine();
                switch (c?["type"]?.ToString())
                {
                    case "text": sb.Append(c?["text"]?.ToString()); break;
                    case "image": sb.Append("[imagem " + (c?["mimeType"]?.ToString() ?? "") + "]"); break;
                    case "resource":
                        sb.Append(c?["resource"]?["text"]?.ToString()
                            ?? "[recurso " + (c?["resource"]?["uri"]?.ToString() ?? "") + "]");
                        break;
                    case "resource_link": sb.Append("[recurso " + (c?["uri"]?.ToString() ?? "") + "]"); break;
                    default: sb.Append(c); break;
                }
            }
        // isError true gives a failed ToolResult; a missing isError counts as success.
        bool isError = r?["isError"]?.GetValue<bool>() ?? false;
        return new ToolResult(!isError, TruncateOutput(sb.ToString()));
    }

    /// <summary>
    /// Empty output becomes "(sem saída)", and anything over 30000 is cut by Tools.Truncate.
    /// </summary>
    private static string TruncateOutput(string s) =>
        Solsavik.Core.Tools.Truncate(s.Length == 0 ? "(sem saída)" : s, 30000);

    public void Dispose()
    {
        // Errors from the transport's Dispose are swallowed, and the reference is dropped either
        // way.
        try { _transport?.Dispose(); } catch { }
        _transport = null;
    }
}
