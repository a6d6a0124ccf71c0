/*
 * Registers the built-in slash commands, loads user-defined Markdown commands from disk, and
 * dispatches any input that starts with "/" to the matching handler. TryRun splits the input into
 * a name and arguments, looks the name up in AllFor, and runs the handler with a CmdCtx. Any
 * exception the handler throws is printed rather than propagated. Handlers that change a setting
 * write Config.Settings, then call Config.Save and then c.StateChanged. Several handlers only pass
 * a prompt to the agent through c.SendPrompt. ExpandMentions appends the contents of files named
 * with @ to a request, and SessionsCmd and ResumeCmd share a static list so that session numbers
 * can be resolved.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solsavik.Core;

/// <summary>
/// Registro e dispatch dos "/comandos" (internos e personalizados de .solsavik/commands, .claude/commands, .opencode/command).
/// </summary>
public static class Commands
{
    /// <summary>
    /// Keys are the four mode ids that ModeCmd's alias map can produce. SetMode, ModeCmd, StatusCmd
    /// and PermissionsCmd read this map through the indexer.
    /// </summary>
    public static readonly Dictionary<string, string> ModeNames = new() { ["ask"] = "Perguntar", ["edits"] = "Editar automático", ["auto"] = "Automático", ["plan"] = "Plano" };
    public static readonly Dictionary<string, string> EffortNames = new() { ["default"] = "Padrão", ["low"] = "Baixo", ["medium"] = "Médio", ["high"] = "Alto" };

    /// <summary>
    /// The final false marks the entry as built-in, so HelpText adds no "(personalizado)" tag to
    /// it.
    /// </summary>
    private static Cmd C(string name, string desc, string args, Func<string, CmdCtx, Task> run) => new(name, desc, args, run, false);
    /// <summary>
    /// Lets synchronous handlers satisfy the Func&lt;string, CmdCtx, Task&gt; signature without
    /// async.
    /// </summary>
    private static Task Done => Task.CompletedTask;
    /// <summary>
    /// Replaces every $ARGUMENTS occurrence. With no arguments the placeholder becomes empty, so
    /// "/review" sends the template ending in a space.
    /// </summary>
    private static string Prompt(string template, string args) => template.Replace("$ARGUMENTS", args);

    /// <summary>
    /// Built once when the type initializes. This list order is the order /help prints and the
    /// order TryRun searches before any custom command.
    /// </summary>
    public static readonly List<Cmd> Builtin = Build();

    /// <summary>
    /// Aliases such as new/clear, context/cost/usage and sessions/history are separate entries
    /// sharing one handler, so each name is matched and listed. /plan toggles between plan and
    /// auto, so leaving plan always lands in auto whatever the earlier mode was.
    /// </summary>
    private static List<Cmd> Build() => new()
    {
        C("help", "Lista todos os comandos", "", (_, c) => { c.Print(HelpText()); return Done; }),
        C("new", "Inicia uma nova conversa (alias: /clear)", "", (_, c) => { c.NewSession(); return Done; }),
        C("clear", "Limpa a conversa atual", "", (_, c) => { c.NewSession(); return Done; }),
        C("model", "Mostra ou troca o modelo", "[provedor/modelo]", ModelCmd),
        C("models", "Atualiza a lista de modelos dos provedores", "[provedor]", ModelsCmd),
        C("providers", "Abre Configurações → Provedores (chaves de API e modelos)", "", (_, c) => { c.OpenProviders(); return Done; }),
        C("key", "Define a chave de API: /key openai sk-...", "<provedor> <chave>", KeyCmd),
        C("mode", "Modo de permissão: ask | edits | auto | plan", "<modo>", ModeCmd),
        C("plan", "Alterna o modo Plano (somente leitura, gera um plano)", "", (_, c) => { SetMode(Config.Settings.Mode == "plan" ? "auto" : "plan", c); return Done; }),
        C("effort", "Esforço de raciocínio: default | low | medium | high", "<nível>", EffortCmd),
        C("cd", "Muda a pasta de trabalho (alias: /cwd)", "<pasta>", CdCmd),
        C("cwd", "Mostra ou muda a pasta de trabalho", "[pasta]", CdCmd),
        C("shell", "Shell padrão: powershell | cmd", "<shell>", ShellCmd),
        C("sh", "Executa um comando no PowerShell (ou use !comando)", "<comando>", (a, c) => DirectShell(a, "powershell", c)),
        C("ps", "Executa um comando no PowerShell", "<comando>", (a, c) => DirectShell(a, "powershell", c)),
        C("cmd", "Executa um comando no cmd.exe", "<comando>", (a, c) => DirectShell(a, "cmd", c)),
        C("web", "Pesquisa na web", "<consulta>", WebCmd),
        C("fetch", "Baixa e mostra o texto de uma URL", "<url>", FetchCmd),
        C("init", "Analisa o projeto e cria o SOLSAVIK.md com instruções", "", (a, c) => c.SendPrompt(Prompt(
            "Analise este projeto (estrutura, tecnologias, como compilar/rodar/testar, convenções). Em seguida crie o arquivo SOLSAVIK.md na raiz com instruções curtas e úteis para um agente de código trabalhar aqui. Se já existir, melhore-o sem perder conteúdo. $ARGUMENTS", a))),
        C("review", "Revisa as mudanças pendentes (git diff)", "[foco]", (a, c) => c.SendPrompt(Prompt(
            "Revise as mudanças pendentes deste repositório: rode `git status` e `git diff` (e `git diff --staged`). Aponte bugs, riscos, problemas de segurança e melhorias, em ordem de gravidade, citando arquivo e linha. Não altere nada. $ARGUMENTS", a))),
        C("commit", "Cria um commit com mensagem gerada", "[instruções]", (a, c) => c.SendPrompt(Prompt(
            "Veja `git status` e `git diff`, escreva uma mensagem de commit clara (estilo conventional commits) e faça o commit dos arquivos relevantes. Não faça push. $ARGUMENTS", a))),
        C("explain", "Explica um arquivo ou trecho do projeto", "<alvo>", (a, c) => c.SendPrompt(Prompt(
            "Explique de forma clara como funciona: $ARGUMENTS", a))),
        C("test", "Roda os testes e corrige falhas", "[comando]", (a, c) => c.SendPrompt(Prompt(
            "Descubra como os testes deste projeto rodam, execute-os e, se algo falhar, investigue e corrija. $ARGUMENTS", a))),
        C("compact", "Resume a conversa para liberar contexto", "[foco]", CompactCmd),
        C("context", "Mostra uso estimado de contexto e tokens (alias: /cost, /usage)", "", ContextCmd),
        C("cost", "Mostra uso de tokens", "", ContextCmd),
        C("usage", "Mostra uso de tokens", "", ContextCmd),
        C("tools", "Lista as ferramentas disponíveis ao agente", "", ToolsCmd),
        C("status", "Mostra modelo, modo, pasta e provedores", "", StatusCmd),
        C("undo", "Desfaz a última edição de arquivo feita pelo agente", "", UndoCmd),
        C("retry", "Reenvia o último pedido", "", (_, c) => c.Session.LastUserMsg != null ? c.SendMessage((JsonObject)c.Session.LastUserMsg.DeepClone()) : Msg(c, "Nada para repetir.")),
        C("todos", "Mostra a lista de tarefas do agente", "", TodosCmd),
        C("sessions", "Lista conversas salvas (alias: /history)", "", SessionsCmd),
        C("history", "Lista conversas salvas", "", SessionsCmd),
        C("resume", "Retoma uma conversa salva", "<número|id>", ResumeCmd),
        C("export", "Exporta a conversa para Markdown na pasta atual", "", ExportCmd),
        C("memory", "Mostra os arquivos de instruções carregados (SOLSAVIK.md, AGENTS.md, CLAUDE.md)", "", MemoryCmd),
        C("permissions", "Mostra/limpa permissões concedidas na sessão", "[reset]", PermissionsCmd),
        C("commands", "Lista comandos personalizados (.solsavik/commands, .claude/commands, .opencode/command)", "", CommandsCmd),
        C("instructions", "Abre Configurações → Instruções (personalizadas e do projeto: AGENTS.md/SOLSAVIK.md)", "", (_, c) => { c.OpenInstructions(); return Done; }),
        C("mcp", "Servidores MCP: estado e ferramentas (/mcp reconnect para reconectar)", "[reconnect]", McpCmd),
        C("doctor", "Diagnóstico: PowerShell, pasta e conexão com provedores", "", DoctorCmd),
    };

    /// <summary>
    /// Prints and yields a completed task, so an expression lambda like /retry's can return a Task
    /// from both branches of its conditional.
    /// </summary>
    private static Task Msg(CmdCtx c, string text) { c.Print(text); return Done; }

    // ---------------------------------------------------------------------

    /// <summary>Comandos personalizados a partir de Markdown: .solsavik/commands/, .claude/commands/, .opencode/command/.</summary>
    public static List<Cmd> LoadCustom(string cwd)
    {
        // Home-folder roots come before project roots. Because byName is assigned rather than
        // added, a later root replaces an earlier command with the same derived name, so project
        // files override home ones.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] roots =
        {
            Path.Combine(home, ".solsavik", "commands"),
            Path.Combine(home, ".claude", "commands"),
            Path.Combine(home, ".config", "opencode", "command"),
            Path.Combine(home, ".config", "opencode", "commands"),
            Path.Combine(cwd, ".solsavik", "commands"),
            Path.Combine(cwd, ".claude", "commands"),
            Path.Combine(cwd, ".opencode", "command"),
            Path.Combine(cwd, ".opencode", "commands"),
        };
        // Case-insensitive, so "Deploy.md" and "deploy.md" in different roots collide and the one
        // found later wins.
        var byName = new Dictionary<string, Cmd>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            // Recursive, so files in subfolders become commands whose names carry the folder path.
            foreach (var file in Directory.EnumerateFiles(root, "*.md", SearchOption.AllDirectories))
            {
                try
                {
                    // Example: root/git/quick fix.md becomes "git:quick-fix". Mapping separators
                    // to ':' keeps the name clear of the '/' and '\' that TryRun rejects.
                    var name = Path.ChangeExtension(Path.GetRelativePath(root, file), null)
                        .Replace('\\', ':').Replace('/', ':').Replace(' ', '-');
                    var text = File.ReadAllText(file);
                    var desc = "Comando personalizado";
                    // Front matter is recognized only at the very start of the file: a "---" line,
                    // then the shortest text up to the next "---" line.
                    var fm = Regex.Match(text, @"^---\r?\n([\s\S]*?)\r?\n---\r?\n?");
                    if (fm.Success)
                    {
                        // Multiline lets ^ and $ match any line of the block. Trim also removes a
                        // trailing \r that $ leaves on CRLF files, and then surrounding quotes are
                        // stripped.
                        var d = Regex.Match(fm.Groups[1].Value, @"^description:\s*(.+)$", RegexOptions.Multiline);
                        if (d.Success) desc = d.Groups[1].Value.Trim().Trim('"', '\'');
                        // Drops the front matter so it is not part of the prompt sent to the
                        // agent.
                        text = text[fm.Length..];
                    }
                    // Captured per iteration so each command's closure keeps its own file's text.
                    var body = text;
                    byName[name] = new Cmd(name, desc, "[args]", (a, c) =>
                    {
                        // Words are split on spaces for $1..$9. $ARGUMENTS gets the whole argument
                        // string first.
                        var parts = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var expanded = body.Replace("$ARGUMENTS", a);
                        // Missing positions become empty. Example: "/fix a b" with the body "$1
                        // then $3" expands to "a then ".
                        for (int i = 9; i >= 1; i--) expanded = expanded.Replace("$" + i, i <= parts.Length ? parts[i - 1] : "");
                        return c.SendPrompt(expanded.Trim());
                    }, true);
                }
                catch { /* ignora arquivo malformado */ }
            }
        }
        // Only the last definition per name survives, and the result is sorted by name.
        return byName.Values.OrderBy(c => c.Name).ToList();
    }

    /// <summary>
    /// Reads the command folders on every call, so edits to command files apply without a restart.
    /// TryRun and HelpText both call it each time.
    /// </summary>
    public static List<Cmd> AllFor(string cwd)
    {
        var custom = LoadCustom(cwd);
        // Filters custom commands with exactly the same name. A differently cased one such as
        // "Help" stays in the list, but TryRun still hits the built-in first because Builtin is
        // concatenated first.
        var names = new HashSet<string>(Builtin.Select(b => b.Name));
        return Builtin.Concat(custom.Where(c => !names.Contains(c.Name))).ToList();
    }

    /// <summary>Mascara o valor da chave em <c>/key ...</c> antes de exibir eco do comando.</summary>
    public static string Redact(string input)
        => Regex.Replace(input, @"^(/key\s+\S+\s+).+$", "$1••••••••", RegexOptions.IgnoreCase);

    /// <summary>Executa a entrada caso comece com "/". Devolve <c>false</c> para ser tratada como mensagem normal.</summary>
    public static async Task<bool> TryRun(string input, CmdCtx c)
    {
        input = input.Trim();
        if (!input.StartsWith('/')) return false;
        // The first space separates the name from the arguments. Example: "/model openai/gpt-4o"
        // gives the name "model" and the arguments "openai/gpt-4o".
        var sp = input.IndexOf(' ');
        var name = (sp < 0 ? input[1..] : input[1..sp]).Trim();
        var args = sp < 0 ? "" : input[(sp + 1)..].Trim();
        // Inputs like "/" alone or "/usr/bin/tool" are not commands and go on as ordinary
        // messages.
        if (name.Length == 0 || name.Contains('/') || name.Contains('\\')) return false; // provável caminho
        // Case-insensitive match over built-ins followed by custom commands, taking the first hit.
        // The command list reflects the current working folder.
        var cmd = AllFor(Config.Settings.Cwd).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Returns true even for unknown names, so the text is not sent to the agent as a message.
        if (cmd == null) { c.Print($"Comando desconhecido: `/{name}`. Digite `/help` para ver a lista."); return true; }
        // Cancellation through c.Ct and any other failure are turned into printed messages. The
        // input still counts as handled.
        try { await cmd.Run(args, c); }
        catch (OperationCanceledException) { c.Print("Cancelado."); }
        catch (Exception e) { c.Print($"Erro em `/{name}`: {e.Message}"); }
        return true;
    }

    private static string HelpText()
    {
        var sb = new StringBuilder("**Comandos disponíveis**\n\n");
        // Lists custom commands too, appending each one's Args text after its name when it is
        // non-empty.
        foreach (var cmd in AllFor(Config.Settings.Cwd))
            sb.AppendLine($"- `/{cmd.Name}{(cmd.Args.Length > 0 ? " " + cmd.Args : "")}` — {cmd.Desc}{(cmd.Custom ? " *(personalizado)*" : "")}");
        // The shortcuts line is printed after the command list.
        sb.AppendLine("\n**Atalhos:** `!comando` executa no shell · `@arquivo` anexa o conteúdo de um arquivo ao pedido · `Enter` envia · `Shift+Enter` quebra linha · `Esc` interrompe.");
        return sb.ToString();
    }

    /// <summary>Expande referências <c>@caminho</c> de arquivos no pedido.</summary>
    public static string ExpandMentions(string text, string cwd)
    {
        var added = new StringBuilder();
        var seen = new HashSet<string>();
        // The @ must start the text or follow whitespace, so an address like a@b is not matched.
        // The quoted form @"my file.txt" allows spaces in the path.
        foreach (Match m in Regex.Matches(text, @"(?<!\S)@(?:""([^""]+)""|([^\s@]+))"))
        {
            // Strips trailing punctuation, so "see @src/a.cs." resolves src/a.cs.
            var raw = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).TrimEnd('.', ',', ';', ':', ')');
            string abs;
            // A path that Tools.Abs cannot resolve is skipped rather than failing the whole
            // request.
            try { abs = Tools.Abs(cwd, raw); } catch { continue; }
            // seen deduplicates by absolute path, so a file mentioned twice is attached once.
            if (!File.Exists(abs) || !seen.Add(abs)) continue;
            try
            {
                var fi = new FileInfo(abs);
                // Files over 200,000 bytes get only a note pointing to read_file instead of their
                // content.
                if (fi.Length > 200_000) { added.Append($"\n\n[Arquivo {raw} grande demais para anexar ({fi.Length} bytes); use read_file.]"); continue; }
                var bytes = File.ReadAllBytes(abs);
                // A zero byte anywhere in the first 8000 bytes marks the file as binary, and it is
                // skipped without any note.
                if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 8000)) >= 0) continue;
                // Content is decoded as UTF-8 and wrapped in a tag carrying the absolute path.
                added.Append($"\n\n<arquivo caminho=\"{abs}\">\n{Encoding.UTF8.GetString(bytes)}\n</arquivo>");
            }
            catch { }
        }
        // The original text is kept unchanged, with the attachments appended after it.
        return text + added;
    }

    // ---------------------------------------------------------------------
    // Implementações

    private static string Label(string provider, string model) => Providers.GetDef(provider).Name + " / " + model;

    private static Task ModelCmd(string a, CmdCtx c)
    {
        var s = Config.Settings;
        // Every (provider, model) pair across the configured providers. A provider with no Config
        // entry contributes nothing.
        var all = Providers.ConfiguredIds()
            .SelectMany(p => (Config.Current.Providers.GetValueOrDefault(p)?.Models ?? new()).Select(m => (p, m)))
            .ToList();
        // With no argument, shows the current model and the choices instead of changing anything.
        if (a.Length == 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine(s.Model == null ? "Nenhum modelo selecionado." : "Modelo atual: **" + Label(s.Provider, s.Model) + "**");
            if (all.Count == 0) sb.AppendLine("\nAdicione um provedor em ⚙ Provedores (ou `/key <provedor> <chave>`).");
            else
            {
                sb.AppendLine("\nUse `/model <provedor>/<modelo>` ou escolha no seletor. Disponíveis:\n");
                // Shows at most 8 ids per provider and adds an ellipsis when there are more.
                foreach (var g in all.GroupBy(x => x.p))
                    sb.AppendLine($"- **{Providers.GetDef(g.Key).Name}** ({g.Count()}): {string.Join(", ", g.Take(8).Select(x => "`" + x.m.Id + "`"))}{(g.Count() > 8 ? " …" : "")}");
            }
            c.Print(sb.ToString());
            return Done;
        }
        string? provFilter = null;
        var want = a;
        var sep = a.IndexOf('/');
        // The prefix counts as a provider only if that provider is configured, so model ids that
        // themselves contain '/' still match whole. Example: "openrouter/meta/llama" with
        // openrouter configured filters to openrouter and searches for "meta/llama".
        if (sep > 0 && Providers.ConfiguredIds().Contains(a[..sep])) { provFilter = a[..sep]; want = a[(sep + 1)..]; }
        var candidates = all.Where(x => provFilter == null || x.p == provFilter).ToList();
        // Exact case-insensitive match is tried first, then substring. So "gpt-4o" picks the exact
        // id even when "gpt-4o-mini" also exists.
        var hit = candidates.Where(x => x.m.Id.Equals(want, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hit.Count == 0) hit = candidates.Where(x => x.m.Id.Contains(want, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hit.Count == 0)
        {
            // An unmatched id is accepted only when a configured provider was named, because
            // otherwise there is no provider to attach it to.
            if (provFilter != null) // aceita id fora da lista (ex.: recém-lançado)
            {
                s.Provider = provFilter; s.Model = want; Config.Save(); c.StateChanged();
                c.Print("Modelo definido (não listado pelo provedor): **" + Label(provFilter, want) + "**");
            }
            else c.Print("Nenhum modelo corresponde a `" + a + "`. Use `/model` para ver a lista ou `/model <provedor>/<id>`.");
            return Done;
        }
        // Several hits are ambiguous unless they are all the same provider and id. The list shown
        // is capped at 15.
        if (hit.Count > 1 && !hit.All(x => x.m.Id == hit[0].m.Id && x.p == hit[0].p))
        {
            c.Print("Vários modelos correspondem a `" + a + "`:\n\n" + string.Join("\n", hit.Take(15).Select(x => $"- `{x.p}/{x.m.Id}`")));
            return Done;
        }
        s.Provider = hit[0].p; s.Model = hit[0].m.Id; Config.Save(); c.StateChanged();
        c.Print("Modelo: **" + Label(hit[0].p, hit[0].m.Id) + "**");
        return Done;
    }

    private static async Task ModelsCmd(string a, CmdCtx c)
    {
        // An explicit argument is used as the only provider id, without checking it against the
        // configured ones.
        var ids = a.Length > 0 ? new List<string> { a } : Providers.ConfiguredIds().ToList();
        if (ids.Count == 0) { c.Print("Nenhum provedor configurado."); return; }
        var sb = new StringBuilder();
        foreach (var id in ids)
        {
            // Each provider's failure is caught and reported on its own line, so the rest are
            // still queried.
            try { var list = await Providers.ListModels(id, c.Ct); sb.AppendLine($"- {Providers.GetDef(id).Name}: **{list.Count}** modelos"); }
            catch (Exception e) { sb.AppendLine($"- {Providers.GetDef(id).Name}: ❌ {e.Message}"); }
        }
        c.StateChanged();
        c.Print(sb.ToString());
    }

    private static async Task KeyCmd(string a, CmdCtx c)
    {
        // Splits into at most two parts: the provider and the rest as the key. Too few parts
        // prints usage with the catalog ids.
        var parts = a.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) { c.Print("Uso: `/key <provedor> <chave>`\nProvedores: " + string.Join(", ", Providers.CatalogIds.Select(i => "`" + i + "`"))); return; }
        // Only the provider id is lowercased. The key is passed to Setup.Connect exactly as typed.
        var id = parts[0].ToLowerInvariant();
        if (!Providers.CatalogIds.Contains(id)) { c.Print("Provedor desconhecido: `" + id + "`."); return; }
        try
        {
            var list = await Setup.Connect(id, parts[1], ct: c.Ct);
            c.StateChanged();
            c.Print($"✅ {Providers.GetDef(id).Name} conectado — **{list.Count}** modelos encontrados.");
        }
        catch (Exception e)
        {
            // StateChanged is called on failure as well as on success.
            c.Print("❌ Não foi possível listar os modelos: " + e.Message + "\nA chave foi salva; confira-a em ⚙ Provedores.");
            c.StateChanged();
        }
    }

    /// <summary>
    /// Does not validate mode. Callers pass one of the four ids, and the label comes from the
    /// ModeNames indexer.
    /// </summary>
    public static void SetMode(string mode, CmdCtx c)
    {
        Config.Settings.Mode = mode; Config.Save(); c.StateChanged();
        c.Print("Modo: **" + ModeNames[mode] + "**" + mode switch { "plan" => " — somente leitura; o agente investiga e propõe um plano.", "ask" => " — pede aprovação para editar arquivos e rodar comandos.", "edits" => " — edita arquivos sozinho; pede aprovação para comandos.", _ => " — executa tudo sozinho (comandos perigosos ainda pedem aprovação)." });
    }

    private static Task ModeCmd(string a, CmdCtx c)
    {
        // Accepts English ids and Portuguese aliases with or without accents. An empty or unknown
        // argument only prints the current mode.
        var map = new Dictionary<string, string> { ["ask"] = "ask", ["perguntar"] = "ask", ["edits"] = "edits", ["edit"] = "edits", ["editar"] = "edits", ["auto"] = "auto", ["automatico"] = "auto", ["automático"] = "auto", ["plan"] = "plan", ["plano"] = "plan" };
        if (!map.TryGetValue(a.ToLowerInvariant(), out var m)) { c.Print("Modo atual: **" + ModeNames[Config.Settings.Mode] + "**. Uso: `/mode ask|edits|auto|plan`"); return Done; }
        SetMode(m, c);
        return Done;
    }

    private static Task EffortCmd(string a, CmdCtx c)
    {
        // Same alias scheme as ModeCmd. An unknown level prints the current effort and changes
        // nothing.
        var map = new Dictionary<string, string> { ["default"] = "default", ["padrao"] = "default", ["padrão"] = "default", ["low"] = "low", ["baixo"] = "low", ["medium"] = "medium", ["medio"] = "medium", ["médio"] = "medium", ["high"] = "high", ["alto"] = "high" };
        if (!map.TryGetValue(a.ToLowerInvariant(), out var e)) { c.Print("Esforço atual: **" + EffortNames[Config.Settings.Effort] + "**. Uso: `/effort default|low|medium|high`"); return Done; }
        Config.Settings.Effort = e; Config.Save(); c.StateChanged();
        c.Print("Esforço de raciocínio: **" + EffortNames[e] + "**");
        return Done;
    }

    private static Task CdCmd(string a, CmdCtx c)
    {
        if (a.Length == 0) { c.Print("Pasta de trabalho: `" + Config.Settings.Cwd + "`"); return Done; }
        // Surrounding quotes are trimmed so pasted quoted paths work. Relative paths resolve
        // against the current working folder.
        var abs = Tools.Abs(Config.Settings.Cwd, a.Trim('"'));
        if (!Directory.Exists(abs)) { c.Print("Pasta não encontrada: `" + abs + "`"); return Done; }
        // Changing Cwd also changes which project command folders AllFor reads and which
        // instruction files /memory reports.
        Config.Settings.Cwd = abs; Config.Save(); c.StateChanged();
        c.Print("Pasta de trabalho: `" + abs + "`");
        return Done;
    }

    private static Task ShellCmd(string a, CmdCtx c)
    {
        // Only the exact lowercase strings are accepted. Anything else, including empty input,
        // prints the current shell.
        if (a is not ("powershell" or "cmd")) { c.Print("Shell atual: **" + Config.Settings.Shell + "**. Uso: `/shell powershell|cmd`"); return Done; }
        Config.Settings.Shell = a; Config.Save(); c.StateChanged();
        c.Print("Shell padrão: **" + a + "**");
        return Done;
    }

    public static async Task DirectShell(string command, string kind, CmdCtx c)
    {
        if (command.Length == 0) { c.Print("Uso: `/sh <comando>` ou `!comando`"); return; }
        // Runs in the current working folder and honours cancellation through c.Ct.
        var r = await Tools.RunShell(command, kind, Config.Settings.Cwd, ct: c.Ct);
        var body = "```\n" + r.Output + "\n```";
        c.Print($"`{(kind == "cmd" ? "cmd" : "PS")}> {command}`\n{body}");
        // Ficam no histórico para o agente ver o que você fez.
        c.Session.Messages.Add(new() { ["role"] = "user", ["content"] = $"(O usuário executou `{command}` no {kind}; saída abaixo, apenas como contexto.)\n```\n{r.Output}\n```" });
        c.Session.Messages.Add(new() { ["role"] = "assistant", ["content"] = "Entendido." });
    }

    private static async Task WebCmd(string a, CmdCtx c)
    {
        if (a.Length == 0) { c.Print("Uso: `/web <consulta>`"); return; }
        // On failure the tool's output is printed as is, without the results header.
        var r = await Tools.WebSearch(a, c.Ct);
        c.Print(r.Ok ? "**Resultados para “" + a + "”**\n\n" + r.Output : r.Output);
    }

    private static async Task FetchCmd(string a, CmdCtx c)
    {
        if (a.Length == 0) { c.Print("Uso: `/fetch <url>`"); return; }
        // Calls the registered web_fetch tool directly with a 6000-character cap. The context is
        // built from the current folder and session.
        var r = await Tools.Find("web_fetch")!.Run(new JsonObject { ["url"] = a, ["max_chars"] = 6000 }, new ToolCtx { Cwd = Config.Settings.Cwd, Session = c.Session, Ct = c.Ct });
        c.Print("```\n" + r.Output + "\n```");
    }

    private static async Task CompactCmd(string a, CmdCtx c)
    {
        var s = c.Session;
        // Fewer than 4 messages is refused, since there is little to summarize.
        if (s.Messages.Count < 4) { c.Print("Conversa curta demais para compactar."); return; }
        // The summary is produced by whichever provider and model the agent currently uses.
        var (provider, model) = Agent.CurrentModel();
        var transcript = new StringBuilder();
        foreach (var m in s.Messages)
        {
            var role = m["role"]?.ToString(); var content = m["content"]?.ToString() ?? "";
            // Tool results are cut to 1500 characters and tool-call arguments to 400, to keep the
            // transcript small. The whole transcript is then capped at 120,000.
            if (role == "tool") transcript.AppendLine($"[resultado de ferramenta] {Tools.Truncate(content, 1500)}");
            else
            {
                transcript.AppendLine($"[{role}] {content}");
                if (m["tool_calls"] is JsonArray tcs)
                    foreach (var tc in tcs) transcript.AppendLine($"[chamada de ferramenta] {tc?["function"]?["name"]} {Tools.Truncate(tc?["function"]?["arguments"]?.ToString() ?? "", 400)}");
            }
        }
        var req = new ChatRequest
        {
            Model = model,
            System = "Você resume conversas entre um usuário e um agente de programação. Produza um resumo fiel e denso, em português, que permita continuar o trabalho sem a conversa original.",
            Messages = new() { new() { ["role"] = "user", ["content"] = $"Resuma a conversa abaixo. Preserve: objetivo do usuário, decisões tomadas, arquivos criados/alterados (com caminhos), comandos importantes e resultados, erros encontrados, estado atual e próximos passos pendentes. {a}\n\n<conversa>\n{Tools.Truncate(transcript.ToString(), 120_000)}\n</conversa>" } },
        };
        // The summary is requested before anything is cleared, so if the call throws or is
        // cancelled the conversation stays intact.
        var summary = await Providers.Complete(provider, req, c.Ct);
        // Measured before clearing, for the before/after figure printed at the end.
        var before = s.EstimateTokens();
        s.Messages.Clear();
        // The context counter is reset together with the messages it measured.
        s.ContextTokens = 0;
        // The summary becomes the first user turn, followed by an assistant acknowledgement, so
        // the new history starts as a normal exchange.
        s.Messages.Add(new() { ["role"] = "user", ["content"] = "[Resumo da conversa anterior]\n" + summary });
        s.Messages.Add(new() { ["role"] = "assistant", ["content"] = "Entendido. Continuo a partir desse resumo." });
        s.Save();
        c.Print($"✅ Conversa compactada: ~{before:N0} → ~{s.EstimateTokens():N0} tokens.");
    }

    private static Task ContextCmd(string a, CmdCtx c)
    {
        var s = c.Session;
        // Context size comes from the selected model's entry. It is 0 when the provider or model
        // is not found, and then no percentage is shown.
        var ctxSize = Config.Current.Providers.GetValueOrDefault(Config.Settings.Provider ?? "")
            ?.Models.FirstOrDefault(m => m.Id == Config.Settings.Model)?.Ctx ?? 0;
        var tokens = s.EstimateTokens();
        // Integer percentage. Example: 45,000 tokens of 128,000 shows 35%.
        c.Print($"**Contexto**\n\n- Mensagens: {s.Messages.Count}\n- Tamanho estimado: ~{tokens:N0} tokens{(ctxSize > 0 ? $" de {ctxSize:N0} ({tokens * 100 / ctxSize}%)" : "")}\n- Consumo da sessão: {s.InputTokens:N0} tokens de entrada · {s.OutputTokens:N0} de saída");
        return Done;
    }

    private static Task ToolsCmd(string a, CmdCtx c)
    {
        // Names usable in the current mode. Every tool is still listed, and the unavailable ones
        // are marked.
        var avail = Tools.ForMode(Config.Settings.Mode).Select(t => t.Name).ToHashSet();
        // Any kind other than read or write is shown as execution. Each description is cut at its
        // first period.
        c.Print("**Ferramentas**\n\n" + string.Join("\n", Tools.All.Select(t => $"- `{t.Name}` ({(t.Kind == "read" ? "leitura" : t.Kind == "write" ? "escrita" : "execução")}){(avail.Contains(t.Name) ? "" : " — indisponível no modo atual")} — {t.Description.Split('.')[0]}.")));
        return Done;
    }

    private static Task StatusCmd(string a, CmdCtx c)
    {
        var s = Config.Settings;
        // Provider is dereferenced only when a model is set.
        c.Print($"**Status**\n\n- Modelo: {(s.Model == null ? "—" : Label(s.Provider!, s.Model))}\n- Modo: {ModeNames[s.Mode]}\n- Esforço: {EffortNames[s.Effort]}\n- Pasta: `{s.Cwd}`\n- Shell: {s.Shell}\n- Provedores: {(Providers.ConfiguredIds().Any() ? string.Join(", ", Providers.ConfiguredIds().Select(i => Providers.GetDef(i).Name)) : "nenhum")}\n- Config: `{Config.ConfigFile}`");
        return Done;
    }

    private static Task UndoCmd(string a, CmdCtx c)
    {
        var undo = c.Session.Undo;
        if (undo.Count == 0) { c.Print("Nada para desfazer."); return Done; }
        // Works as a stack. The entry is popped before restoring, so a failed restore is not
        // retried by a later /undo.
        var e = undo[^1]; undo.RemoveAt(undo.Count - 1);
        try
        {
            // A null Prev means the agent created the file, so undoing deletes it instead of
            // rewriting it.
            if (e.Prev == null) { File.Delete(e.File); c.Print("↩ Arquivo criado removido: `" + e.File + "`"); }
            else { File.WriteAllBytes(e.File, e.Prev); c.Print("↩ Restaurado: `" + e.File + "`"); }
        }
        catch (Exception x) { c.Print("Falha ao desfazer: " + x.Message); }
        return Done;
    }

    private static Task TodosCmd(string a, CmdCtx c)
    {
        var todos = c.Session.Todos;
        // completed and in_progress get their own icons. Any other status shows as an empty box.
        c.Print(todos.Count == 0 ? "Sem tarefas." : "**Tarefas**\n\n" + string.Join("\n", todos.Select(x => "- " + (x.Status == "completed" ? "✅" : x.Status == "in_progress" ? "🔄" : "⬜") + " " + x.Content)));
        return Done;
    }

    /// <summary>
    /// Shared by SessionsCmd and ResumeCmd so that "/resume 3" means the third entry of the last
    /// listing. Being static, it is not tied to any one CmdCtx.
    /// </summary>
    private static List<Session> _lastList = new();
    private static Task SessionsCmd(string a, CmdCtx c)
    {
        // Lists at most 20 recent sessions, numbered from 1.
        _lastList = Session.ListRecent(20);
        if (_lastList.Count == 0) { c.Print("Nenhuma conversa salva ainda."); return Done; }
        c.Print("**Conversas salvas** (use `/resume <número>`)\n\n" + string.Join("\n", _lastList.Select((s, i) => $"{i + 1}. {s.Title} — {s.Updated:dd/MM HH:mm} `{s.Id}`")));
        return Done;
    }

    private static Task ResumeCmd(string a, CmdCtx c)
    {
        // If /sessions was never run, fetches the same 20 sessions so that numbers still resolve.
        if (_lastList.Count == 0) _lastList = Session.ListRecent(20);
        Session? s = null;
        // An in-range number selects from the list. Any other non-empty text, such as "25" with 20
        // entries, is tried as a session id. Empty input finds nothing.
        if (int.TryParse(a, out var n) && n >= 1 && n <= _lastList.Count) s = Session.Load(_lastList[n - 1].Id);
        else if (a.Length > 0) s = Session.Load(a);
        if (s == null) { c.Print("Conversa não encontrada. Use `/sessions` para listar."); return Done; }
        c.LoadSession(s);
        return Done;
    }

    private static Task ExportCmd(string a, CmdCtx c)
    {
        var sb = new StringBuilder("# " + c.Session.Title + "\n\n");
        foreach (var m in c.Session.Messages)
        {
            var role = m["role"]?.ToString(); var content = m["content"]?.ToString() ?? "";
            if (role == "user") sb.AppendLine($"## 👤 Usuário\n\n{content}\n");
            else if (role == "assistant") { if (content.Length > 0) sb.AppendLine($"## 🤖 Solsavik\n\n{content}\n"); if (m["tool_calls"] is JsonArray tcs) foreach (var tc in tcs) sb.AppendLine($"> 🔧 `{tc?["function"]?["name"]}` {Tools.Truncate(tc?["function"]?["arguments"]?.ToString() ?? "", 300)}\n"); }
            else if (role == "tool") sb.AppendLine($"<details><summary>resultado</summary>\n\n```\n{Tools.Truncate(content, 3000)}\n```\n</details>\n");
        }
        // Named after the session id in the working folder, so exporting again overwrites the same
        // file. It is written as UTF-8 without a BOM.
        var file = Path.Combine(Config.Settings.Cwd, "solsavik-" + c.Session.Id + ".md");
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        c.Print("Exportado para `" + file + "`");
        return Done;
    }

    private static Task MemoryCmd(string a, CmdCtx c)
    {
        // Lists the instruction files found by Agent.InstructionFiles for the current working
        // folder.
        var files = Agent.InstructionFiles(Config.Settings.Cwd);
        c.Print(files.Length == 0
            ? "Nenhum arquivo de instruções (SOLSAVIK.md, AGENTS.md, CLAUDE.md) na pasta atual. Use `/init` para criar."
            : "**Instruções carregadas**\n\n" + string.Join("\n", files.Select(x => "- `" + x + "`")));
        return Done;
    }

    private static Task PermissionsCmd(string a, CmdCtx c)
    {
        // Only the exact lowercase word "reset" clears. Any other argument just shows the current
        // state.
        if (a == "reset") { c.Session.AlwaysAllow.Clear(); c.Print("Permissões da sessão limpas."); return Done; }
        c.Print($"**Permissões**\n\n- Modo: {ModeNames[Config.Settings.Mode]}\n- Sempre permitido nesta sessão: {(c.Session.AlwaysAllow.Count == 0 ? "nada" : string.Join(", ", c.Session.AlwaysAllow))}\n- Comandos perigosos (format, shutdown, rm -rf em raiz, `iwr | iex`, force push…) sempre pedem aprovação.");
        return Done;
    }

    private static Task CommandsCmd(string a, CmdCtx c)
    {
        // Reads the folders directly, so this also lists custom commands hidden by built-ins of
        // the same name.
        var custom = LoadCustom(Config.Settings.Cwd);
        c.Print(custom.Count == 0
            ? "Nenhum comando personalizado. Crie arquivos `.md` em `.solsavik/commands/` (também lê `.claude/commands/` e `.opencode/command/`). Use `$ARGUMENTS` no texto."
            : "**Comandos personalizados**\n\n" + string.Join("\n", custom.Select(x => "- `/" + x.Name + "` — " + x.Desc)));
        return Done;
    }

    private static async Task McpCmd(string a, CmdCtx c)
    {
        // Reconnecting is awaited before the listing, so the states shown follow it. Other
        // arguments are ignored and only list.
        if (a.Trim().Equals("reconnect", StringComparison.OrdinalIgnoreCase)) { c.Print("Reconectando servidores MCP…"); await Mcp.StartAll(); }
        if (Mcp.Servers.Count == 0) { c.Print("Nenhum servidor MCP configurado. Adicione em **MCP** na barra lateral (ou importe o JSON `mcpServers` do Claude Desktop/Cursor)."); return; }
        var sb = new StringBuilder("**Servidores MCP**\n\n");
        foreach (var id in Mcp.Servers.Keys.OrderBy(x => x))
        {
            var conn = Mcp.Get(id);
            // A server with no connection object is shown as "parado".
            var status = conn?.Status ?? "parado";
            var icon = status switch { "conectado" => "✅", "conectando" => "⏳", "erro" => "❌", "desativado" => "⏸", _ => "⚪" };
            sb.Append($"- {icon} **{id}** — {status}");
            if (status == "conectado") sb.Append($" · {conn!.Tools.Count} ferramentas{(conn.ServerInfo.Length > 0 ? " · " + conn.ServerInfo : "")}");
            // Only the first line of the error is shown.
            if (status == "erro" && conn?.Error is { } e) sb.Append($"\n  `{e.Split('\n')[0]}`");
            sb.AppendLine();
            // Lists up to 20 tools per connected server, with descriptions cut at 90 characters.
            if (status == "conectado") foreach (var t in conn!.Tools.Take(20)) sb.AppendLine($"  - `{t.Name}` {(t.Description.Length > 90 ? t.Description[..90] + "…" : t.Description)}");
        }
        c.Print(sb.ToString());
    }

    private static async Task DoctorCmd(string a, CmdCtx c)
    {
        var sb = new StringBuilder("**Diagnóstico**\n\n");
        // Checks PowerShell by asking it for its version. Only the first output line is reported
        // on success.
        var ps = await Tools.RunShell("$PSVersionTable.PSVersion.ToString()", "powershell", Config.Settings.Cwd, 15000, ct: c.Ct);
        sb.AppendLine($"- PowerShell: {(ps.Ok ? "✅ " + ps.Output.Split('\n')[0] : "❌ " + ps.Output)}");
        sb.AppendLine($"- Pasta de trabalho: {(Directory.Exists(Config.Settings.Cwd) ? "✅" : "❌")} `{Config.Settings.Cwd}`");
        var ids = Providers.ConfiguredIds().ToList();
        if (ids.Count == 0) sb.AppendLine("- Provedores: ❌ nenhum configurado");
        foreach (var id in ids)
        {
            // A failing provider is reported on its own line without stopping the others.
            try { var m = await Providers.ListModels(id, c.Ct); sb.AppendLine($"- {Providers.GetDef(id).Name}: ✅ {m.Count} modelos"); }
            catch (Exception e) { sb.AppendLine($"- {Providers.GetDef(id).Name}: ❌ {e.Message}"); }
        }
        // A real search call serves as the connectivity check for web search.
        var web = await Tools.WebSearch("solsavik", c.Ct);
        sb.AppendLine($"- Busca na web: {(web.Ok ? "✅" : "❌ " + web.Output)}");
        // StateChanged runs after the checks, since ListModels was called for every configured
        // provider.
        c.StateChanged();
        c.Print(sb.ToString());
    }
}
