namespace Solsavik.Ui;

/// <summary>O que a Ajuda pode pedir ao app. A janela troca pelos de verdade; os padrões não fazem nada.</summary>
public sealed class MascotHost
{
    /// <summary>Roda um comando (nome sem "/", argumentos) e devolve o que ele escreveu.</summary>
    public Func<string, string, Task<string>> RunCommand = (_, _) => Task.FromResult("");
    /// <summary>Resumo em texto das últimas N mensagens da conversa.</summary>
    public Func<int, string> Conversation = _ => "";
    /// <summary>Abre as Configurações na página indicada.</summary>
    public Action<string> Open = _ => { };
}
