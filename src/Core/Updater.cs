using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>Verifica, baixa e instala versões do Solsavik direto dos releases públicos.</summary>
public static class Updater
{
    public const string Repo = "alneNia/solsavik-updates";

    // Chave pública ECDSA P-256 que assina os instaladores publicados. Instalador assinado
    // por outra chave não é instalado.
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/yQEuA2q2Wb6km7Ew44JXL2fdbW+\n" +
        "gWn2W6qcmjSlluABw5djrFFxBYJjN/z32qZtXem+ZpfOvvm8w+RxTajNkA==\n" +
        "-----END PUBLIC KEY-----";

    private static readonly HttpClient Http = CreateHttp();

    /// <summary>Release mais novo encontrado na última checagem bem-sucedida; null = Solsavik em dia.</summary>
    public static Release? Available { get; private set; }
    public static DateTime? LastCheck { get; private set; }
    public static string? LastError { get; private set; }
    /// <summary>Avisa a UI quando o resultado da checagem muda.</summary>
    public static event Action? Changed;

    private static HttpClient CreateHttp()
    {
        // Ten minutes because the same client downloads whole installers, not just the small feed
        // query.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // Builds the User-Agent from Current, e.g. "Solsavik-Updater/1.2.3".
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Solsavik-Updater/" + Current);
        return c;
    }

    /// <summary>Versão atual do Solsavik, normalizada (major.minor.build) pra casar com a tag do release.</summary>
    public static Version Current
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    /// <summary>Instalado = tem o desinstalador do Inno ao lado do executável.</summary>
    public static bool IsInstalled => File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>Self-contained = tem hostfxr.dll ao lado do executável.</summary>
    private static bool IsSelfContained => File.Exists(Path.Combine(AppContext.BaseDirectory, "hostfxr.dll"));

    public sealed record Release(Version Version, string Notes, string AssetUrl, string AssetName, long Size, string SigUrl);

    /// <summary>Consulta o release mais recente. O Available só é preenchido se for MAIS NOVO que este;
    /// erro de rede fica registrado em LastError.</summary>
    public static async Task<Release?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var json = JsonNode.Parse(await Http.GetStringAsync($"https://api.github.com/repos/{Repo}/releases/latest", ct))
                       as JsonObject ?? throw new Exception("resposta inválida");
            var tag = (json["tag_name"]?.ToString() ?? "").TrimStart('v', 'V');
            if (!Version.TryParse(tag, out var v)) throw new Exception("versão inválida: " + tag);
            // Same normalization as Current: a tag "1.2" becomes 1.2.0, so it equals a local 1.2.0
            // instead of sorting below it.
            v = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));

            Release? found = null;
            // An equal or older tag leaves found null, so Available is cleared on a successful
            // check.
            if (v > Current)
            {
                // Só aceita o instalador que bate com a forma do install (offline = self-contained).
                var wantOffline = IsSelfContained;
                // A release without "assets" yields an empty list, so asset stays null and no
                // update is offered.
                var assets = (json["assets"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                var asset = assets.Where(a => a["name"]?.ToString().EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
                                  .FirstOrDefault(a => a["name"]!.ToString().Contains("-offline", StringComparison.OrdinalIgnoreCase) == wantOffline);
                var sig = asset == null ? null : assets.FirstOrDefault(a => string.Equals(a["name"]?.ToString(),
                    asset["name"]!.ToString() + ".sig", StringComparison.OrdinalIgnoreCase));
                // Instalador sem o .sig ao lado não é instalado automaticamente.
                if (asset != null && sig == null)
                    throw new Exception($"a versão {v} não tem assinatura; por segurança ela não será instalada automaticamente");
                // A matching installer with its signature beside it becomes the offer; with no
                // matching installer found stays null.
                if (asset != null)
                    found = new Release(v,
                        (json["body"]?.ToString() ?? "").Trim(),
                        asset["browser_download_url"]!.ToString(),
                        asset["name"]!.ToString(),
                        asset["size"]?.GetValue<long>() ?? 0,
                        sig!["browser_download_url"]!.ToString());
            }
            // Only a completed check reaches here, so LastError is cleared and Available replaced
            // together.
            LastError = null;
            LastCheck = DateTime.Now;
            Available = found;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // On failure Available keeps the result of the previous successful check; only the
            // error and time change.
            LastError = e is HttpRequestException ? "sem conexão com o GitHub" : e.Message;
            LastCheck = DateTime.Now;
            Log.Write("atualização: não deu para verificar (" + e.Message + ")");
        }
        Changed?.Invoke();
        // Changed fires after both success and failure, so the UI also sees new LastError values.
        return Available;
    }

    /// <summary>Baixa o instalador pra %TEMP% reportando progresso (bytes feitos, total — total pode ser 0 se o CDN não mandar).</summary>
    public static async Task<string> DownloadAsync(Release r, IProgress<(long done, long total)> progress, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Solsavik-Update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, r.AssetName);
        // ResponseHeadersRead lets the body stream in chunks so progress can be reported before
        // the download ends.
        using var res = await Http.GetAsync(r.AssetUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // Falls back to the feed's size when the server sends no Content-Length; both can be 0.
        var total = res.Content.Headers.ContentLength ?? r.Size;
        await using (var src = await res.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(path))
        {
            var buf = new byte[80 * 1024];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                progress.Report((done, total));
            }
        }
        // A size of 0 from the feed skips this check; the signature check below still runs.
        if (r.Size > 0 && new FileInfo(path).Length != r.Size) throw new Exception("o download veio incompleto");

        // Antes de qualquer UAC/instalador: o .sig sobe no mesmo release e tem que assinar o .exe
        // com a chave daqui de dentro. Falhou (ou veio adulterado) → apaga e erra seco.
        var sigB64 = (await Http.GetStringAsync(r.SigUrl, ct)).Trim();
        // Runs after the file is closed, since the using block above ends before this point.
        if (!VerifySignature(path, sigB64))
        {
            // Delete failures are ignored so the signature error is what the caller sees.
            try { File.Delete(path); } catch { }
            Log.Write("atualização: assinatura inválida em " + r.AssetName + " — instalador descartado");
            throw new Exception("a assinatura do instalador não confere. Por segurança ele foi descartado e nada foi instalado");
        }
        return path;
    }

    // Assinatura destacada: ECDSA P-256 / SHA-256 em Base64 sobre os bytes do instalador.
    // Base64 inválido ou chave/assinatura que não confere = falso.
    public static bool VerifySignature(string file, string sigBase64)
    {
        try
        {
            // A malformed signature text throws FormatException here and ends as false.
            var sig = Convert.FromBase64String(sigBase64);
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            using var fs = File.OpenRead(file);
            return ecdsa.VerifyData(fs, sig, System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>Dispara o instalador e o chamador sai do app: /VERYSILENT = sem telas, /CLOSEAPPLICATIONS fecha
    /// o Solsavik, /RELAUNCH reabre depois. Install dentro de %LOCALAPPDATA% = per-user (/CURRENTUSER).</summary>
    public static void RunInstaller(string setupPath)
    {
        // Compared by text prefix, case-insensitive, with the local app data folder path.
        var perUser = AppContext.BaseDirectory.StartsWith(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase);
        var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1 "
                   + (perUser ? "/CURRENTUSER" : "/ALLUSERS");
        // UseShellExecute lets the installer's own elevation prompt appear when it needs one.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPath, args) { UseShellExecute = true });
    }
}
