using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solsavik.Ui;

/// <summary>Mostra um FlowDocument (o Markdown das respostas) só para leitura, com seleção e cópia.
/// Não tem rolagem própria: cresce com o conteúdo e a roda do mouse vai para quem está em volta.</summary>
public sealed class RichView : RichTextBox
{
    public RichView()
    {
        IsReadOnly = true;
        // Botões, links e tabelas dentro do documento só respondem com isto ligado.
        IsDocumentEnabled = true;
        IsUndoEnabled = false;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Padding = new Thickness(0);
        FocusVisualStyle = null;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Anim.PassWheelToParent(this);
    }
}
