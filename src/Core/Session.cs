using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

public sealed class Session
{
    /// <summary>
    /// The first eight hex characters of a GUID; this is also the file name.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N")[..8];
    public string Title = "Nova conversa";
    public DateTime Updated = DateTime.Now;
    public List<JsonObject> Messages = new();
    public List<UndoEntry> Undo = new();
    public List<TodoItem> Todos = new();
    /// <summary>
    /// Tool kinds that NeedsApproval lets through without asking, except dangerous shell commands;
    /// Save does not write this set.
    /// </summary>
    public HashSet<string> AlwaysAllow = new();
    public long InputTokens, OutputTokens;
    public int ContextTokens;
    public string Cwd = "";
    public JsonObject? LastUserMsg;
    /// <summary>
    /// Filled only by ListRecent, as the number of user messages that have a display field.
    /// </summary>
    public int MessageCount;
    private readonly object _saveLock = new();

    /// <summary>
    /// Returns false only when deletion throws; a file that does not exist is not an error for
    /// File.Delete, so that case returns true.
    /// </summary>
    public static bool Delete(string id)
    {
        try { File.Delete(Path.Combine(Config.SessionsDir, id + ".json")); return true; }
        catch { return false; }
    }

    private string FilePath => Path.Combine(Config.SessionsDir, Id + ".json");

    public void Rename(string title)
    {
        // A blank title keeps the current one; saving does nothing while there are no messages.
        Title = string.IsNullOrWhiteSpace(title) ? Title : title.Trim();
        Save();
    }

    public void Save()
    {
        if (Messages.Count == 0) return; // don't persist empty sessions
        try
        {
            lock (_saveLock) // never let two saves share the tmp file
            {
                Directory.CreateDirectory(Config.SessionsDir);
                Updated = DateTime.Now;
                var o = new JsonObject
                {
                    ["id"] = Id,
                    ["title"] = Title,
                    ["updated"] = Updated,
                    ["cwd"] = Cwd,
                    ["in"] = InputTokens,
                    ["out"] = OutputTokens,
                    ["ctx"] = ContextTokens,
                    ["todos"] = new JsonArray(Todos.Select(t => (JsonNode)new JsonObject { ["content"] = t.Content, ["status"] = t.Status }).ToArray()),
                    ["messages"] = new JsonArray(Messages.ToArray().Select(m => (JsonNode)m.DeepClone()).ToArray()),
                };
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, o.ToJsonString());
                // Writing a .tmp file and then moving it over the target means the existing .json
                // is not left half-written if the write fails; errors are logged, never thrown.
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception ex) { Log.Error("sessão", ex); }
    }

    public static Session? Load(string id)
    {
        try
        {
            var o = JsonNode.Parse(File.ReadAllText(Path.Combine(Config.SessionsDir, id + ".json"))) as JsonObject;
            if (o == null) return null;
            // Counters are read with GetValue, which throws on a wrong type and makes Load return
            // null, while ctx falls back to 0 when missing or not an int.
            var s = new Session
            {
                Id = o["id"]?.ToString() ?? id,
                Title = o["title"]?.ToString() ?? "Conversa",
                Cwd = o["cwd"]?.ToString() ?? "",
                InputTokens = o["in"]?.GetValue<long>() ?? 0,
                OutputTokens = o["out"]?.GetValue<long>() ?? 0,
                ContextTokens = (o["ctx"] as JsonValue)?.TryGetValue<int>(out var ctx) == true ? ctx : 0,
            };
            if (DateTime.TryParse(o["updated"]?.ToString(), out var dt)) s.Updated = dt;
            if (o["messages"] is JsonArray msgs)
                foreach (var m in msgs)
                    if (m is JsonObject jo) s.Messages.Add((JsonObject)jo.DeepClone());
            if (o["todos"] is JsonArray todos)
                foreach (var t in todos)
                    s.Todos.Add(new TodoItem(t?["content"]?.ToString() ?? "", t?["status"]?.ToString() ?? "pending"));
            // Restores the last user message that has a display field as a clone, or null if there
            // is none.
            s.LastUserMsg = s.Messages.LastOrDefault(m => m["role"]?.ToString() == "user" && m["display"] != null) is { } lum
                ? (JsonObject)lum.DeepClone() : null;
            return s;
        }
        catch { return null; }
    }

    /// <summary>
    /// Keyed by full path and holding the UTC write time, so a file's metadata is parsed again only
    /// after it changes.
    /// </summary>
    static readonly Dictionary<string, (DateTime mtime, Session meta)> MetaCache = new();
    static readonly object MetaLock = new();

    public static List<Session> ListRecent(int max = 30)
    {
        var list = new List<Session>();
        if (!Directory.Exists(Config.SessionsDir)) return list;

        lock (MetaLock)
        {
            foreach (var f in new DirectoryInfo(Config.SessionsDir).GetFiles("*.json")
                         .OrderByDescending(f => f.LastWriteTime).Take(max))
            {
                // A cache hit returns the same Session object as before, not a copy.
                if (MetaCache.TryGetValue(f.FullName, out var c) && c.mtime == f.LastWriteTimeUtc)
                { list.Add(c.meta); continue; }
                try
                {
                    var o = JsonNode.Parse(File.ReadAllText(f.FullName)) as JsonObject;
                    if (o == null) continue;
                    var s = new Session
                    {
                        Id = o["id"]?.ToString() ?? Path.GetFileNameWithoutExtension(f.Name),
                        Title = o["title"]?.ToString() ?? "Conversa",
                        Cwd = o["cwd"]?.ToString() ?? "",
                        MessageCount = (o["messages"] as JsonArray)?.Count(m => m?["role"]?.ToString() == "user" && m?["display"] != null) ?? 0,
                    };
                    if (DateTime.TryParse(o["updated"]?.ToString(), out var u)) s.Updated = u;
                    MetaCache[f.FullName] = (f.LastWriteTimeUtc, s);
                    list.Add(s);
                } catch { }
            }
        }
        return list;
    }

    /// <summary>
    /// Uses the same image weighting as Agent.Est but without the raw_blocks discount, and divides
    /// the summed characters once, e.g. 4000 characters plus one image gives (4000+4000)/4 = 2000.
    /// </summary>
    public int EstimateTokens()
    {
        // ~4 chars/token, counting base64 image data as ~4000 tokens each
        return Messages.Sum(m =>
        {
            var len = m.ToJsonString().Length;
            if (m["images"] is JsonArray imgs) len = len - imgs.ToJsonString().Length + imgs.Count * 4000;
            return len;
        }) / 4;
    }
}
