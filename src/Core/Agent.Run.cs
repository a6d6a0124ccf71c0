/*
 * Runs one conversation turn against the configured provider. The user message is added to the
 * session. A loop of at most MaxSteps steps then streams a model reply, stores it with its token
 * counts, and runs each requested tool call. Each tool result is added as a tool message, so the
 * next step's request includes it. AgentEvents carries the optional UI callbacks, and
 * ApprovalRequest describes a call that waits on the user. The session is saved after each reply,
 * after each step's tools, and again in finally.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solsavik.Core;

/// <summary>Callbacks the window hands the agent; every one is optional.</summary>
public sealed class AgentEvents
{
    public Action? OnTurnStart;
    public Action<string>? OnText, OnThinking, OnInfo, OnToolProgress;
    public Action<string, string, string>? OnToolStart;   // id, name, summary
    public Action<string, bool, string>? OnToolResult;    // id, ok, output
    public Action<List<TodoItem>>? OnTodos;
    public Action<int, int>? OnUsage;                     // input, output tokens
    /// <summary>
    /// When this is null, Ask denies every call that needs approval, so those tools are never run.
    /// </summary>
    public Func<ApprovalRequest, Task<ApprovalChoice>>? RequestApproval;
}

/// <summary>A tool call waiting for the user's permission.</summary>
public sealed class ApprovalRequest
{
    /// <summary>
    /// Kind comes from the tool. Summary falls back to the raw JSON arguments when the tool gives
    /// an empty summary.
    /// </summary>
    public string Kind = "", Summary = "";
    /// <summary>
    /// Set by NeedsApproval. A dangerous call is never added to AlwaysAllow, even when the user
    /// picks AllowSession.
    /// </summary>
    public bool Dangerous;
}

public static partial class Agent
{
    /// <summary>Runs one user turn: the model answers, calling tools until it asks for none.</summary>
    public static async Task Run(Session session, JsonObject userMsg, AgentEvents ev, CancellationToken ct)
    {
        var (provider, model) = CurrentModel();
        var s = Config.Settings;
        var mode = s.Mode;
        var system = BuildSystem(session, provider, model);
        // In "plan" mode no MCP tools are offered; only the list from Tools.ForMode is used.
        var tools = Tools.ForMode(mode).Concat(mode == "plan" ? [] : Mcp.AgentTools()).ToList();
        var limit = ContextLimit(provider, model);

        // RepairDangling runs before the new message is added and again in finally, so the session
        // goes through it at both ends of the turn.
        RepairDangling(session);
        session.Cwd = s.Cwd;
        // Only messages with a "display" field become LastUserMsg. A deep clone keeps later
        // changes to userMsg from reaching it.
        if (userMsg["display"] != null) session.LastUserMsg = (JsonObject)userMsg.DeepClone();
        session.Messages.Add(userMsg);
        // The title is derived only while it still holds the default "Nova conversa".
        if (session.Title == "Nova conversa") session.Title = TitleFrom(userMsg);
        session.Save();
        try
        {
            // toldTrim limits the trimming notice to once per turn, even when several steps trim.
            var toldTrim = false;
            for (var step = 0; step < MaxSteps; step++)
            {
                ct.ThrowIfCancellationRequested();
                ev.OnTurnStart?.Invoke();
                // What FitContext returns is what gets sent; msgs.ToList() gives the request a
                // list of its own.
                var (msgs, trimmed) = FitContext(session.Messages, limit);
                if (trimmed && !toldTrim)
                {
                    toldTrim = true;
                    ev.OnInfo?.Invoke("Conversa longa: saídas antigas foram encurtadas para caber no contexto do modelo.");
                }
                var rq = new ChatRequest
                {
                    Model = model, System = system, Messages = msgs.ToList(), Tools = tools, Effort = s.Effort,
                    OnText = ev.OnText, OnThinking = ev.OnThinking, OnRetry = ev.OnInfo,
                };
                var r = await Providers.StreamChat(provider, rq, ct);
                r.Message["model"] = model;
                session.Messages.Add(r.Message);
                session.InputTokens += r.InputTokens;
                session.OutputTokens += r.OutputTokens;
                // ContextTokens is replaced rather than summed. For example, 12000 input and 800
                // output tokens give 12800. A reply that reports 0 input tokens leaves the
                // previous value in place.
                if (r.InputTokens > 0) session.ContextTokens = r.InputTokens + r.OutputTokens;
                ev.OnUsage?.Invoke(r.InputTokens, r.OutputTokens);
                session.Save();

                // A missing or empty tool_calls array ends the turn. A finish reason of "length"
                // or "max_tokens" means the answer was cut off.
                if (r.Message["tool_calls"] is not JsonArray calls || calls.Count == 0)
                {
                    if (r.Finish is "length" or "max_tokens") ev.OnInfo?.Invoke("A resposta foi cortada pelo limite de tokens do modelo.");
                    return;
                }

                // All calls are planned up front. A plan with an Error becomes a failed result and
                // is never executed.
                var plans = calls.Select(c => Plan(c, tools, mode)).ToList();
                for (var i = 0; i < plans.Count;)
                {
                    if (Parallelizable(plans[i]))
                    {
                        // Takes the run of consecutive parallelizable plans starting at i and
                        // starts them together. Task.WhenAll keeps the input order, so results
                        // pair with batch[k]. For example, [P,P,S,P] runs P,P together, then S
                        // alone, then the last P.
                        var batch = plans.Skip(i).TakeWhile(Parallelizable).ToList();
                        foreach (var p in batch) ev.OnToolStart?.Invoke(p.Id, p.Name, p.Summary);
                        var results = await Task.WhenAll(batch.Select(p => Exec(p.Tool!, p.Args, session, s, ev, ct)));
                        for (var k = 0; k < batch.Count; k++) Done(batch[k].Id, results[k]);
                        i += batch.Count;
                        continue;
                    }
                    var plan = plans[i++];
                    if (plan.Error != null)
                    {
                        ev.OnToolStart?.Invoke(plan.Id, plan.Name, "");
                        Done(plan.Id, new ToolResult(false, plan.Error));
                        continue;
                    }
                    ev.OnToolStart?.Invoke(plan.Id, plan.Name, plan.Summary);
                    // Approval is checked call by call. AllowSession adds only a non-dangerous
                    // Kind to session.AlwaysAllow.
                    if (NeedsApproval(plan.Tool!, plan.Args, mode, session, out var dangerous))
                    {
                        var choice = await Ask(ev, new ApprovalRequest
                        {
                            Kind = plan.Tool!.Kind, Dangerous = dangerous,
                            Summary = plan.Summary.Length > 0 ? plan.Summary : plan.Args.ToJsonString(),
                        }, ct);
                        // A denied call still gets a failed tool result, so the model sees the
                        // refusal and every call has a matching result.
                        if (choice == ApprovalChoice.Deny)
                        {
                            Done(plan.Id, new ToolResult(false, "Negado pelo usuário: a ação não foi executada."));
                            continue;
                        }
                        if (choice == ApprovalChoice.AllowSession && !dangerous) session.AlwaysAllow.Add(plan.Tool.Kind);
                    }
                    Done(plan.Id, await Exec(plan.Tool!, plan.Args, session, s, ev, ct));
                }
                session.Save();
            }
            // Reached only when every step ended with tool calls and MaxSteps ran out.
            ev.OnInfo?.Invoke($"Parei após {MaxSteps} etapas; peça para continuar se quiser.");
        }
        finally
        {
            // finally also runs on cancellation and on exceptions, so the session is repaired and
            // saved in those cases too.
            RepairDangling(session);
            session.Save();
        }

        // The UI receives the full output, while the stored tool message is cut by Tools.Truncate
        // to 30000.
        void Done(string id, ToolResult res)
        {
            ev.OnToolResult?.Invoke(id, res.Ok, res.Output);
            session.Messages.Add(ToolMsg(id, Tools.Truncate(res.Output, 30000), res.Ok));
        }
    }

    static CallPlan Plan(JsonNode? call, List<Tool> tools, string mode)
    {
        // A missing id or name becomes "" rather than null.
        var p = new CallPlan { Id = call?["id"]?.ToString() ?? "", Name = call?["function"]?["name"]?.ToString() ?? "" };
        try
        {
            var a = call?["function"]?["arguments"]?.ToString();
            // Blank arguments become an empty object. JSON that is not an object, such as an array
            // or a number, throws JsonException and takes the same error path.
            p.Args = string.IsNullOrWhiteSpace(a) ? new JsonObject() : JsonNode.Parse(a) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException) { p.Error = $"Erro: argumentos JSON inválidos para {p.Name}."; return p; }
        p.Tool = tools.FirstOrDefault(t => t.Name == p.Name);
        // In plan mode, a tool that exists but was filtered out gets a read-only message instead
        // of "unknown tool".
        if (p.Tool == null)
            p.Error = mode == "plan" && Tools.Find(p.Name) != null
                ? $"Erro: {p.Name} não está disponível no modo Plano (somente leitura)."
                : $"Erro: ferramenta desconhecida: {p.Name}";
        else
            try { p.Summary = p.Tool.Summary(p.Args); } catch { }
        return p;
    }

    /// <summary>
    /// Waits for the user's answer. The window completes the task on its own thread, so the rest of
    /// the run is sent back to the thread pool; cancelling ends the wait, since the window never
    /// completes it then.
    /// </summary>
    static async Task<ApprovalChoice> Ask(AgentEvents ev, ApprovalRequest req, CancellationToken ct)
    {
        if (ev.RequestApproval == null) return ApprovalChoice.Deny;
        // Unwrap returns the original task, so its result, a cancellation or a fault reaches the
        // caller unchanged.
        return await ev.RequestApproval(req).WaitAsync(ct).ContinueWith(t => t, TaskScheduler.Default).Unwrap();
    }

    /// <summary>Title from the first prompt: its first line, spaces collapsed, at most 60 characters.</summary>
    static string TitleFrom(JsonObject msg)
    {
        var text = msg["display"]?.ToString();
        if (string.IsNullOrWhiteSpace(text)) text = msg["content"]?.ToString() ?? "";
        // For example, "  Fix   the\tbug\nmore" becomes "Fix the bug".
        var line = Regex.Replace(text.Trim().Split('\n')[0], @"\s+", " ").Trim();
        // Empty text restores the default title. Longer text keeps its first 60 characters, trims
        // trailing spaces and adds an ellipsis.
        return line.Length == 0 ? "Nova conversa" : line.Length > 60 ? line[..60].TrimEnd() + "…" : line;
    }
}
