using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

public sealed record ToolResult(bool Ok, string Output);

/// <summary>Uma alteração de arquivo que dá para desfazer.</summary>
public sealed record UndoEntry(string File, byte[]? Prev);

public sealed class ToolCtx
{
    public string Cwd = "";
    public string Shell = "powershell";
    public Session? Session;
    public CancellationToken Ct;
    public Action<string>? Progress;
    public Action<List<TodoItem>>? OnTodos;
}

public sealed class Tool
{
    public string Name = "";
    public string Description = "";
    public JsonObject Parameters = [];
    public string Kind = "read"; // read | write | exec
    public Func<JsonObject, string> Summary = _ => "";
    public Func<JsonObject, ToolCtx, Task<ToolResult>> Run = null!;
}

public static class JsonArgs
{
    /// <summary>
    /// A non-string value returns its JSON text, so 5 becomes "5"; a missing key or an object or
    /// array returns "".
    /// </summary>
    public static string S(this JsonObject o, string k) => o[k] is JsonValue v
        ? (v.TryGetValue<string>(out var s) ? s : v.ToString()) : "";
    /// <summary>
    /// Accepts numbers or numeric strings such as "3.5", read with a dot as the decimal point
    /// whatever the machine's culture; anything else returns null.
    /// </summary>
    public static double? D(this JsonObject o, string k) => o[k] is JsonValue v &&
        (v.TryGetValue<double>(out var d) || double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) ? d : null;
    /// <summary>
    /// Accepts a JSON boolean or the text "true" in any letter case; everything else is false.
    /// </summary>
    public static bool B(this JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b
        : o[k] is JsonValue v2 && v2.ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
}
