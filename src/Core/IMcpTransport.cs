using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>Transporte MCP (cliente JSON-RPC) abstraído do meio de comunicação com o servidor.</summary>
internal interface IMcpTransport : IDisposable
{
    /// <summary>Request JSON-RPC com timeout.</summary>
    Task<JsonNode> Request(string method, JsonObject prms, TimeSpan timeout, CancellationToken ct);
    /// <summary>
    /// Fire-and-forget message: no response, no timeout.
    /// </summary>
    Task Notify(string method, JsonObject prms);
    /// <summary>Pra mostrar na UI</summary>
    string Diagnostics { get; }
    /// <summary>
    /// True once the connection to the server has ended.
    /// </summary>
    bool Closed { get; }
}
