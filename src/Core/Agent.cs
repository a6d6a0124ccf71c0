/*
 * Prepares each model turn. It checks that a provider and model are chosen, builds the system
 * prompt from settings and any project instruction files, and decides which tool calls need the
 * user's approval. It runs tools and turns their failures into results, adds placeholder results
 * for unanswered tool calls, and shrinks older messages so the request fits the model's context
 * window. The plain-text Run overload only wraps the text into a user message and hands it to the
 * JsonObject overload of Run.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

public static partial class Agent
{
    const int MaxSteps = 40;

    /// <summary>
    /// Returns the configured provider and model, or throws an exception with a user-facing message
    /// when either one is blank or the provider is not set up, so callers must be ready to catch it
    /// before starting a turn.
    /// </summary>
    public static (string prov, string model) CurrentModel()
    {
        var s = Config.Settings;
        if (string.IsNullOrEmpty(s.Provider) || string.IsNullOrEmpty(s.Model))
            throw new Exception("Nenhum modelo selecionado. Clique em ⚙ Provedores, adicione uma chave de API e escolha um modelo.");
        if (!Providers.IsConfigured(s.Provider))
            throw new Exception("O provedor \"" + s.Provider + "\" não está configurado. Abra ⚙ Provedores.");
        return (s.Provider, s.Model);
    }

    /// <summary>
    /// Looks for four fixed file names directly in cwd and keeps them in list order, so BuildSystem
    /// appends them in that order; names that don't exist are skipped and no match gives an empty
    /// array.
    /// </summary>
    public static string[] InstructionFiles(string cwd)
    {
        var found = new List<string>();
        foreach (var name in new[] { "SOLSAVIK.md", "AGENTS.md", "CLAUDE.md", "GEMINI.md" })
        {
            var p = Path.Combine(cwd, name);
            if (File.Exists(p)) found.Add(p);
        }
        return found.ToArray();
    }

    /// <summary>
    /// Assembles the prompt in a fixed order: role, working rules, environment, the plan-mode
    /// block, custom instructions, then project instruction files; the working folder comes from
    /// settings, not from the session.
    /// </summary>
    public static string BuildSystem(Session session, string provider, string model)
    {
        var s = Config.Settings;
        var sb = new StringBuilder();
        sb.AppendLine("Você é o Solsavik, um agente de programação e automação que roda no computador do usuário (Windows). Você tem ferramentas para executar comandos no PowerShell/cmd, ler/escrever/editar arquivos, buscar no código e acessar a web.");
        sb.AppendLine();
        sb.AppendLine("# Como trabalhar");
        sb.AppendLine("- Responda no idioma do usuário. Seja direto e conciso; não repita o que as ferramentas já mostraram.");
        sb.AppendLine("- Em tarefas com vários passos, mantenha a lista com todo_write e atualize o status conforme avança.");
        sb.AppendLine("- Explore antes de agir: use list_dir, glob e grep; leia o arquivo antes de editá-lo e prefira edit_file a reescrever tudo.");
        sb.AppendLine("- Verifique o resultado quando possível (compile, rode testes ou o comando) e relate o que realmente aconteceu, inclusive falhas.");
        sb.AppendLine("- Para informação atual ou documentação, use web_search e depois web_fetch na página relevante. Não invente URLs nem saídas de comandos.");
        sb.AppendLine("- Comandos de shell são não interativos e cada chamada é um processo novo; use cwd em vez de cd. Use aspas em caminhos com espaço.");
        sb.AppendLine("- Antes de ações destrutivas ou difíceis de desfazer (apagar, sobrescrever, force push), explique o que vai fazer.");
        sb.AppendLine();
        sb.AppendLine("# Ambiente");
        sb.AppendLine($"- Sistema: Windows ({Environment.OSVersion.Version}); usuário: {Environment.UserName}");
        sb.AppendLine($"- Pasta de trabalho: {s.Cwd}");
        sb.AppendLine($"- Shell padrão: {(s.Shell == "cmd" ? "cmd.exe" : "PowerShell")}");
        sb.AppendLine($"- Data: {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"- Modelo em uso: {model} (provedor {Providers.GetDef(provider).Name})");
        if (s.Mode == "plan")
        {
            sb.AppendLine();
            sb.AppendLine("# MODO PLANO ATIVO");
            sb.AppendLine("Você só tem ferramentas de leitura. Investigue o necessário e apresente um plano claro e numerado. Não modifique nada; o usuário aprovará e mudará de modo para executar.");
        }
        // The custom section is added only when it is enabled and at least one field is non-blank
        // after trimming; each subheading then appears only if its own field has text.
        if (s.InstructionsEnabled && (s.AboutUser.Trim().Length > 0 || s.ResponseStyle.Trim().Length > 0))
        {
            sb.AppendLine();
            sb.AppendLine("# Instruções personalizadas do usuário (valem para todas as conversas; siga-as)");
            if (s.AboutUser.Trim().Length > 0) { sb.AppendLine("## Sobre o usuário"); sb.AppendLine(s.AboutUser.Trim()); }
            if (s.ResponseStyle.Trim().Length > 0) { sb.AppendLine("## Como responder"); sb.AppendLine(s.ResponseStyle.Trim()); }
        }

        foreach (var f in InstructionFiles(s.Cwd))
        {
            string text;
            // An unreadable instruction file is skipped silently instead of failing the whole
            // prompt.
            try { text = File.ReadAllText(f); } catch { continue; }
            // Caps each file at 12000 characters, e.g. a 15000-character file keeps its first
            // 12000 plus the truncation marker.
            if (text.Length > 12000) text = text[..12000] + "\n… [truncado]";
            sb.AppendLine();
            sb.AppendLine($"# Instruções do projeto ({Path.GetFileName(f)})");
            sb.AppendLine(text);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The order of checks matters: dangerous is set first so the out value is always assigned,
    /// read tools never ask, a dangerous shell command always asks even under AlwaysAllow or auto
    /// mode, then per-session kinds are allowed. Otherwise "auto" never asks, "edits" asks only for
    /// exec tools (a write tool passes, a shell call asks), and any other mode asks for everything.
    /// </summary>
    static bool NeedsApproval(Tool tool, JsonObject args, string mode, Session session, out bool dangerous)
    {
        dangerous = tool.Name == "shell" && Tools.IsDangerous(JsonArgs.S(args, "command"));
        if (tool.Kind == "read") return false; // read tools are always safe
        if (dangerous) return true;
        if (session.AlwaysAllow.Contains(tool.Kind)) return false;
        return mode switch { "auto" => false, "edits" => tool.Kind == "exec", _ => true };
    }

    /// <summary>A tool-result message for the model, with an ok flag.</summary>
    static JsonObject ToolMsg(string id, string content, bool ok = true)
    {
        return new JsonObject { ["role"] = "tool", ["tool_call_id"] = id, ["content"] = content, ["ok"] = ok };
    }

    /// <summary>
    /// Every tool call in the last assistant message needs a matching tool-result message, otherwise the
    /// next turn fails. Close any gap with neutral "cancelled" results.
    /// </summary>
    static void RepairDangling(Session session)
    {
        // Find the last assistant message; check whether every tool_call has a matching result.
        for (var i = session.Messages.Count - 1; i >= 0; i--)
        {
            // Only the most recent assistant message is examined; if it has no tool calls there is
            // nothing to repair and the method returns.
            var m = session.Messages[i];
            if (m["role"]?.ToString() != "assistant") continue;
            if (m["tool_calls"] is not JsonArray calls || calls.Count == 0) return;
            var answered = new HashSet<string>();
            for (var j = i + 1; j < session.Messages.Count; j++)
                if (session.Messages[j]["role"]?.ToString() == "tool") answered.Add(session.Messages[j]["tool_call_id"]?.ToString() ?? "");
            // Insert cancelled results right after the assistant message (before any later tool msgs).
            var insertAt = i + 1;
            while (insertAt < session.Messages.Count && session.Messages[insertAt]["role"]?.ToString() == "tool") insertAt++;
            // Example: calls a, b and c with only a answered; placeholders for b and c go in after
            // a's result, keeping every result directly after its assistant message. A call
            // without an id is matched as an empty string.
            foreach (var c in calls)
            {
                var id = c?["id"]?.ToString() ?? "";
                if (!answered.Contains(id)) session.Messages.Insert(insertAt++, ToolMsg(id, "[cancelado pelo usuário]", ok: false));
            }
            return;
        }
    }

    /// <summary>
    /// Holds one parsed tool call; a null Tool or a set Error marks a call that cannot run, which
    /// Parallelizable checks.
    /// </summary>
    sealed class CallPlan
    {
        public string Id = "", Name = "", Summary = "";
        public JsonObject Args = new();
        public Tool? Tool;
        public string? Error;
    }

    /// <summary>Read-only calls without errors that may run concurrently (todo_write excluded).</summary>
    static bool Parallelizable(CallPlan p) => p.Error is null && p.Tool?.Kind == "read" && p.Tool.Name != "todo_write";

    /// <summary>
    /// Builds the tool context from settings and the event callbacks. Cancellation is rethrown only
    /// when this token asked for it; every other exception becomes a failed result prefixed "Erro:
    /// ", so one broken tool does not end the turn.
    /// </summary>
    static async Task<ToolResult> Exec(Tool tool, JsonObject args, Session session, Settings s, AgentEvents ev, CancellationToken ct)
    {
        try
        {
            var ctx = new ToolCtx
            {
                Cwd = s.Cwd,
                Shell = s.Shell,
                Session = session,
                Ct = ct,
                Progress = ev.OnToolProgress,
                OnTodos = ev.OnTodos,
            };
            return await tool.Run(args, ctx);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new ToolResult(false, "Erro: " + ex.Message); }
    }

    public static int ContextLimit(string provider, string model) => ContextLimit(provider, model, out _);

    /// <summary>Context window for a model. <paramref name="known"/> = false when unknown (a 128k fallback is then assumed).</summary>
    public static int ContextLimit(string provider, string model, out bool known)
    {
        // Looks up the model's Ctx in the provider's configured model list. A value of 4000 or
        // less counts as unknown, e.g. Ctx 2000 returns 128000 with known false.
        var c = Config.Current.Providers.GetValueOrDefault(provider)?.Models.FirstOrDefault(m => m.Id == model)?.Ctx;
        known = c is > 4000;
        return known ? (int)c! : 128000;
    }

    /// <summary>
    /// Rough token count at four characters per token. Each image is charged as 4000 characters
    /// (1000 tokens) instead of its base64 length, and raw_blocks count at half, e.g. 2000
    /// characters with an 800-character raw array gives (2000-400)/4 = 400.
    /// </summary>
    static int Est(JsonObject m)
    {
        var len = m.ToJsonString().Length;
        if (m["images"] is JsonArray imgs) len = len - imgs.ToJsonString().Length + imgs.Count * 4000;
        if (m["raw_blocks"] is JsonArray raw) len -= raw.ToJsonString().Length / 2; // raw blocks count at half weight
        return len / 4;
    }

    /// <summary>
    /// Make the conversation fit the model's context window before sending: strip bulky but
    /// expendable bits from older messages (tool-result bodies, old image attachments, reasoning traces),
    /// always keeping the most recent turns intact. Returns the messages to send and
    /// whether anything was trimmed. Never modifies stored history.
    /// </summary>
    static (List<JsonObject> messages, bool trimmed) FitContext(List<JsonObject> messages, int limit)
    {
        // Leave headroom for the model's own reply (30%) + tool schemas (~6k)
        var budget = (int)(limit * 0.7) - 6000;
        // Example: a limit of 128000 gives a budget of 89600-6000 = 83600 estimated tokens.
        var total = messages.Sum(Est);
        if (total <= budget) return (messages, false);

        // The list is a shallow copy; any trimmed message is replaced by a deep clone, so the
        // caller's message objects stay untouched.
        var list = messages.ToList();
        var lastUser = list.FindLastIndex(m => m["role"]?.ToString() == "user");
        // The last eight messages are never trimmed, e.g. with 20 messages only indices 0 to 11
        // are eligible. The loop stops as soon as the estimate fits.
        var protectedFrom = Math.Max(0, list.Count - 8); // keep the recent turns intact
        for (var i = 0; i < protectedFrom && total > budget; i++)
        {
            var m = list[i];
            var role = m["role"]?.ToString();
            // 1) long tool outputs → head + tail
            if (role == "tool")
            {
                var c = m["content"]?.ToString();
                if (c != null && c.Length > 700)
                {
                    var clone = (JsonObject)m.DeepClone();
                    // Keeps the first 400 and last 200 characters with a note of the full length.
                    // The continue means one message gets at most one kind of trim, and because
                    // there is a single pass the result can still exceed the budget.
                    clone["content"] = c[..400] + $"\n… [saída antiga encurtada para caber no contexto; {c.Length} caracteres no total] …\n" + c[^200..];
                    total += Est(clone) - Est(m);
                    list[i] = clone;
                    continue;
                }
            }
            // 2) old messages with image attachments → drop the images, keep a note
            if (role == "user" && i != lastUser && m["images"] is JsonArray imgs && imgs.Count > 0)
            {
                var clone = (JsonObject)m.DeepClone();
                clone.Remove("images");
                clone["content"] = (m["content"]?.ToString() ?? "") + "\n[imagem anexada anteriormente — omitida para economizar contexto]";
                total += Est(clone) - Est(m);
                list[i] = clone;
                continue;
            }
            // 3) reasoning traces (can be thousands of tokens each)
            if (role == "assistant" && m["reasoning_content"] != null)
            {
                var clone = (JsonObject)m.DeepClone();
                clone.Remove("reasoning_content");
                total += Est(clone) - Est(m);
                list[i] = clone;
            }
        }
        return (list, true);
    }

    /// <summary>Run one turn with a plain-text user message.</summary>
    public static Task Run(Session session, string userText, AgentEvents ev, CancellationToken ct)
        => Run(session, new JsonObject { ["role"] = "user", ["content"] = userText, ["display"] = userText }, ev, ct);
}
