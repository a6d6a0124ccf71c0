using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Solsavik.Core;

namespace Solsavik.Ui;

/// <summary>Selo de um provedor: a inicial do nome num quadradinho com a cor de destaque.</summary>
public static class ProviderLogo
{
    static Brush R(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Versão pequena, para as linhas do seletor de modelos.</summary>
    public static FrameworkElement Small(string providerId, double size) => Badge(providerId, size);

    public static FrameworkElement Badge(string providerId, double size)
    {
        var name = Providers.GetDef(providerId).Name.Trim();
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.29),
            Background = R("AccentDim"), BorderBrush = R("AccentDim2"), BorderThickness = new Thickness(size >= 24 ? 1 : 0),
            Child = new TextBlock
            {
                Text = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?",
                FontSize = Math.Max(size * 0.45, 9), FontWeight = FontWeights.SemiBold, Foreground = R("Accent"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}
