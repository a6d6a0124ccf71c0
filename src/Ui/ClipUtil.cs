using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Solsavik.Ui;

/// <summary>Área de transferência e o aviso "Copiado ✓" nos botões de copiar.</summary>
public static class ClipUtil
{
    /// <summary>Copia o texto. Falso se outro programa estiver segurando a área de transferência.</summary>
    public static bool Set(string text)
    {
        try { Clipboard.SetText(text); return true; }
        catch { return false; }
    }

    /// <summary>Troca o texto do rótulo por um instante e depois volta.</summary>
    public static void Flash(TextBlock label, string flashText, string restoreText, int ms = 1600)
    {
        label.Text = flashText;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); label.Text = restoreText; };
        t.Start();
    }
}
