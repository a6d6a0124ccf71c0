using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>Definição de um provedor de IA (catálogo ou personalizado): id, nome, tipo de API, URL base, chave, se dispensa chave, se repassa o raciocínio, página de cadastro da chave (vazio = sem página) e se é personalizado.</summary>
public sealed record ProviderDef(string Id, string Name, string Kind, string BaseUrl, string ApiKey, bool NoKey, bool PassReasoning, string KeyUrl, bool Custom);

/// <summary>Resultado normalizado de um turno: mensagem no formato da API nativa do Anthropic (pronta para anexar ao histórico), tokens e por que parou (o motivo do provedor, com <c>tool_use</c> dado como <c>tool_calls</c>).</summary>
public sealed record ChatResult(JsonObject Message, int InputTokens, int OutputTokens, string Finish);
