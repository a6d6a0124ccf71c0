/*
 * Carries the session and the callbacks a command handler uses to act on the app. Every delegate
 * defaults to a no-op, so a callback left unset does nothing, and Session must be assigned before
 * use.
 */
using System.Text.Json.Nodes;
using Solsavik.Core;

namespace Solsavik.Core;

public sealed class CmdCtx
{
    public Session Session = null!;
    public Action<string> Print = _ => { };
    public Action NewSession = () => { };
    public Func<string, Task> SendPrompt = _ => Task.CompletedTask;
    public Action OpenProviders = () => { };
    public Action OpenInstructions = () => { };
    public Action StateChanged = () => { };
    /// <summary>Send a pre-built user message.</summary>
    public Func<JsonObject, Task> SendMessage = _ => Task.CompletedTask;
    /// <summary>Load a saved conversation into the current chat.</summary>
    public Action<Session> LoadSession = _ => { };
    public CancellationToken Ct;
}
