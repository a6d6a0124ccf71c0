using System.Windows.Controls;

namespace Solsavik.Ui;

/// <summary>Mostra um FlowDocument (o Markdown das respostas) só para leitura, com seleção e cópia.
/// Não tem rolagem própria: cresce com o conteúdo e a roda do mouse vai para quem está em volta.</summary>
public sealed class RichView : RichTextBox
{
    public RichView()
    {
        SelText.Plain(this);
        // Botões, links e tabelas dentro do documento só respondem com isto ligado.
        IsDocumentEnabled = true;
    }
}
