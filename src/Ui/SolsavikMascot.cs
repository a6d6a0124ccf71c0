// PLACEHOLDER: a arte em pixel do gatinho não está no código. Este controle só ocupa o tamanho
// do sprite e não desenha nada visível; a arte de verdade entra em OnRender.
using System.Windows;
using System.Windows.Media;

namespace Solsavik.Ui;

/// <summary>O mascote do Solsavik (gatinho em pixel art), inteiro ou só a cabeça.</summary>
public sealed class SolsavikMascot : FrameworkElement
{
    // Tamanho do sprite em pixels de arte: o gato inteiro e só a cabeça.
    const int W = 16, H = 16, HeadH = 12;

    double _pixel = 2;
    bool _headOnly;

    /// <summary>Tamanho, em DIPs, de um pixel da arte.</summary>
    public double Pixel { get => _pixel; set { _pixel = value; InvalidateMeasure(); } }
    public bool HeadOnly { get => _headOnly; set { _headOnly = value; InvalidateMeasure(); } }
    /// <summary>Ocupado (pensando, baixando). Sem arte, ainda não muda nada na tela.</summary>
    public bool Working { get; set; }
    /// <summary>Animação de repouso; falso nos avatares. Sem arte, ainda não muda nada na tela.</summary>
    public bool Animate { get; set; } = true;
    /// <summary>Falso: só enfeite, não recebe o mouse.</summary>
    public bool Interactive { get => IsHitTestVisible; set => IsHitTestVisible = value; }

    protected override Size MeasureOverride(Size available) => new(W * Pixel, (HeadOnly ? HeadH : H) * Pixel);

    protected override void OnRender(DrawingContext dc) => dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
}
