/*
 * Connects the program to chat model providers and turns their streamed replies into one common
 * message shape. A provider id is resolved through GetDef, which merges the saved configuration
 * over the built-in catalog. The resulting ProviderDef decides the request headers, the URL and
 * which of the two wire formats is used. StreamChat converts the stored history, posts it through
 * SendWithRetry, feeds the SSE lines from ReadSse into a per-format accumulator, and returns a
 * ChatResult whose assistant message can be appended back into the same history. ListModels
 * follows a similar GET path and writes the fetched list into the configuration, and every call
 * shares the single Http client.
 */
namespace Solsavik.Core
{
    using System.Net;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.RegularExpressions;

    public static class Providers
    {
        // Um cliente para toda a vida do programa. Reusar a conexão entre turnos dá streaming mais rápido.
        public static readonly HttpClient Http = CreateHttp();
        /// <summary>
        /// Counts every try including the first, so SendWithRetry waits between tries at most three
        /// times, on attempts 0, 1 and 2, and rethrows on attempt 3.
        /// </summary>
        const int MaxAttempts = 4;
        // Quanto silêncio no SSE do provedor antes de dar a requisição por travada.
        static readonly TimeSpan StreamIdle = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Only written into the first tool call of assistant messages after the last user message,
        /// and only for models that StrictSignatures accepts, when the call carries no signature of
        /// its own.
        /// </summary>
        const string SkipSignature = "skip_thought_signature_validator"; // aceito pelas APIs do Gemini no lugar de uma assinatura real

        static HttpClient CreateHttp()
        {
            // Pooled connections are recycled after five minutes, so a long-lived client still
            // picks up DNS changes, and keep-alive pings run only while a request is active, which
            // keeps an idle stream connection from being dropped silently.
            var h = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(90),
                ConnectTimeout = TimeSpan.FromSeconds(20),
                KeepAlivePingDelay = TimeSpan.FromSeconds(30), KeepAlivePingTimeout = TimeSpan.FromSeconds(20),
                KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
                AutomaticDecompression = DecompressionMethods.All,
            });
            // Stalls are detected per line by the idle timer in ReadSse and per attempt by the
            // timeout in GetWithRetry, not by the client.
            h.Timeout = Timeout.InfiniteTimeSpan; // sem limite fixo: o stream pode demorar
            h.DefaultRequestHeaders.UserAgent.ParseAdd("Solsavik/1.1");
            return h;
        }

        // Catálogo de provedores com baseUrl padrão. "custom" aceita qualquer URL compatível.
        static readonly Dictionary<string, Cat> Catalog = new()
        {
            ["openai"] = new("OpenAI", "openai", "https://api.openai.com/v1", "https://platform.openai.com/api-keys"),
            ["anthropic"] = new("Anthropic", "anthropic", "https://api.anthropic.com", "https://console.anthropic.com/settings/keys"),
            ["google"] = new("Google Gemini", "openai", "https://generativelanguage.googleapis.com/v1beta/openai", "https://aistudio.google.com/apikey"),
            ["deepseek"] = new("DeepSeek", "openai", "https://api.deepseek.com", "https://platform.deepseek.com/api_keys", PassReasoning: true),
            ["openrouter"] = new("OpenRouter", "openai", "https://openrouter.ai/api/v1", "https://openrouter.ai/keys"),
            ["groq"] = new("Groq", "openai", "https://api.groq.com/openai/v1", "https://console.groq.com/keys"),
            ["mistral"] = new("Mistral", "openai", "https://api.mistral.ai/v1", "https://console.mistral.ai/api-keys"),
            ["xai"] = new("xAI (Grok)", "openai", "https://api.x.ai/v1", "https://console.x.ai"),
            ["together"] = new("Together AI", "openai", "https://api.together.xyz/v1", "https://api.together.ai/settings/api-keys"),
            ["fireworks"] = new("Fireworks AI", "openai", "https://api.fireworks.ai/inference/v1", "https://fireworks.ai/account/api-keys"),
            ["cerebras"] = new("Cerebras", "openai", "https://api.cerebras.ai/v1", "https://cloud.cerebras.ai"),
            ["moonshot"] = new("Moonshot (Kimi)", "openai", "https://api.moonshot.ai/v1", "https://platform.moonshot.ai/console/api-keys"),
            ["qwen"] = new("Alibaba Qwen", "openai", "https://dashscope-intl.aliyuncs.com/compatible-mode/v1", "https://bailian.console.alibabacloud.com"),
            ["ollama"] = new("Ollama (local)", "openai", "http://localhost:11434/v1", NoKey: true),
            ["lmstudio"] = new("LM Studio (local)", "openai", "http://localhost:1234/v1", NoKey: true),
        };

        /// <summary>
        /// Catalog entry; KeyUrl, NoKey and PassReasoning come only from here and cannot be
        /// overridden by the saved configuration.
        /// </summary>
        sealed record Cat(string Name, string Kind, string BaseUrl, string KeyUrl = "", bool NoKey = false, bool PassReasoning = false);

        /// <summary>
        /// Exposes only the built-in ids; custom providers live solely in the configuration.
        /// </summary>
        public static IEnumerable<string> CatalogIds => Catalog.Keys;

        // Modelos que não conversam (embeddings, áudio, imagem...) — filtrados da lista.
        static readonly Regex NonChat = new(@"embed|whisper|tts|dall-e|moderation|davinci|babbage|transcribe|realtime|audio|imagen|aqa|rerank|guard|image|veo|lyria|computer-use|robotics|\blive\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matched as a substring anywhere in the id, so "text-embedding-small" is caught by
        /// "embed", and "gemini-flash-live" is caught by the word-bounded "live".
        /// </summary>
        public static bool IsNonChat(string id) => NonChat.IsMatch(id);

        /// <summary>
        /// Configuration values win over catalog values field by field, so a saved BaseUrl replaces
        /// the catalog one while the catalog name can still be used. An id found in neither falls
        /// back to its own id as the name, "openai" as the kind and an empty URL. Such an id is
        /// marked Custom because it has no catalog entry.
        /// </summary>
        public static ProviderDef GetDef(string id)
        {
            Config.Current.Providers.TryGetValue(id, out var pc);
            Catalog.TryGetValue(id, out var cat);
            return new ProviderDef(
                id,
                pc?.Name ?? cat?.Name ?? id,
                pc?.Kind ?? cat?.Kind ?? "openai",
                (pc?.BaseUrl ?? cat?.BaseUrl ?? "").TrimEnd('/'),
                CleanKey(pc?.ApiKey),
                cat?.NoKey == true,
                cat?.PassReasoning == true,
                cat?.KeyUrl ?? "",
                cat == null);
        }

        // Chaves coladas costumam vir com espaço, aspas ou quebra de linha — o que gera erro de autenticação sem motivo aparente.
        public static string CleanKey(string? key)
        {
            // Null, empty or all-whitespace input gives "", which IsConfigured treats as having no
            // key.
            if (string.IsNullOrWhiteSpace(key)) return "";
            // Worked example: ` "Bearer abc de"` followed by a newline becomes `"Bearer abc de"`
            // after the first Trim. The quote Trim turns it into `Bearer abc de`, removing the
            // prefix gives `abc de`, and the final whitespace removal gives `abcde`.
            var k = key.Trim().Trim('"', '\'', '`').Trim();
            if (k.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) k = k[7..].Trim();
            return Regex.Replace(k, @"\s+", "");
        }

        // Traduz o erro da API numa dica acionável.
        public static string Explain(string message)
        {
            // The tests run in order and the first match wins, so a message containing both 401
            // and "rate limit" gets only the key hint. The tool hint needs both a tool/function
            // word and a 400 or "unsupported", so it is reached only when nothing above has
            // matched.
            string hint = null;
            if (Regex.IsMatch(message, @"\b(401|403)\b|invalid[_ ]api[_ ]key|unauthori[sz]ed|authentication|incorrect api key|JWS|JWE", RegexOptions.IgnoreCase))
                hint = "A chave de API foi recusada. Abra **Provedores** e cole a chave de novo (inteira, sem espaços). Se continuar, gere uma chave nova no site do provedor.";
            else if (Regex.IsMatch(message, @"\b402\b|insufficient[_ ]quota|billing|credit|payment", RegexOptions.IgnoreCase))
                hint = "O provedor diz que acabaram os créditos ou a cota dessa chave. Troque de modelo/provedor ou adicione créditos.";
            else if (Regex.IsMatch(message, @"context[_ ]length|maximum context|too many tokens|context window|prompt is too long|reduce the length|token limit", RegexOptions.IgnoreCase))
                hint = "A conversa ficou grande demais para esse modelo. Use **/compact** para resumir ou comece uma **nova conversa**.";
            else if (Regex.IsMatch(message, @"\b404\b|model[_ ]not[_ ]found|does not exist|no such model|unknown model", RegexOptions.IgnoreCase))
                hint = "Esse modelo não foi encontrado no provedor. Escolha outro no seletor de modelos (ou atualize a lista com **/models**).";
            else if (Regex.IsMatch(message, @"\b429\b|rate[_ ]limit|too many requests", RegexOptions.IgnoreCase))
                hint = "Limite de uso do provedor atingido. Espere um pouco ou troque de modelo.";
            else if (Regex.IsMatch(message, @"\b(500|502|503|504|520|521|522|523|524|529)\b|overloaded|unavailable|bad gateway", RegexOptions.IgnoreCase))
                hint = "O provedor está instável agora. Tente de novo em alguns segundos ou troque de modelo.";
            else if (Regex.IsMatch(message, @"tool|function", RegexOptions.IgnoreCase) && Regex.IsMatch(message, @"\b400\b|not support|unsupported", RegexOptions.IgnoreCase))
                hint = "Esse modelo parece não aceitar ferramentas (tools). Escolha um modelo com suporte a function calling.";
            else if (Regex.IsMatch(message, @"No such host|Nenhum host|SocketException|connection|conex|timed? ?out|tempo limite|travada|SSL", RegexOptions.IgnoreCase))
                hint = "Não consegui falar com o provedor. Verifique a internet (ou, no caso de Ollama/LM Studio, se o servidor local está rodando).";
            // Unrecognised errors pass through unchanged; a matched one keeps the original text
            // and gets the hint after a blank line.
            return hint is null ? message : message + "\n\n" + hint;
        }

        /// <summary>
        /// An id with no saved configuration is never configured, even if it is in the catalog.
        /// </summary>
        public static bool IsConfigured(string id)
        {
            if (!Config.Current.Providers.TryGetValue(id, out var pc)) return false;
            var def = GetDef(id);
            // Any key is enough, whatever the Enabled flag says.
            if (def.ApiKey.Length > 0) return true;
            // Without a key, only keyless local entries or custom entries count, and only when
            // they are enabled and have a base URL.
            return (def.NoKey || def.Custom) && pc.Enabled && def.BaseUrl.Length > 0;
        }

        /// <summary>
        /// Only ids already present in the configuration are considered, and they are sorted by
        /// display name rather than by id.
        /// </summary>
        public static IEnumerable<string> ConfiguredIds() => Config.Current.Providers.Keys.Where(IsConfigured).OrderBy(i => GetDef(i).Name);

        /// <summary>
        /// "My Server 2!" becomes "my-server-2-" after the replacement and "custom-my-server-2"
        /// after the trim. Different names can collapse to the same id, for example "A B" and
        /// "a-b".
        /// </summary>
        public static string CustomId(string name) => "custom-" + Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

        // ─── Erros & rede ───

        public static ApiException HttpError(HttpStatusCode status, string body)
        {
            // The raw body is the fallback message when it is not JSON or none of the known fields
            // hold text.
            var message = body;
            try
            {
                var j = JsonNode.Parse(body);
                // Tries the nested error.message first, then a top-level message, then an error
                // field that is a plain string.
                var msg = (j?["error"] as JsonObject)?["message"]?.GetValue<string>() ?? j?["message"]?.ToString() ?? (j?["error"] as JsonValue)?.ToString();
                if (!string.IsNullOrEmpty(msg)) message = msg!;
            }
            catch { }
            // The message is cut to 600 characters so an HTML error page does not flood the chat.
            // The status is kept separately in ApiException.Status, which the retry and fallback
            // logic test.
            if (message.Length > 600) message = message[..600];
            return new ApiException((int)status, $"HTTP {(int)status}: {message}");
        }

        static HttpRequestMessage Req(ProviderDef d, HttpMethod method, string url, string body = null)
        {
            var req = new HttpRequestMessage(method, url);
            // The "anthropic" kind authenticates with x-api-key plus a fixed version header. Every
            // other kind uses a Bearer token.
            if (d.Kind == "anthropic")
            {
                req.Headers.TryAddWithoutValidation("x-api-key", d.ApiKey);
                req.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
            }
            else
            {
                // With an empty key no Authorization header is sent at all, which is the keyless
                // local case.
                if (d.ApiKey.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + d.ApiKey);
                if (d.Id == "openrouter") req.Headers.TryAddWithoutValidation("X-Title", "Solsavik");
            }
            // Only POST callers pass a body; GET requests from GetWithRetry go out without
            // content.
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return req;
        }

        /// <summary>
        /// The set of statuses worth retrying; any other error status, such as 400, 401 or 404,
        /// fails on the first try.
        /// </summary>
        static bool Transient(int status) => status is 408 or 425 or 429 or 500 or 502 or 503 or 504 or 520 or 521 or 522 or 523 or 524 or 529;

        /// <summary>
        /// A server Retry-After is honoured but clamped to 1–30 s, so "Retry-After: 45" gives 30 s.
        /// Without it, the backoff is 1500 ms × 2^attempt, capped at 12 s, plus up to 399 ms of
        /// jitter: 1.5 s, 3 s, 6 s and 12 s for attempts 0–3. Callers further cap the actual wait
        /// at 6 s.
        /// </summary>
        static TimeSpan RetryDelay(HttpResponseMessage res, int attempt)
        {
            RetryConditionHeaderValue ra = res?.Headers.RetryAfter;
            if (ra?.Delta is { } d) return TimeSpan.FromSeconds(Math.Clamp(d.TotalSeconds, 1, 30));
            if (ra?.Date is { } when) return TimeSpan.FromSeconds(Math.Clamp((when - DateTimeOffset.UtcNow).TotalSeconds, 1, 30));
            return TimeSpan.FromMilliseconds(Math.Min(1500 * (1 << attempt), 12000) + Random.Shared.Next(0, 400));
        }

        // Envia com backoff exponencial + jitter em 429/5xx e falhas de rede. Lança ApiException em falha definitiva.
        static async Task<HttpResponseMessage> SendWithRetry(ProviderDef d, string url, string body, CancellationToken ct, Action<string> onRetry = null)
        {
            // The loop only ends by returning a success response or by throwing. A non-transient
            // status is thrown at once, while a transient one is thrown after the fourth try.
            for (var attempt = 0; ; attempt++)
            {
                TimeSpan delay;
                try
                {
                    using var req = Req(d, HttpMethod.Post, url, body);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be read as a stream. The returned response is owned by the caller, which
                    // must dispose it; StreamOpenAI and StreamAnthropic do this with using (res).
                    var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (res.IsSuccessStatusCode) return res;
                    // The error body is read in full so HttpError can pull the provider's message
                    // out of it.
                    var raw = await res.Content.ReadAsStringAsync();
                    var err = HttpError(res.StatusCode, raw);
                    if (!Transient(err.Status) || attempt >= MaxAttempts - 1) throw err;
                    delay = RetryDelay(res, attempt);
                }
                catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
                {
                    // Keyless, that is local, providers fail on the first connection error,
                    // because a retry rarely helps when the local server is not running. Other
                    // providers get up to four tries at a fixed 1.5 s spacing.
                    if (d.NoKey || attempt >= MaxAttempts - 1) throw new HttpRequestException($"Não consegui conectar em {url}: {ex.Message}" + (d.NoKey ? $"\n\nAbra o {d.Name.Replace(" (local)", "")} e deixe o servidor rodando (no LM Studio: aba Developer → Start Server)." : ""), ex);
                    delay = TimeSpan.FromSeconds(1.5);
                }
                // The shown counter is the number of the next try, so after the first failure it
                // reads 2/4. The shown seconds use the same 6 s cap as the wait below.
                onRetry?.Invoke($"O provedor não respondeu bem; nova tentativa ({attempt + 2}/{MaxAttempts}) em {Math.Min(delay.TotalSeconds, 6):0.#} s…");
                // Cancellation during the wait throws OperationCanceledException straight to the
                // caller, which is not caught by the filters above.
                await Task.Delay(delay < TimeSpan.FromSeconds(6) ? delay : TimeSpan.FromSeconds(6), ct);
            }
        }

        // ─── SSE ───

        // Lê eventos SSE no formato { event, data }. Parseia linhas (não bloco a bloco) para não engasgar com CRLF.
        static async Task ReadSse(HttpResponseMessage res, Action<string, string> onEvent, CancellationToken ct)
        {
            // Linked to the caller's token so that a user cancel and an idle timeout both stop the
            // read, and the catch below can tell the two apart.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var s = await res.Content.ReadAsStreamAsync(ct);
            try
            {
                using var r = new StreamReader(s, Encoding.UTF8);
                var ev = "message";
                var data = new StringBuilder();
                while (true)
                {
                    // Re-armed before every line, so the five minutes is the longest gap between
                    // lines, not a limit on the whole stream.
                    idle.CancelAfter(StreamIdle);
                    string line;
                    // Only an idle expiry becomes a TimeoutException; a cancel from the caller
                    // propagates as cancellation.
                    try { line = await r.ReadLineAsync(idle.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"O provedor ficou {StreamIdle.TotalMinutes:0} min sem enviar nada (conexão travada). Tente de novo."); }
                    // A null line means the server closed the stream.
                    if (line == null) break;
                    // A blank line ends an event. For example, "event: x", "data: a", "data: b"
                    // and "" produce onEvent("x", "a\nb"), after which the event name resets to
                    // "message".
                    if (line.Length == 0)
                    {
                        if (data.Length > 0) onEvent(ev, data.ToString());
                        ev = "message";
                        data.Clear();
                    }
                    else if (line.StartsWith("event:")) ev = line[6..].Trim();
                    else if (line.StartsWith("data:"))
                    {
                        // Per SSE, only a single space after the colon is dropped, so "data:  a"
                        // keeps one space.
                        var part = line[5..];
                        if (part.StartsWith(' ')) part = part[1..];
                        if (data.Length > 0) data.Append('\n');
                        data.Append(part);
                    }
                }
                // Delivers a last event that was not followed by a blank line before the stream
                // closed.
                if (data.Length > 0) onEvent(ev, data.ToString());
            }
            finally { await s.DisposeAsync(); }
        }

        // ─── Listar modelos ───

        public static async Task<List<ModelInfo>> ListModels(string id, CancellationToken ct = default)
        {
            var d = GetDef(id);
            if (d.BaseUrl.Length == 0) throw new Exception("Provedor sem URL base.");
            // The "anthropic" kind lists under /v1/models with a page size of 1000. Other kinds
            // expect the base URL to already include its version path, for example one that ends
            // in /v1.
            var url = d.Kind == "anthropic" ? d.BaseUrl + "/v1/models?limit=1000" : d.BaseUrl + "/models";
            var body = await GetWithRetry(d, url, ct);

            JsonNode json;
            try { json = JsonNode.Parse(body); }
            catch (JsonException) { throw new Exception($"{d.Name} respondeu algo que não é JSON em {url}. Confira a URL base (normalmente termina em /v1)."); }
            // Accepts a bare array or one wrapped in "data" or "models"; any other shape yields an
            // empty list.
            JsonArray arr = (json as JsonArray) ?? (json?["data"] as JsonArray) ?? (json?["models"] as JsonArray) ?? new JsonArray();

            var list = new List<ModelInfo>();
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                // Ids given as "models/name" are stored without the prefix. Entries with neither
                // id nor name are skipped.
                var mid = (Str(o["id"]) ?? Str(o["name"]) ?? "").Replace("models/", "");
                if (mid.Length == 0) continue;
                var name = Str(o["display_name"]) ?? (d.Id == "openrouter" ? Str(o["name"]) : null) ?? mid;
                // Tries each known context-size field in turn; 0 means the size is unknown.
                var ctx = Int(o["context_length"]) ?? Int(o["context_window"]) ?? Int(o["inputTokenLimit"]) ?? Int(o["max_context_length"]) ?? 0;
                list.Add(new ModelInfo(mid, name, ctx));
            }

            // Lists of the "anthropic" kind are neither filtered nor sorted and keep the server's
            // order.
            if (d.Kind != "anthropic")
            {
                var chatOnly = list.Where(m => !NonChat.IsMatch(m.Id)).ToList();
                // If the filter would remove every model, the unfiltered list is kept so the
                // picker is never emptied by the regex.
                if (chatOnly.Count > 0) list = chatOnly;
                list = list.OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
            }

            // Creates the provider's configuration entry when it is missing, then persists the
            // fetched list and a Unix millisecond timestamp.
            if (!Config.Current.Providers.TryGetValue(id, out var pc)) Config.Current.Providers[id] = pc = new ProviderConfig();
            pc.Models = list;
            pc.FetchedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Config.Save();
            return list;
        }

        static async Task<string> GetWithRetry(ProviderDef d, string url, CancellationToken ct)
        {
            // Applied per attempt through a fresh linked source, so each try gets the full 25 s.
            TimeSpan timeout = TimeSpan.FromSeconds(25); // uma consulta rápida não pode travar a abertura do seletor de modelos
            for (var attempt = 0; ; attempt++)
            {
                TimeSpan delay;
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeout);
                try
                {
                    using var req = Req(d, HttpMethod.Get, url);
                    // Without ResponseHeadersRead the whole body is buffered, which suits a
                    // one-shot JSON listing.
                    using var res = await Http.SendAsync(req, cts.Token);
                    var raw = await res.Content.ReadAsStringAsync(cts.Token);
                    if (res.IsSuccessStatusCode) return raw;
                    var err = HttpError(res.StatusCode, raw);
                    // Transient HTTP errors are tried up to three times in all, on attempts 0, 1
                    // and 2.
                    if (!Transient(err.Status) || attempt >= 2) throw err;
                    delay = RetryDelay(res, attempt);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A timeout is retried once after 1 s, and the second timeout is reported with
                    // a hint that depends on whether the provider is local.
                    if (attempt >= 1) throw new TimeoutException($"{d.Name} não respondeu em {timeout.TotalSeconds:0} s ({url}). {(d.NoKey ? "Confira se o servidor local está rodando." : "Verifique a internet, o proxy/VPN ou a URL base.")}");
                    delay = TimeSpan.FromSeconds(1);
                }
                catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
                {
                    // Same connection rule as SendWithRetry, but with only one retry.
                    if (d.NoKey || attempt >= 1) throw new HttpRequestException($"Não consegui conectar em {url}: {ex.Message}" + (d.NoKey ? $"\n\nAbra o {d.Name.Replace(" (local)", "")} e deixe o servidor rodando (no LM Studio: aba Developer → Start Server)." : ""), ex);
                    delay = TimeSpan.FromSeconds(1.5);
                }
                await Task.Delay(delay < TimeSpan.FromSeconds(6) ? delay : TimeSpan.FromSeconds(6), ct);
            }
        }

        /// <summary>
        /// These return null for a missing node, an object or an array, or a value that cannot be
        /// read as the requested type. This lets the ?? chains fall through to the next candidate
        /// field.
        /// </summary>
        static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        static int? Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

        // ─── StreamChat (API estável; delega ao formato de cada provedor) ───

        public static Task<ChatResult> StreamChat(string providerId, ChatRequest rq, CancellationToken ct)
        {
            var d = GetDef(providerId);
            // Rejected before any request is made; a provider with a key but no URL also ends
            // here.
            if (d.BaseUrl.Length == 0) throw new Exception($"Provedor \"{providerId}\" não configurado.");
            // Any kind other than "anthropic" is treated as OpenAI-compatible, custom providers
            // included.
            return d.Kind == "anthropic" ? StreamAnthropic(d, rq, ct) : StreamOpenAI(d, rq, ct);
        }

        /// <summary>
        /// Runs a tool-free turn and returns only its text.
        /// </summary>
        public static async Task<string> Complete(string providerId, ChatRequest rq, CancellationToken ct)
        {
            var sb = new StringBuilder();
            // Mutates the caller's request: tools are cleared and OnText is replaced, so any
            // earlier text callback on rq is lost.
            rq.Tools = [];
            rq.OnText = t => sb.Append(t);
            var r = await StreamChat(providerId, rq, ct);
            var content = r.Message["content"]?.GetValue<string>();
            // Prefers the final content of the result message and falls back to the text gathered
            // through OnText.
            return !string.IsNullOrEmpty(content) ? content : sb.ToString();
        }

        /// <summary>
        /// Also matches custom providers whose base URL points at a Google endpoint, not just the
        /// "google" catalog id.
        /// </summary>
        static bool IsGoogle(ProviderDef d) =>
            d.Id == "google" || d.BaseUrl.Contains("generativelanguage.googleapis.com", StringComparison.OrdinalIgnoreCase) ||
            d.BaseUrl.Contains("aiplatform.googleapis.com", StringComparison.OrdinalIgnoreCase);

        // Gemini 3 ou mais novo: a API exige a assinatura do turno nas chamadas de ferramenta.
        static bool StrictSignatures(string model)
        {
            var m = Regex.Match(model, @"gemini-(\d+)", RegexOptions.IgnoreCase);
            // "gemini-3-pro" gives 3 and returns true, and "gemini-2.5-flash" gives 2 and returns
            // false. A model name without "gemini-" followed by digits returns false.
            return m is { Success: true } && int.Parse(m.Groups[1].Value) >= 3;
        }

        // ─── OpenAI-compatível (streaming + tools). ───

        static JsonArray ToOpenAIMessages(ProviderDef d, string model, string system, List<JsonObject> messages)
        {
            // Marks where the current turn starts; messages after it belong to the ongoing tool
            // loop. With no user message the index is -1, so every message counts as current.
            var lastUser = messages.FindLastIndex(m => Str(m["role"]) == "user");
            bool google = IsGoogle(d);
            bool strict = google && StrictSignatures(model);
            // The system message is always first, even when the system text is empty.
            var outArr = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = system } };
            for (var i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                switch (Str(m["role"]))
                {
                    case "assistant":
                        {
                            var hasCalls = m["tool_calls"] is JsonArray ma && ma.Count > 0;
                            var o = new JsonObject { ["role"] = "assistant" };
                            var c = Str(m["content"]);
                            // An assistant message that only calls tools sends null content; one
                            // with neither text nor calls sends "".
                            o["content"] = string.IsNullOrEmpty(c) ? (hasCalls ? null : "") : c;
                            if (hasCalls)
                            {
                                // Cloned so that removing or adding extra_content never changes
                                // the stored history.
                                JsonArray calls = (JsonArray)m["tool_calls"].DeepClone();
                                bool stepFirst = true;
                                foreach (var call in calls.OfType<JsonObject>())
                                {
                                    if (!google)
                                    {
                                        // The Google-specific extra_content is stripped for every
                                        // other endpoint, so it is only sent where it came from.
                                        call.Remove("extra_content");
                                    }
                                    else if (strict && stepFirst && i > lastUser)
                                    {
                                        if (call["extra_content"]?["google"]?["thought_signature"] == null)
                                            call["extra_content"] = new JsonObject { ["google"] = new JsonObject { ["thought_signature"] = SkipSignature } };
                                    }
                                    // Only the first call of a message can receive the placeholder
                                    // signature.
                                    stepFirst = false;
                                }
                                o["tool_calls"] = calls;
                            }
                            // Reasoning is echoed back only for messages of the current turn and
                            // only for providers flagged PassReasoning in the catalog.
                            if (d.PassReasoning && i > lastUser)
                            {
                                var rc = Str(m["reasoning_content"]);
                                if (rc is { Length: > 0 }) o["reasoning_content"] = rc;
                            }
                            outArr.Add(o);
                            break;
                        }
                    case "tool":
                        outArr.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = Str(m["tool_call_id"]), ["content"] = Str(m["content"]) ?? "" });
                        break;
                    // A user message with attached images becomes a parts array: the text part
                    // first, then one data URL per image, with the MIME type defaulting to
                    // image/png.
                    case "user" when m["images"] is JsonArray imgs && imgs.Count > 0:
                        {
                            var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = Str(m["content"]) ?? "" } };
                            foreach (var x in imgs)
                                parts.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = $"data:{Str(x?["mime"]) ?? "image/png"};base64,{Str(x?["data"])}" } });
                            outArr.Add(new JsonObject { ["role"] = "user", ["content"] = parts });
                            break;
                        }
                    default:
                        // Covers user messages without images and any other role, passed through
                        // as plain text.
                        outArr.Add(new JsonObject { ["role"] = Str(m["role"]), ["content"] = Str(m["content"]) ?? "" });
                        break;
                }
            }
            return outArr;
        }

        static async Task<ChatResult> StreamOpenAI(ProviderDef d, ChatRequest rq, CancellationToken ct)
        {
            var body = new JsonObject
            {
                ["model"] = rq.Model,
                ["messages"] = ToOpenAIMessages(d, rq.Model, rq.System, rq.Messages),
                ["stream"] = true,
            };
            if (rq.Tools.Count > 0)
            {
                var tools = new JsonArray();
                foreach (var t in rq.Tools)
                    tools.Add(new JsonObject { ["type"] = "function", ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Parameters.DeepClone() } });
                body["tools"] = tools;
            }
            // The plain body is captured before stream_options and any reasoning field are added,
            // so it is ready as a fallback.
            var plain = body.ToJsonString();
            var withUsage = (JsonObject)body.DeepClone();
            withUsage["stream_options"] = new JsonObject { ["include_usage"] = true };

            if (rq.Effort != "default")
            {
                // The effort setting is sent only to openai models whose name starts with "o" and
                // a digit or with "gpt-5", to the "google" id, and to openrouter in its nested
                // form. Other providers get no effort field.
                if (d.Id == "openai" && Regex.IsMatch(rq.Model, @"^(o\d|gpt-5)")) withUsage["reasoning_effort"] = rq.Effort;
                else if (d.Id == "google") withUsage["reasoning_effort"] = rq.Effort;
                else if (d.Id == "openrouter") withUsage["reasoning"] = new JsonObject { ["effort"] = rq.Effort };
            }

            var url = d.BaseUrl + "/chat/completions";
            HttpResponseMessage res;
            // A 400 or 422 on the extended body triggers one more send with the plain body. Any
            // other failure, and any failure of that second send, propagates to the caller.
            try { res = await SendWithRetry(d, url, withUsage.ToJsonString(), ct, rq.OnRetry); }
            catch (ApiException e) when (e.Status == 400 || e.Status == 422) { res = await SendWithRetry(d, url, plain, ct, rq.OnRetry); }

            // State shared by the two local functions and the SSE callback below. It stays valid
            // only for this one call.
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            string finish = null;
            bool inThink = false;
            int inTok = 0, outTok = 0;
            var calls = new List<CallAcc>();
            var slotOf = new Dictionary<int, int>();
            var lead = new StringBuilder();
            bool leadDone = false;

            // Holds text back until at least 4 characters or a newline arrive, so a leading "[S]",
            // "[START]" or "[s]" marker can be stripped even when split across chunks. For
            // example, "[S" is held, then "] Hi" makes "[S] Hi", which matches "[S] " and emits
            // "Hi".
            void EmitText(string part)
            {
                if (!leadDone)
                {
                    lead.Append(part);
                    var s = lead.ToString();
                    if (s.Length < 4 && !s.Contains('\n')) return;
                    leadDone = true;
                    var sm = Regex.Match(s, @"^\s*\[(S|START|s)\]\s*");
                    part = sm.Success ? s[sm.Length..] : s;
                    if (part.Length == 0) return;
                }
                content.Append(part);
                rq.OnText?.Invoke(part);
            }

            // Splits inline think tags out of the text. "a<think>b</think>c" emits "a", routes "b"
            // to reasoning and emits "c". The inThink flag carries an open tag over to the next
            // chunk.
            void AppendContent(string s)
            {
                while (s.Length > 0)
                {
                    if (inThink)
                    {
                        var end = s.IndexOf("</think>", StringComparison.Ordinal);
                        if (end < 0) { reasoning.Append(s); rq.OnThinking?.Invoke(s); break; }
                        var part = s[..end];
                        reasoning.Append(part); rq.OnThinking?.Invoke(part);
                        s = s[(end + 8)..]; inThink = false;
                    }
                    else
                    {
                        var start = s.IndexOf("<think>", StringComparison.Ordinal);
                        if (start < 0) { EmitText(s); break; }
                        if (start > 0) EmitText(s[..start]);
                        s = s[(start + 7)..]; inThink = true;
                    }
                }
            }

            // The response is disposed once the stream ends or the callback throws.
            using (res) await ReadSse(res, (ev, data) =>
            {
                // The end sentinel carries no JSON, and chunks that fail to parse are skipped
                // rather than ending the stream.
                if (data == "[DONE]") return;
                JsonNode p;
                try { p = JsonNode.Parse(data); } catch { return; }
                if (p == null) return;
                // An error object in the stream aborts the whole turn with the provider's message.
                if (p["error"] is { } errNode) throw new Exception(Str(errNode["message"]) ?? errNode.ToJsonString());
                // Read before the choices check, because with include_usage the usage often
                // arrives in a final chunk whose choices array is empty.
                if (p["usage"] is JsonObject u) { inTok = Int(u["prompt_tokens"]) ?? inTok; outTok = Int(u["completion_tokens"]) ?? outTok; }
                if (p["choices"] is not JsonArray ch || ch.Count == 0 || ch[0] is not JsonObject c0) return;
                if (c0["delta"] is JsonObject delta)
                {
                    // Providers name the reasoning delta either reasoning_content or reasoning;
                    // both are routed to OnThinking.
                    var r = Str(delta["reasoning_content"]) ?? Str(delta["reasoning"]);
                    if (!string.IsNullOrEmpty(r)) { reasoning.Append(r); rq.OnThinking?.Invoke(r); }
                    var c = Str(delta["content"]);
                    if (!string.IsNullOrEmpty(c)) AppendContent(c);
                    if (delta["tool_calls"] is JsonArray tcs)
                    {
                        foreach (var tc in tcs)
                        {
                            if (tc is not JsonObject to) continue;
                            // A missing index counts as 0, and the list is padded with nulls so
                            // the index is always a valid position.
                            var at = Int(to["index"]) ?? 0;
                            var tid = Str(to["id"]);
                            while (calls.Count <= at) calls.Add(null);
                            // Some providers reuse index 0 for every parallel call and tell them
                            // apart only by id. A delta with a known id goes to that call; a new
                            // id at an occupied index opens a new slot at the end rather than
                            // merging two calls' arguments; a delta with no id goes to the last
                            // call opened from its index.
                            var idx = string.IsNullOrEmpty(tid) ? slotOf.GetValueOrDefault(at, at) : calls.FindIndex(k => k?.Id == tid);
                            if (idx < 0) { idx = at; if (calls[idx] != null && calls[idx].Id.Length > 0) { idx = calls.Count; calls.Add(null); } }
                            slotOf[at] = idx;
                            var acc = calls[idx] ?? (calls[idx] = new CallAcc { Id = tid ?? "" });
                            // A call opened without an id takes the first id that arrives later.
                            if (!string.IsNullOrEmpty(tid) && acc.Id.Length == 0) acc.Id = tid;
                            // Each delta that carries extra_content replaces the earlier one; the
                            // last copy is kept.
                            if (to["extra_content"] is JsonObject extra) acc.Extra = extra.DeepClone();
                            if (to["function"] is JsonObject fn)
                            {
                                var name = Str(fn["name"]);
                                if (name is { Length: > 0 }) acc.Name.Append(name);
                                var args = Str(fn["arguments"]);
                                if (args is { Length: > 0 }) acc.Args.Append(args);
                            }
                        }
                    }
                }
                // The last non-empty finish_reason seen wins.
                var fr = Str(c0["finish_reason"]);
                if (fr is { Length: > 0 }) finish = fr;
            }, ct);

            // A reply shorter than 4 characters with no newline never leaves the holding buffer
            // inside EmitText, so it is flushed here after the stream ends, with the same marker
            // stripped.
            if (!leadDone && lead.Length > 0)
            {
                leadDone = true;
                var s = Regex.Replace(lead.ToString(), @"^\s*\[(S|START|s)\]\s*", "");
                if (s.Length > 0) { content.Append(s); rq.OnText?.Invoke(s); }
            }

            // The result is shaped for history: content is always a string, even an empty one.
            var msg = new JsonObject { ["role"] = "assistant", ["content"] = content.ToString() };
            var tcArr = new JsonArray();
            int k = 0;
            foreach (var acc in calls)
            {
                if (acc == null) continue;
                // A call that never received an id gets a synthesized "call_<ticks in hex>_<k>",
                // so tool results can still be matched to it. Empty arguments become "{}".
                var call = new JsonObject { ["id"] = acc.Id.Length > 0 ? acc.Id : $"call_{DateTime.UtcNow.Ticks:x}_{k}", ["type"] = "function", ["function"] = new JsonObject { ["name"] = acc.Name.ToString(), ["arguments"] = acc.Args.Length > 0 ? acc.Args.ToString() : "{}" } };
                if (acc.Extra != null) call["extra_content"] = acc.Extra;
                tcArr.Add(call);
                k++;
            }
            if (tcArr.Count > 0) msg["tool_calls"] = tcArr;
            if (reasoning.Length > 0) msg["reasoning_content"] = reasoning.ToString();
            return new(msg, inTok, outTok, finish);
        }

        /// <summary>
        /// Accumulates one streamed tool call; name and arguments arrive as fragments appended in
        /// order.
        /// </summary>
        sealed class CallAcc { public string Id = ""; public StringBuilder Name = new(), Args = new(); public JsonNode Extra; }

        // ─── Anthropic (Messages API + streaming). ───

        static JsonArray ToAnthropicMessages(List<JsonObject> messages)
        {
            // Same turn boundary as in ToOpenAIMessages: only assistant messages after it reuse
            // their stored raw blocks.
            var lastUser = messages.FindLastIndex(m => Str(m["role"]) == "user");
            var outArr = new JsonArray();
            // Consecutive messages with the same role are merged into one content array. Several
            // tool results in a row become one user message, and a following user message joins
            // them too.
            void Push(string role, IEnumerable<JsonNode> blocks)
            {
                var list = blocks.ToList();
                if (list.Count == 0) return;
                if (outArr.Count > 0 && outArr[^1] is JsonObject last && Str(last["role"]) == role)
                {
                    var c = (JsonArray)last["content"]; foreach (var b in list) c.Add(b);
                }
                else outArr.Add(new JsonObject { ["role"] = role, ["content"] = new JsonArray(list.ToArray()) });
            }

            for (var i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                switch (Str(m["role"]))
                {
                    case "user":
                        {
                            var blocks = new List<JsonNode>();
                            if (m["images"] is not JsonArray imgs) imgs = new JsonArray();
                            foreach (var x in imgs)
                                blocks.Add(new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = Str(x?["mime"]) ?? "image/png", ["data"] = Str(x?["data"]) } });
                            // An empty user text is replaced by a placeholder so no text block is
                            // ever empty; the assistant and tool cases below do the same.
                            blocks.Add(new JsonObject { ["type"] = "text", ["text"] = Str(m["content"]) is { Length: > 0 } t ? t : "(vazio)" });
                            Push("user", blocks);
                            break;
                        }
                    case "assistant":
                        {
                            // Raw blocks keep thinking blocks and their signatures exactly as
                            // received. Older turns are rebuilt from plain text and tool calls
                            // instead.
                            if (m["raw_blocks"] is JsonArray raw && i > lastUser)
                            {
                                Push("assistant", raw.Select(b => b.DeepClone()));
                                break;
                            }
                            var blocks = new List<JsonNode>();
                            var content = Str(m["content"]);
                            if (content is { Length: > 0 }) blocks.Add(new JsonObject { ["type"] = "text", ["text"] = content });
                            if (m["tool_calls"] is JsonArray tcs)
                                foreach (var call in tcs)
                                {
                                    JsonNode input = null;
                                    // Arguments that fail to parse become an empty object instead
                                    // of failing the request.
                                    try { input = JsonNode.Parse(Str(call?["function"]?["arguments"]) ?? "{}"); } catch { }
                                    blocks.Add(new JsonObject { ["type"] = "tool_use", ["id"] = Str(call?["id"]), ["name"] = Str(call?["function"]?["name"]), ["input"] = input ?? new JsonObject() });
                                }
                            if (blocks.Count == 0) blocks.Add(new JsonObject { ["type"] = "text", ["text"] = "(sem resposta)" });
                            Push("assistant", blocks);
                            break;
                        }
                    case "tool":
                        Push("user", [new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = Str(m["tool_call_id"]), ["content"] = Str(m["content"]) is { Length: > 0 } output ? output : "(sem saída)" }]);
                        break;
                }
            }
            return outArr;
        }

        static async Task<ChatResult> StreamAnthropic(ProviderDef d, ChatRequest rq, CancellationToken ct)
        {
            // The system prompt is sent as a single text block marked with ephemeral
            // cache_control, and max_tokens is fixed at 16384.
            var body = new JsonObject
            {
                ["model"] = rq.Model,
                ["max_tokens"] = 16384,
                ["system"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = rq.System, ["cache_control"] = new JsonObject { ["type"] = "ephemeral" } }),
                ["messages"] = ToAnthropicMessages(rq.Messages),
                ["stream"] = true,
            };
            if (rq.Tools.Count > 0)
            {
                var tools = new JsonArray();
                foreach (var t in rq.Tools) tools.Add(new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["input_schema"] = t.Parameters.DeepClone() });
                body["tools"] = tools;
            }
            var plain = body.ToJsonString();
            string withThinking = plain;
            if (rq.Effort != "default")
            {
                // "low" gives 2048 thinking tokens and "high" gives 12000. Any other non-default
                // value, such as "medium", gives 6000.
                int budget = rq.Effort == "low" ? 2048 : rq.Effort == "high" ? 12000 : 6000;
                var t = (JsonObject)body.DeepClone();
                t["thinking"] = new JsonObject { ["type"] = "enabled", ["budget_tokens"] = budget };
                withThinking = t.ToJsonString();
            }
            var url = d.BaseUrl + "/v1/messages";
            HttpResponseMessage res = null;
            int fallback = 0;
            try { res = await SendWithRetry(d, url, withThinking, ct, rq.OnRetry); }
            catch (ApiException e) when (e.Status == 400 && withThinking != plain) { fallback = 1; }
            if (fallback == 1) res = await SendWithRetry(d, url, plain, ct, rq.OnRetry);
            var blocks = new SortedDictionary<int, ContentBlock>();
            int inTok = 0, outTok = 0;
            string finish = null;

            using (res) await ReadSse(res, (ev, data) =>
            {
                JsonNode p;
                try { p = JsonNode.Parse(data); } catch { return; }
                if (p == null) return;
                // The type inside the data is preferred, and the SSE event name is used when data
                // has no type.
                var type = Str(p["type"]) ?? ev;
                switch (type)
                {
                    case "message_start":
                        // The input count adds fresh, cache-read and cache-created tokens: 100 +
                        // 2000 + 0 gives 2100.
                        if (p["message"]?["usage"] is JsonObject mu) inTok = (Int(mu["input_tokens"]) ?? 0) + (Int(mu["cache_read_input_tokens"]) ?? 0) + (Int(mu["cache_creation_input_tokens"]) ?? 0);
                        break;
                    case "content_block_start":
                        {
                            var idx = Int(p["index"]) ?? 0;
                            var cb = p["content_block"] as JsonObject;
                            // Data is kept only for redacted_thinking blocks, which are returned
                            // unchanged in raw_blocks.
                            var blk = new ContentBlock { Type = Str(cb?["type"]) ?? "", Id = Str(cb?["id"]) ?? "", Name = Str(cb?["name"]) ?? "", Data = Str(cb?["data"]) };
                            var text = Str(cb?["text"]); if (text != null) blk.Text.Append(text);
                            var th = Str(cb?["thinking"]); if (th != null) blk.Thinking.Append(th);
                            blocks[idx] = blk;
                        }
                        break;
                    case "content_block_delta":
                        // Deltas for an index that never had a content_block_start are ignored.
                        if (!blocks.TryGetValue(Int(p["index"]) ?? 0, out var block)) break;
                        var delta = p["delta"] as JsonObject;
                        switch (Str(delta?["type"]))
                        {
                            case "text_delta":
                                {
                                    var t = Str(delta["text"]) ?? ""; block.Text.Append(t); rq.OnText?.Invoke(t);
                                    break;
                                }
                            case "thinking_delta": { var t = Str(delta["thinking"]) ?? ""; block.Thinking.Append(t); rq.OnThinking?.Invoke(t); break; }
                            case "signature_delta": block.Sig.Append(Str(delta["signature"])); break;
                            // Tool input arrives as JSON fragments and is parsed only once the
                            // stream has ended.
                            case "input_json_delta": block.Json.Append(Str(delta["partial_json"])); break;
                        }
                        break;
                    case "message_delta":
                        var sr = Str(p["delta"]?["stop_reason"]);
                        if (sr != null) finish = sr;
                        // Each message_delta overwrites the count, so the last reported output
                        // total is used.
                        if (Int(p["usage"]?["output_tokens"]) is { } ot) outTok = ot;
                        break;
                    // A streamed error event aborts the turn with the provider's message.
                    case "error": throw new Exception(Str(p["error"]?["message"]) ?? "Erro de streaming da Anthropic");
                }
            }, ct);

            var content = new JsonArray();
            var sb = new StringBuilder();
            var rsb = new StringBuilder();
            var tcArr = new JsonArray();
            // SortedDictionary gives the blocks in index order, whatever order their events
            // arrived in.
            foreach (var block in blocks.Values)
            {
                switch (block.Type)
                {
                    case "text":
                        if (block.Text.Length > 0) content.Add(new JsonObject { ["type"] = "text", ["text"] = block.Text.ToString() });
                        sb.Append(block.Text);
                        break;
                    case "thinking":
                        // Thinking is stored with its signature so the block can be replayed later
                        // through raw_blocks.
                        content.Add(new JsonObject { ["type"] = "thinking", ["thinking"] = block.Thinking.ToString(), ["signature"] = block.Sig.ToString() });
                        rsb.Append(block.Thinking);
                        break;
                    case "redacted_thinking":
                        content.Add(new JsonObject { ["type"] = "redacted_thinking", ["data"] = block.Data });
                        break;
                    case "tool_use":
                        JsonNode input = null;
                        // An empty or unparsable tool input becomes an empty object.
                        try { input = block.Json.Length > 0 ? JsonNode.Parse(block.Json.ToString()) : null; } catch { }
                        input ??= new JsonObject();
                        content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = block.Id, ["name"] = block.Name, ["input"] = input.DeepClone() });
                        // Mirrors each tool_use block as an OpenAI-style tool call so the rest of
                        // the program sees one shape; the arguments are the input as a JSON
                        // string.
                        tcArr.Add(new JsonObject { ["id"] = block.Id, ["type"] = "function", ["function"] = new JsonObject { ["name"] = block.Name, ["arguments"] = input.ToJsonString() } });
                        break;
                }
            }
            // content holds only the joined text blocks, while raw_blocks keeps every block for
            // ToAnthropicMessages.
            var msg = new JsonObject { ["role"] = "assistant", ["content"] = sb.ToString(), ["raw_blocks"] = content };
            if (tcArr.Count > 0) msg["tool_calls"] = tcArr;
            if (rsb.Length > 0) msg["reasoning_content"] = rsb.ToString();
            // "tool_use" is reported as "tool_calls" so callers test a single finish value for
            // both formats. Any other stop reason passes through unchanged.
            return new(msg, inTok, outTok, finish == "tool_use" ? "tool_calls" : finish);
        }

        /// <summary>
        /// One streamed content block keyed by its index. Which builders fill up depends on Type:
        /// text, thinking with its signature, or tool input JSON.
        /// </summary>
        sealed class ContentBlock { public string Type = "", Id = "", Name = ""; public StringBuilder Text = new(), Thinking = new(), Sig = new(), Json = new(); public string Data; }
    }
}
