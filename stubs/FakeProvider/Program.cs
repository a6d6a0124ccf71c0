// Stand-in for an AI provider, for the tests and for trying Solsavik without one. On 127.0.0.1 it serves
// the OpenAI-style API (GET /v1/models, streaming POST /v1/chat/completions, POST /v1/audio/transcriptions)
// and the Anthropic one (GET /v1/models with an anthropic-version header, streaming POST /v1/messages).
// Its answers come from each request: it echoes the last user message ("Você disse: ..."); each line
// "ferramenta: NAME {json}" in that message becomes a tool call instead; after tool results it repeats
// what they said. Tokens are about chars/4. A transcription tells the length of the WAV it received.
// Usage: FakeProvider [port]; the default 11434 is the catalog's address for "Ollama (local)".
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Serves each accepted request on its own task, and Fake.Serve reads the whole body before routing
// on method plus path.
var port = args.Length > 0 ? int.Parse(args[0]) : 11434;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/"); // the catalog's URL names the host "localhost"
listener.Start();
Console.WriteLine($"FakeProvider ouvindo em http://127.0.0.1:{port}/v1");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Fake.Serve(ctx));
}

static class Fake
{
    /// <summary>
    /// The model list is fixed, whereas the real services list the models available to the caller's
    /// account.
    /// </summary>
    static readonly (string Id, int Ctx)[] Models = [("fake-eco", 8192), ("llama-fake", 32768), ("whisper-large-v3", 448)];

    public static async Task Serve(HttpListenerContext ctx)
    {
        var (req, res) = (ctx.Request, ctx.Response);
        try
        {
            using var ms = new MemoryStream();
            await req.InputStream.CopyToAsync(ms);
            var body = ms.ToArray();
            switch (req.HttpMethod + " " + req.Url!.AbsolutePath)
            {
                case "GET /v1/models": await Send(res, 200, "application/json", ModelList(req.Headers["anthropic-version"] != null)); break;
                case "POST /v1/chat/completions": await Sse(res, OpenAIChat(Json(body)).ToList()); break;
                case "POST /v1/messages": await Sse(res, AnthropicChat(Json(body)).ToList()); break;
                case "POST /v1/audio/transcriptions": await Transcribe(res, Form(body, req.ContentType ?? "")); break;
                // Other GETs get a page, as a web server's home page would (a base URL without /v1 lands here).
                case var r when r.StartsWith("GET "): await Send(res, 200, "text/html", "<html><body>FakeProvider</body></html>"); break;
                default: await Send(res, 404, "application/json", Error($"Não existe {req.HttpMethod} {req.Url.AbsolutePath}")); break;
            }
        }
        catch (Exception e) { try { await Send(res, 500, "application/json", Error(e.Message)); } catch { } }
        finally { res.Close(); }
    }

    static JsonObject Json(byte[] body) => JsonNode.Parse(Encoding.UTF8.GetString(body))!.AsObject();
    static string Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();
    /// <summary>
    /// This is a rough estimate, not a tokenizer count as the real APIs report: a 10-character
    /// string gives 10 / 4 = 2, and anything under 8 characters gives the minimum of 1.
    /// </summary>
    static int Tokens(string s) => Math.Max(1, s.Length / 4);
    static IEnumerable<string> Pieces(string s) => Regex.Split(s, "(?<= )").Where(p => p.Length > 0);

    // Text of a content that is a string or a list of parts/blocks.
    static string Text(JsonNode? n) => n is JsonArray a
        ? string.Join("\n", a.Select(p => p is JsonValue ? (string?)p : (string?)p?["type"] == "text" ? (string?)p["text"] : null).Where(t => t != null))
        : n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    // The reply: what the tool results said, else the calls asked for on "ferramenta:" lines, else an echo.
    static (string Text, List<(string Name, string Args)> Calls) Answer(string user, List<string> toolResults)
    {
        var calls = new List<(string, string)>();
        if (toolResults.Count > 0) return ("A ferramenta disse: " + string.Join("\n", toolResults), calls);
        foreach (Match m in Regex.Matches(user, @"^ferramenta:\s*(\S+)[ \t]*(.*?)\s*$", RegexOptions.Multiline))
            calls.Add((m.Groups[1].Value, m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : "{}"));
        return (calls.Count > 0 ? "" : "Você disse: " + user, calls);
    }

    static string ModelList(bool anthropic) => new JsonObject
    {
        ["object"] = "list",
        ["has_more"] = false,
        ["data"] = new JsonArray(Models.Select(m => (JsonNode)(anthropic
            ? new JsonObject { ["type"] = "model", ["id"] = m.Id, ["display_name"] = m.Id, ["created_at"] = "2025-01-01T00:00:00Z" }
            : new JsonObject { ["id"] = m.Id, ["object"] = "model", ["owned_by"] = "fakeprovider", ["context_length"] = m.Ctx })).ToArray()),
    }.ToJsonString();

    static IEnumerable<string> OpenAIChat(JsonObject rq)
    {
        var msgs = rq["messages"]!.AsArray().Select(m => m!).ToList();
        var results = msgs.AsEnumerable().Reverse().TakeWhile(m => (string?)m["role"] == "tool").Select(m => Text(m["content"])).Reverse().ToList();
        var (text, calls) = Answer(Text(msgs[^1]["content"]), results);
        var model = (string?)rq["model"];
        string Data(JsonObject o) => $"data: {o.ToJsonString()}\n\n";
        JsonObject Chunk(JsonObject delta, string? finish = null) => new()
        {
            ["id"] = "chatcmpl-fake", ["object"] = "chat.completion.chunk", ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
        };
        yield return Data(Chunk(new() { ["role"] = "assistant", ["content"] = "" }));
        foreach (var p in Pieces(text)) yield return Data(Chunk(new() { ["content"] = p }));
        for (var i = 0; i < calls.Count; i++)
        {
            var fn = new JsonObject { ["name"] = calls[i].Name, ["arguments"] = "" };
            // Call ids are the fixed pattern call_fake_0, call_fake_1 and so on, which repeat in
            // every response, unlike the real API's generated ids.
            yield return Data(Chunk(new() { ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = i, ["id"] = $"call_fake_{i}", ["type"] = "function", ["function"] = fn }) }));
            foreach (var p in Pieces(calls[i].Args))
                yield return Data(Chunk(new() { ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = i, ["function"] = new JsonObject { ["arguments"] = p } }) }));
        }
        yield return Data(Chunk(new(), calls.Count > 0 ? "tool_calls" : "stop"));
        if ((bool?)rq["stream_options"]?["include_usage"] == true)
        {
            int inTok = Tokens(rq["messages"]!.ToJsonString()), outTok = Tokens(text + string.Concat(calls.Select(c => c.Name + c.Args)));
            yield return Data(new() { ["id"] = "chatcmpl-fake", ["object"] = "chat.completion.chunk", ["model"] = model, ["choices"] = new JsonArray(),
                ["usage"] = new JsonObject { ["prompt_tokens"] = inTok, ["completion_tokens"] = outTok, ["total_tokens"] = inTok + outTok } });
        }
        yield return "data: [DONE]\n\n";
    }

    static IEnumerable<string> AnthropicChat(JsonObject rq)
    {
        var last = rq["messages"]!.AsArray()[^1]!;
        var blocks = last["content"] as JsonArray ?? new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Text(last["content"]) });
        var results = blocks.Where(b => (string?)b?["type"] == "tool_result").Select(b => Text(b!["content"])).ToList();
        var (text, calls) = Answer(Text(blocks), results);
        string Ev(string type, JsonObject o) { o["type"] = type; return $"event: {type}\ndata: {o.ToJsonString()}\n\n"; }
        yield return Ev("message_start", new() { ["message"] = new JsonObject { ["id"] = "msg_fake", ["type"] = "message", ["role"] = "assistant", ["model"] = (string?)rq["model"],
            ["content"] = new JsonArray(), ["usage"] = new JsonObject { ["input_tokens"] = Tokens(rq["system"]?.ToJsonString() + rq["messages"]!.ToJsonString()), ["output_tokens"] = 1 } } });
        var idx = 0;
        if (text.Length > 0)
        {
            yield return Ev("content_block_start", new() { ["index"] = idx, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
            foreach (var p in Pieces(text)) yield return Ev("content_block_delta", new() { ["index"] = idx, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = p } });
            yield return Ev("content_block_stop", new() { ["index"] = idx++ });
        }
        for (var i = 0; i < calls.Count; i++)
        {
            yield return Ev("content_block_start", new() { ["index"] = idx, ["content_block"] = new JsonObject { ["type"] = "tool_use", ["id"] = $"toolu_fake_{i}", ["name"] = calls[i].Name, ["input"] = new JsonObject() } });
            foreach (var p in Pieces(calls[i].Args)) yield return Ev("content_block_delta", new() { ["index"] = idx, ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = p } });
            yield return Ev("content_block_stop", new() { ["index"] = idx++ });
        }
        yield return Ev("message_delta", new() { ["delta"] = new JsonObject { ["stop_reason"] = calls.Count > 0 ? "tool_use" : "end_turn", ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = Tokens(text + string.Concat(calls.Select(c => c.Name + c.Args))) } });
        yield return Ev("message_stop", new());
    }

    /// <summary>
    /// The events are all generated before the first byte is written, then sent with one flush
    /// each. A real server instead streams them as it produces them.
    /// </summary>
    static async Task Sse(HttpListenerResponse res, List<string> events)
    {
        res.ContentType = "text/event-stream";
        res.SendChunked = true;
        foreach (var e in events) { await res.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(e)); await res.OutputStream.FlushAsync(); }
    }

    static async Task Send(HttpListenerResponse res, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = status;
        res.ContentType = type + "; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
    }

    // multipart/form-data fields by name; values stay Latin-1 strings, one char per byte.
    static Dictionary<string, string> Form(byte[] body, string contentType)
    {
        var form = new Dictionary<string, string>();
        var boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
        foreach (var part in Encoding.Latin1.GetString(body).Split(boundary))
        {
            var cut = part.IndexOf("\r\n\r\n");
            if (cut < 0) continue;
            form[Regex.Match(part[..cut], "\\bname=\"?([^\";\r]+)").Groups[1].Value] = part[(cut + 4)..^2]; // less the CRLF before the boundary
        }
        return form;
    }

    // Knows only the Whisper models it lists; others get the 404 a real server gives.
    static async Task Transcribe(HttpListenerResponse res, Dictionary<string, string> form)
    {
        var model = form.GetValueOrDefault("model", "");
        if (!model.StartsWith("whisper") || !Models.Any(m => m.Id == model)) { await Send(res, 404, "application/json", Error($"The model `{model}` does not exist")); return; }
        var wav = Encoding.Latin1.GetBytes(form.GetValueOrDefault("file", ""));
        int byteRate = 0, size = 0;
        // RIFF chunks after the 12-byte header: "fmt " holds the byte rate, "data" the samples.
        for (var p = 12; p + 8 <= wav.Length; p += 8 + BitConverter.ToInt32(wav, p + 4))
        {
            var id = Encoding.ASCII.GetString(wav, p, 4);
            if (id == "fmt " && p + 20 <= wav.Length) byteRate = BitConverter.ToInt32(wav, p + 16);
            if (id == "data") { size = Math.Min(BitConverter.ToInt32(wav, p + 4), wav.Length - p - 8); break; }
        }
        var secs = byteRate > 0 ? (double)size / byteRate : 0;
        await Send(res, 200, "application/json", new JsonObject { ["text"] = $"Áudio de {secs.ToString("0.0#", CultureInfo.InvariantCulture)} s ({model})" }.ToJsonString());
    }
}
