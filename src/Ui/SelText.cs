using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solsavik.Ui;

/// <summary>Texto simples que dá para selecionar e copiar, com a cara de um TextBlock.</summary>
public sealed class SelText : TextBox
{
    public SelText()
    {
        IsReadOnly = true;
        IsUndoEnabled = false;
        TextWrapping = TextWrapping.Wrap;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Padding = new Thickness(0);
        FocusVisualStyle = null;
        // Segue o tema; quem define Foreground substitui.
        SetResourceReference(ForegroundProperty, "Text");
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Anim.PassWheelToParent(this);
    }
}
