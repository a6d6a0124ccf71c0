/*
 * Loads the settings and the provider and MCP server entries from config.json on the first access
 * to Current. Null collections and strings are filled in and settings are validated, so callers
 * need no null checks. Stored keys are decrypted on load, so the in-memory objects hold plain
 * keys. Save encrypts them only in the serialized copy it writes, under a lock, to a .tmp file
 * that then replaces the config.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Solsavik.Core;

/// <summary>
/// Configuração do programa em ~/.solsavik/config.json: preferências, provedores e servidores MCP.
/// Carregada uma vez, na primeira leitura; Save grava num temporário e depois troca o arquivo.
/// </summary>
public static class Config
{
    /// <summary>
    /// HomeDir is fixed once; the other paths are computed on each access from it.
    /// </summary>
    public static readonly string HomeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solsavik");
    public static string ConfigFile => Path.Combine(HomeDir, "config.json");
    public static string SessionsDir => Path.Combine(HomeDir, "sessions");
    public static string AttachmentsDir => Path.Combine(HomeDir, "attachments");

    static readonly object _lock = new();
    /// <summary>
    /// IncludeFields is needed because the data classes use public fields. Camel case produces the
    /// "providers", "apiKey" and "tavilyKey" names that Save looks up. Comments and trailing commas
    /// are accepted in hand-edited files.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true, WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };
    /// <summary>
    /// With Lazy's default thread-safe mode, Load runs once even if several threads read Current at
    /// the same time.
    /// </summary>
    static readonly Lazy<ConfigData> _current = new(Load);

    public static ConfigData Current => _current.Value;
    public static Settings Settings => Current.Settings;

    static ConfigData Load()
    {
        ConfigData? d = null;
        try
        {
            // A missing file, or a file holding the JSON literal null, leaves d null and falls
            // through to the defaults.
            if (File.Exists(ConfigFile)) d = JsonSerializer.Deserialize<ConfigData>(File.ReadAllText(ConfigFile), Json);
        }
        catch (Exception ex)
        {
            Log.Error("config", ex);
            // Guarda o arquivo ruim, para o próximo Save não apagá-lo sem aviso.
            try { File.Copy(ConfigFile, ConfigFile + ".invalid", true); } catch { }
        }
        // From here on no collection is null, even when the file wrote explicit nulls.
        d ??= new ConfigData();
        d.Settings ??= new Settings();
        d.Providers ??= new();
        d.McpServers ??= new();
        Normalize(d.Settings);
        foreach (var p in d.Providers.Values)
        {
            p.Models ??= new();
            // Keys are kept decrypted in memory; only Save encrypts them again.
            p.ApiKey = Unprotect(p.ApiKey);
        }
        foreach (var m in d.McpServers.Values)
        {
            m.Command ??= ""; m.Url ??= ""; m.Args ??= new(); m.Env ??= new(); m.Headers ??= new();
        }
        // A value that fails to decrypt, or a dpapi value read off Windows, becomes "".
        d.Settings.TavilyKey = Unprotect(d.Settings.TavilyKey) ?? "";
        return d;
    }

    // /status, /mode e /effort consultam tabelas fixas com estes valores.
    static void Normalize(Settings s)
    {
        s.RecentModels ??= new();
        // Unknown values fall back to defaults; for example, "bash" becomes "powershell".
        s.Shell = s.Shell is "powershell" or "cmd" ? s.Shell : "powershell";
        s.Mode = s.Mode is "ask" or "edits" or "auto" or "plan" ? s.Mode : "auto";
        s.Effort = s.Effort is "default" or "low" or "medium" or "high" ? s.Effort : "default";
        // A missing or deleted folder falls back to the user profile.
        if (string.IsNullOrEmpty(s.Cwd) || !Directory.Exists(s.Cwd)) s.Cwd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        s.Theme ??= ""; s.BackgroundImage ??= ""; s.AboutUser ??= ""; s.ResponseStyle ??= ""; s.TavilyKey ??= ""; s.Draft ??= "";
        // For example, 1.2 becomes 0.95 and -0.3 becomes 0.
        s.BackgroundDim = Math.Clamp(s.BackgroundDim, 0, 0.95);
    }

    public static void Save()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(HomeDir);
            // Works on a serialized node, so encrypting keys in it leaves Current untouched.
            var node = JsonSerializer.SerializeToNode(Current, Json)!;
            foreach (var (_, p) in node["providers"]!.AsObject())
                if (p?["apiKey"] is JsonValue k) p["apiKey"] = Protect(k.GetValue<string>());
            node["settings"]!["tavilyKey"] = Protect(Settings.TavilyKey);
            var tmp = ConfigFile + ".tmp";
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(tmp, node.ToJsonString(Json), new UTF8Encoding(false));
            // The replace happens only after the full write, so a failed write leaves the previous
            // config.json in place.
            File.Move(tmp, ConfigFile, overwrite: true);
        }
    }

    // As chaves ficam no disco criptografadas com a DPAPI do Windows (só a conta do usuário lê).
    // Onde não há DPAPI, a chave fica como está.
    const string DpapiPrefix = "dpapi:";

    static string? Protect(string? key)
    {
        // Empty keys, and any key when not on Windows, are stored unencrypted.
        if (string.IsNullOrEmpty(key) || !OperatingSystem.IsWindows()) return key;
        return DpapiPrefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
    }

    static string? Unprotect(string? stored)
    {
        // A value without the prefix is treated as plain text and returned as is, so hand-typed
        // keys still load.
        if (stored is null || !stored.StartsWith(DpapiPrefix, StringComparison.Ordinal)) return stored;
        // A prefixed value cannot be decrypted off Windows, so it becomes empty.
        if (!OperatingSystem.IsWindows()) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored[DpapiPrefix.Length..]), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) { Log.Error("chave", ex); return ""; }
    }
}

/// <summary>
/// The root of config.json: settings plus provider and MCP server entries keyed by name.
/// </summary>
public sealed class ConfigData
{
    public Settings Settings = new();
    public Dictionary<string, ProviderConfig> Providers = new();
    public Dictionary<string, McpServerConfig> McpServers = new();
}

/// <summary>
/// Field initializers give the defaults for any key the file leaves out; Normalize then corrects
/// invalid values.
/// </summary>
public sealed class Settings
{
    public string? Provider, Model;
    /// <summary>"provedor|modelo", o mais recente primeiro.</summary>
    public List<string> RecentModels = new();
    public string Cwd = "";
    public string Shell = "powershell";
    public string Mode = "auto";
    public string Effort = "default";
    public string Theme = "dark";
    public string BackgroundImage = "";
    /// <summary>
    /// A fraction from 0 to 0.95 once Normalize has run.
    /// </summary>
    public double BackgroundDim = 0.6;
    public bool InstructionsEnabled = true;
    public string AboutUser = "", ResponseStyle = "";
    public string TavilyKey = "";
    public bool PasteLargeAsFile = true;
    public bool ShowActivity;
    public bool SidebarOpen = true;
    public WindowPlacement? Window;
    public string? LastSessionId;
    public string Draft = "";
}

public sealed class WindowPlacement
{
    public double Left, Top, Width, Height;
    public bool Maximized;
}

public sealed class ProviderConfig
{
    public string? ApiKey, BaseUrl, Name, Kind;
    public bool Enabled = true;
    public List<ModelInfo> Models = new();
    /// <summary>Unix em milissegundos; 0 = nunca buscado.</summary>
    public long FetchedAt;
}

public sealed record ModelInfo(string Id, string Name, int Ctx)
{
    /// <summary>
    /// Computed from Id each time and never written to the file.
    /// </summary>
    [JsonIgnore] public bool Embedding => Providers.IsNonChat(Id);
}

public sealed class McpServerConfig
{
    public string Command = "";
    public List<string> Args = new();
    public Dictionary<string, string> Env = new();
    public string Url = "";
    public Dictionary<string, string> Headers = new();
    public bool Enabled = true;
    /// <summary>
    /// A non-blank Url selects the HTTP transport, even when Command is also set.
    /// </summary>
    [JsonIgnore] public bool IsRemote => Url.Trim().Length > 0;
    /// <summary>
    /// A fixed five minutes per tool call, not read from the file.
    /// </summary>
    [JsonIgnore] public TimeSpan ToolTimeout => TimeSpan.FromMinutes(5);
}
