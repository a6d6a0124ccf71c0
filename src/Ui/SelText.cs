using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Solsavik.Ui;

/// <summary>Texto simples que dá para selecionar e copiar, com a cara de um TextBlock.</summary>
public sealed class SelText : TextBox
{
    public SelText()
    {
        Plain(this);
        TextWrapping = TextWrapping.Wrap;
        // Segue o tema; quem define Foreground substitui.
        SetResourceReference(ForegroundProperty, "Text");
    }

    /// <summary>Só leitura, sem moldura nem rolagem própria; a roda do mouse vai para quem está em volta.</summary>
    internal static void Plain(TextBoxBase box)
    {
        box.IsReadOnly = true;
        box.IsUndoEnabled = false;
        box.BorderThickness = new Thickness(0);
        box.Background = Brushes.Transparent;
        box.Padding = new Thickness(0);
        box.FocusVisualStyle = null;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        box.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Anim.PassWheelToParent(box);
    }
}
