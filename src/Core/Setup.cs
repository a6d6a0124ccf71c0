/*
 * Registers model providers in the shared config and picks a default model. Connect creates or
 * updates a provider entry, saves it, lists that provider's models and passes them to AutoPick.
 * Remove deletes an entry and clears the selection if it pointed there. Every change is saved at
 * once.
 */
namespace Solsavik.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public sealed record Cmd(string Name, string Desc, string Args, Func<string, CmdCtx, Task> Run, bool Custom = false);

public static class Setup
{
    /// <summary>
    /// Earlier entries win; each is matched as a case-insensitive substring of a model id.
    /// </summary>
    static readonly string[] Prefer = ["claude-sonnet", "claude-opus", "gpt-5", "gpt-4.1", "gemini-3", "gemini-2.5-pro", "gemini", "deepseek-chat", "deepseek", "grok", "llama", "qwen"];

    /// <summary>Register/update a provider and fetch its models.
    /// apiKey == null keeps the stored key. name/kind/baseUrl only applied when non-null.</summary>
    public static async Task<List<ModelInfo>> Connect(string id, string? apiKey, string? baseUrl = null, string? name = null, string? kind = null, CancellationToken ct = default)
    {
        var cfg = Config.Current;
        if (!cfg.Providers.TryGetValue(id, out var p)) cfg.Providers[id] = p = new();
        if (apiKey is not null) p.ApiKey = Providers.CleanKey(apiKey);
        // A blank or whitespace base URL is stored as null rather than an empty string.
        if (baseUrl is not null) p.BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim();
        if (name is not null) p.Name = name;
        if (kind is not null) p.Kind = kind;
        p.Enabled = true;
        // Saving before listing models keeps the new settings even if ListModels throws.
        Config.Save();
        var models = await Providers.ListModels(id, ct);
        AutoPick(id, models);
        return models;
    }

    /// <summary>Make sure there's a selected model if one exists.</summary>
    public static void AutoPick(string id, List<ModelInfo> models)
    {
        var st = Config.Settings;
        if (models.Count == 0) return;
        // The current choice is kept when its provider is configured and that provider's stored
        // models still contain the selected id.
        if (!string.IsNullOrEmpty(st.Provider) && Providers.IsConfigured(st.Provider))
            if (Config.Current.Providers.TryGetValue(st.Provider, out var cp) && cp.Models.Any(m => m.Id == st.Model)) return;
        // For models "llama-3" and "gpt-4.1-mini", "gpt-4.1" comes first in Prefer, so
        // "gpt-4.1-mini" is chosen; with no match, the first model is used.
        var pick = Prefer.Select(p => models.FirstOrDefault(m => m.Id.Contains(p, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(m => m != null)
                   ?? models[0];
        st.Provider = id; st.Model = pick.Id; Config.Save();
    }

    public static void Remove(string id)
    {
        Config.Current.Providers.Remove(id);
        if (Config.Settings.Provider == id) { Config.Settings.Provider = null; Config.Settings.Model = null; }
        Config.Save();
    }
}
