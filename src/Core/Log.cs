using System.IO;

namespace Solsavik.Core;

/// <summary>Registro em solsavik.log na pasta do Solsavik. Nunca lança e não depende da configuração.</summary>
public static class Log
{
    static readonly object _lock = new();

    public static void Write(string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Config.HomeDir);
                File.AppendAllText(Path.Combine(Config.HomeDir, "solsavik.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}\n");
            }
        }
        catch { }
    }

    public static void Error(string context, Exception ex) => Write($"ERRO [{context}] {ex.GetType().Name}: {ex.Message}\n{ex}");
}
