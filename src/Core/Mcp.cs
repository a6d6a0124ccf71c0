using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>Gerencia os servidores MCP <b>do usuário</b>. As tools deles viram nativas de todos os agentes, invocadas direto no processo. Evento <see cref="Changed"/> avisa quando a lista de tools muda (UI / prompt).</summary>
public static class Mcp
{
    /// <summary>Dispara quando a lista de tools <b>disponíveis</b> muda (servidor conectou/caiu/editado). A UI escuta pra redesenhar; leem <see cref="AgentTools"/>.</summary>
    public static event Action? Changed;

    /// <summary>Conexões ativas por nome de servidor (incluídos os com erro/desativados, pra mostrar estado).</summary>
    private static readonly ConcurrentDictionary<string, McpConnection> Conns = new();
    /// <summary>Nome de tool do modelo (<c>mcp__srv__tool</c>) → (servidor, tool original).</summary>
    private static readonly ConcurrentDictionary<string, (string server, string tool)> NameMap = new();
    private static List<Tool> _agentTools = new();
    private static readonly object ToolsLock = new();

    /// <summary>Extrai o <c>result</c> de uma resposta JSON-RPC; se vier <c>error</c>, lança <see cref="McpException"/> com a mensagem.</summary>
    internal static JsonNode? Unwrap(JsonNode resp)
    {
        // Only an object-valued error throws. Otherwise result is returned, or null if it is
        // absent.
        if (resp["error"] is JsonObject err)
            throw new McpException(err["message"]?.ToString() ?? err.ToJsonString());
        return resp["result"];
    }

    /// <summary>Os servidores de MCP do usuário (nome → config), serve de lista na página/menu.</summary>
    public static IReadOnlyDictionary<string, McpServerConfig> Servers => Config.Current.McpServers;

    /// <summary>Conector de MCP por nome (ou <c>null</c> se inexistente), útil pra ver status/erro/tools.</summary>
    public static McpConnection? Get(string name) => Conns.TryGetValue(name, out McpConnection? c) ? c : null;

    // ===== ciclo de vida =====

    /// <summary>Liga os servidores em paralelo na carga.</summary>
    public static Task StartAll() => Task.WhenAll(Servers.Keys.ToList().Select(async n => await Restart(n)));

    /// <summary>(Re)inicia um servidor por nome: encerra o atual, cria nova conexão e conecta. Se desativado, nunca ativa o conector. Notifica <see cref="Changed"/> nos estados (desativado, conectando, conectado, erro) pra UI atualizar em tempo real.</summary>
    public static async Task Restart(string name, CancellationToken ct = default)
    {
        // No notification is sent here, because every path below ends in a Rebuild.
        Stop(name, notify: false);
        if (!Servers.TryGetValue(name, out McpServerConfig? cfg))
        {
            Rebuild();
            return;
        }
        McpConnection conn = new(name, cfg);
        Conns[name] = conn;
        if (!cfg.Enabled)
        {
            conn.Status = "desativado";
            Rebuild();
            return;
        }
        // A command made only of whitespace counts as missing for a local server.
        if (!cfg.IsRemote && cfg.Command.Trim().Length == 0)
        {
            conn.Status = "erro";
            conn.Error = "informe o comando (ex.: npx)";
            Rebuild();
            return;
        }
        // The new connection is published before the handshake is awaited, so the UI can show its
        // state while it connects.
        Rebuild();
        try
        {
            await conn.Connect(ct);
            Log.Write($"MCP '{name}' conectado: {conn.Tools.Count} ferramentas");
        }
        catch (Exception e)
        {
            conn.Status = "erro";
            // os diagnósticos trazem o motivo real de quando o handshake falha. O Contains()==false protege de duplicar o diag se já está no texto da exceção
            conn.Error = e.Message + (conn.Diagnostics.Length > 0 && !e.Message.Contains(conn.Diagnostics)
                ? "\n" + conn.Diagnostics[^Math.Min(800, conn.Diagnostics.Length)..] : "");
            conn.Dispose();
            Log.Write($"MCP '{name}' falhou: {e.Message}");
        }
        // só anuncia se esta conexão ainda for a atual (pode ter sido religada enquanto conectava)
        if (Conns.TryGetValue(name, out McpConnection? cur) && ReferenceEquals(cur, conn))
            Rebuild();
    }

    /// <summary>Encerra um servidor e, se pedido, republica as tools.</summary>
    public static void Stop(string name, bool notify = true)
    {
        if (Conns.TryRemove(name, out McpConnection? c))
            c.Dispose();
        if (notify)
            Rebuild();
    }

    /// <summary>Encerra todos, p.ex. direto no Shutdown `hook`.</summary>
    public static void StopAll()
    {
        // The keys are copied to a list because Stop removes entries while the loop runs.
        foreach (string n in Conns.Keys.ToList())
            Stop(n, notify: false);
        Rebuild();
    }

    // ===== tools como ferramentas do agente =====

    /// <summary>Só alfanumérico/_/-, pra um nome de ferramenta válido.</summary>
    private static string Sanitize(string s) => System.Text.RegularExpressions.Regex.Replace(
        s, "[^a-zA-Z0-9_-]", "_");

    /// <summary>Nome de ferramenta que o modelo enxerga (único, ≤64).</summary>
    public static string ToolName(string server, string tool)
    {
        string full = "mcp__" + Sanitize(server) + "__" + Sanitize(tool);
        if (full.Length <= 64) return full;
        // The name is cut to its first 55 characters plus "_" and the first 8 hex digits of the
        // SHA-1 of the full name, so long names that share a prefix stay distinct. For example, a
        // 70-character name becomes 55 + 1 + 8 = 64.
        string h = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(full)))[..8].ToLowerInvariant();
        return full[..55] + "_" + h; // 55 + "_" + 8 = 64
    }

    /// <summary>Resolve o nome recebido do modelo para (servidor, tool original).</summary>
    public static (string server, string tool)? Resolve(string agentToolName)
        => NameMap.TryGetValue(agentToolName, out var k) ? k : null;

    /// <summary>Recalcula o índice de tools sob demanda sem expor Rebuild público. Não chamar em fluxos normais.</summary>
    internal static void Refresh() => Rebuild();

    /// <summary>Recomputa <see cref="AgentTools"/> a partir dos servidores conectados (namespaceados por nome do servidor, sem colisão com as nativas) e notifica a UI. Chamado ao ligar/desligar conexão.</summary>
    private static void Rebuild()
    {
        List<Tool> list = new();
        NameMap.Clear();
        foreach (McpConnection conn in Conns.Values.Where(c => c.Status == "conectado").OrderBy(c => c.Name))
            foreach (McpToolInfo t in conn.Tools)
            {
                string agentName = ToolName(conn.Name, t.Name);
                // Different servers or tools can sanitize or truncate to the same name. Only the
                // first one is kept, and the ordering by server name makes that choice the same on
                // every rebuild.
                if (NameMap.ContainsKey(agentName)) continue;
                NameMap[agentName] = (conn.Name, t.Name);
                // These are per-iteration copies, so each Run lambda calls its own connection and
                // tool.
                McpConnection c = conn;
                string toolName = t.Name;
                // The schema is deep-cloned so filling in defaults never changes the connection's
                // copy.
                JsonObject p = (JsonObject) t.Schema.DeepClone();
                // The ??= only fills keys the server left out, so a schema with no type or
                // properties still reaches the model as an object.
                p["type"] ??= "object";
                p["properties"] ??= new JsonObject();
                list.Add(new Tool
                {
                    Name = agentName,
                    Description = $"[MCP {conn.Name}] " + (t.Description.Length > 900 ? t.Description[..900] + "…" : t.Description),
                    Parameters = p,
                    Kind = "exec",
                    Run = (JsonObject args, ToolCtx ctx) => c.Call(toolName, args, ctx.Ct),
                    Summary = (JsonObject a) =>
                    {
                        // Calls with no arguments get an empty summary. Longer ones are cut at 120
                        // characters.
                        string s = a.ToJsonString();
                        return s == "{}" ? "" : (s.Length > 120 ? s[..120] + "…" : s);
                    }
                });
            }
        // The whole list is swapped rather than edited, so anyone holding an earlier AgentTools()
        // result keeps a stable snapshot.
        lock (ToolsLock) _agentTools = list;
        Changed?.Invoke();
    }

    /// <summary>As tools MCP atuais: anexar à lista de um agente, pra ele a invocar direto.</summary>
    public static IReadOnlyList<Tool> AgentTools() { lock (ToolsLock) return _agentTools; }

    /// <summary>Quantidade de tools disponíveis (pra exibição).</summary>
    public static int ToolCount => AgentTools().Count;

    // ===== CRUD =====

    /// <summary>Salva/adiciona (sobrescreve se mesmo nome; se o nome antigo difere, remove e encerra o antigo). Usado pela UI de Adicionar/Editar.</summary>
    public static void Save(string name, McpServerConfig cfg, string? oldName = null)
    {
        if (oldName != null && oldName != name)
        {
            Config.Current.McpServers.Remove(oldName);
            Stop(oldName, notify: false);
        }
        Config.Current.McpServers[name] = cfg;
        Config.Save();
    }

    /// <summary>Remove pelo nome, encerra a conexão e republica as tools.</summary>
    public static void Remove(string name)
    {
        Stop(name, notify: true);
        Config.Current.McpServers.Remove(name);
        Config.Save();
        Rebuild();
    }

    /// <summary>Importa o JSON no padrão Claude/Cursor (<c>mcpServers</c>): nome → <c>command</c>/<c>args</c>/<c>env</c> ou <c>url</c>. Aceita também <c>servers</c> e <c>mcp</c> como chave externa (ou o objeto raiz direto); <c>mcpServers</c> tem precedência. Devolve os nomes importados e salva a config no fim.</summary>
    public static List<string> Import(string json)
    {
        if (JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is not JsonObject root)
            throw new McpException("JSON inválido");
        // The keys are tried in order mcpServers, servers, mcp. If none is an object, the root's
        // own keys are treated as server names.
        JsonObject? servers = root["mcpServers"] as JsonObject ?? root["servers"] as JsonObject
            ?? root["mcp"] as JsonObject // VS Code mcp.json / alguns wrappers usam esta chave
            ?? root;
        List<string> imported = new();
        foreach (var (name, node) in servers)
        {
            // Entries that are not objects, such as strings or numbers, are skipped without error.
            if (node is not JsonObject o) continue;
            McpServerConfig cfg = new()
            {
                Command = o["command"]?.ToString() ?? "",
                Url = o["url"]?.ToString() ?? o["serverUrl"]?.ToString() ?? "",
                Enabled = !(o["disabled"] is JsonValue j && j.TryGetValue<bool>(out bool dis) && dis)
            };
            // An array command replaces both Command and Args. Entries from "args" are then
            // appended after its tail.
            if (o["command"] is JsonArray cmd) // formato Continue/Zed: command é array
            {
                List<string> parts = cmd.Select(x => x?.ToString() ?? "").ToList();
                cfg.Command = parts.FirstOrDefault() ?? "";
                cfg.Args = parts.Skip(1).ToList();
            }
            foreach (JsonNode? a in o["args"] as JsonArray ?? new JsonArray())
                cfg.Args.Add(a?.ToString() ?? "");
            foreach (var (k, v) in (o["env"] ?? o["environment"]) as JsonObject ?? new JsonObject())
                cfg.Env[k] = v?.ToString() ?? "";
            foreach (var (k, v) in o["headers"] as JsonObject ?? new JsonObject())
                cfg.Headers[k] = v?.ToString() ?? "";
            if (!cfg.IsRemote && cfg.Command.Length == 0) continue; // nem URL nem comando: servidor mal formado, ignora
            // An existing server with the same name is overwritten.
            Config.Current.McpServers[name] = cfg;
            imported.Add(name);
        }
        // The error is thrown before Save, and in that case no entry was written to the config.
        if (imported.Count == 0)
            throw new McpException("nenhum servidor encontrado no JSON (esperado: {\"mcpServers\": {…}})");
        Config.Save();
        return imported;
    }

    /// <summary>Divide uma linha de comando em tokens, separando por espaço e respeitando aspas.</summary>
    public static List<string> ParseArgs(string line)
    {
        List<string> r = new();
        System.Text.StringBuilder cur = new();
        bool q = false, started = false;
        foreach (char c in line)
        {
            // A quote only toggles quoting and is dropped. It marks the token as started, so ""
            // yields an empty token and a"b c"d yields the single token ab cd.
            if (c == '"') { q = !q; started = true; continue; }
            if (char.IsWhiteSpace(c) && !q)
            {
                if (started) { r.Add(cur.ToString()); cur.Clear(); started = false; }
                continue;
            }
            cur.Append(c); started = true;
        }
        // The last token is added here, since it has no trailing whitespace to flush it.
        if (started) r.Add(cur.ToString());
        return r;
    }

    /// <summary>Inversa da <see cref="ParseArgs"/>: aspas nos tokens vazios ou que tiverem espaço.</summary>
    public static string JoinArgs(IEnumerable<string> args)
        => string.Join(" ", args.Select(a => a.Length > 0 && !a.Any(char.IsWhiteSpace) ? a : "\"" + a + "\""));
}
