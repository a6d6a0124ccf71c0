using System.Net.Http;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>
/// Transcrição de voz: aqui fica a parte de transcrever para texto — `Speech.Transcribe`.
/// Transcreve com Whisper (Groq ou OpenAI), sem precisar instalar NADA.
/// </summary>
public static class Speech
{
    public const string HowToEnable = "Para usar o microfone, conecte a **Groq** (gratuita) ou a **OpenAI** em Provedores — a transcrição usa Whisper.";

    static readonly (string id, string[] models)[] Candidates = [("groq", ["whisper-large-v3-turbo", "whisper-large-v3"]), ("openai", ["gpt-4o-mini-transcribe", "whisper-1"])];

    public static string? AvailableProvider() => Candidates.Select(c => c.id).FirstOrDefault(Providers.IsConfigured);

    /// <summary>
    /// Providers are tried in Candidates order; only the first configured one is used, and its
    /// models are tried in listed order.
    /// </summary>
    public static async Task<string> Transcribe(byte[] wav, CancellationToken ct)
    {
        // Throws the setup hint with the bold markers stripped when neither provider is
        // configured.
        var provider = AvailableProvider() ?? throw new InvalidOperationException(HowToEnable.Replace("**", ""));
        var def = Providers.GetDef(provider);
        var models = Candidates.First(c => c.id == provider).models;
        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        ApiException? last = null;
        foreach (var model in models)
        {
            using var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(wav);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
            form.Add(fileContent, "file", "audio.wav");
            form.Add(new StringContent(model), "model");
            // Only a two-letter culture code is sent as the language hint; otherwise the service
            // detects it.
            if (lang.Length == 2) form.Add(new StringContent(lang), "language");
            using var req = new HttpRequestMessage(HttpMethod.Post, def.BaseUrl + "/audio/transcriptions") { Content = form };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + def.ApiKey);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 90-second limit is linked to the caller's token, so either one cancels the
            // request.
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            using var res = await Providers.Http.SendAsync(req, timeout.Token);
            var text = await res.Content.ReadAsStringAsync(timeout.Token);
            if (res.IsSuccessStatusCode)
                return JsonNode.Parse(text)?["text"]?.ToString().Trim() ?? "";
            last = Providers.HttpError(res.StatusCode, text);
            // A 400 or 404 moves on to the next model; any other error stops the loop and is
            // thrown.
            if (last.Status is 400 or 404) continue; // pode ser o nome do modelo — tenta o próximo
            break;
        }
        // The generic exception is only reached if the model list is empty.
        throw last ?? new Exception("Falha na transcrição.");
    }
}
