using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>Exceção com código HTTP.</summary>
public class ApiException(int status, string message) : Exception(message) { public int Status { get; } = status; }

/// <summary>Requisição normalizada de um turno de chat (sem rede/UI).</summary>
public sealed class ChatRequest
{
    public Action<string>? OnText, OnThinking;
    public Action<string>? OnRetry;
    public string Model = "";
    public string System = "";
    public List<JsonObject> Messages = new();
    /// <summary>
    /// This defaults to an empty array, so Tools is never null unless it is assigned null.
    /// </summary>
    public IReadOnlyList<Tool> Tools = Array.Empty<Tool>();
    /// <summary>
    /// The value "default" is the effort used when the caller sets none.
    /// </summary>
    public string Effort = "default";
}
