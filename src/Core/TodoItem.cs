namespace Solsavik.Core;

/// <summary>Uma tarefa do plano: o que precisa fazer + se ainda está pendente, rodando ou pronta.</summary>
public sealed record TodoItem(string Content, string Status);
