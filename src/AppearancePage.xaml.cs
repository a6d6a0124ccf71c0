/*
 * Builds the appearance settings page from Theme.All. It shows one radio button per theme, a
 * slider for how dark the background image is, and buttons to pick or clear that image. Every
 * control change goes straight to a Theme setter. After each image change, RefreshBg reads
 * Theme.HasBackground again and shows or hides the clear button and the dim panel to match.
 */
using System.Windows;
using System.Windows.Controls;
using Solsavik.Core;

namespace Solsavik;

/// <summary>Aparência: o tema e a imagem de fundo (com o quanto ela fica escurecida).</summary>
public partial class AppearancePage : UserControl
{
    public AppearancePage()
    {
        InitializeComponent();
        // Each entry gives an id, a label and a description; the radio button starts checked when
        // its id equals Theme.Current.
        foreach (var (id, name, desc) in Theme.All)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = name });
            // FindResource throws if no "Faint" brush is reachable from this control, so the page
            // needs that resource defined.
            text.Children.Add(new TextBlock { Text = desc, FontSize = 11.5, Foreground = (System.Windows.Media.Brush)FindResource("Faint") });
            // Checked is hooked after IsChecked is set, so opening the page saves nothing.
            var rb = new RadioButton { GroupName = "theme", Content = text, IsChecked = id == Theme.Current, Margin = new Thickness(0, 0, 0, 8) };
            rb.Checked += (_, _) => Theme.SetTheme(id);
            ThemeList.Children.Add(rb);
        }
        // The stored dim is applied before ValueChanged is hooked, so loading the page does not
        // call SetDim.
        DimSlider.Value = Config.Settings.BackgroundDim;
        DimSlider.ValueChanged += (_, e) => Theme.SetDim(e.NewValue);
        RefreshBg();
    }

    void PickBg_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolha a imagem de fundo",
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Todos os arquivos|*.*",
        };
        // ShowDialog returns a nullable bool; anything but true, such as cancel or closing the
        // dialog, leaves the current image and any error message as they are.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // The old error is hidden first, so a successful pick also clears a message left by an
        // earlier failure.
        BgError.Visibility = Visibility.Collapsed;
        try { Theme.SetBackground(dlg.FileName); }
        catch (Exception ex)
        {
            BgError.Text = ex.Message;
            BgError.Visibility = Visibility.Visible;
        }
        // RefreshBg also runs after a failure, so the page shows whatever Theme.HasBackground
        // reports afterwards.
        RefreshBg();
    }

    void ClearBg_Click(object sender, RoutedEventArgs e)
    {
        Theme.ClearBackground();
        BgError.Visibility = Visibility.Collapsed;
        RefreshBg();
    }

    void RefreshBg()
    {
        bool has = Theme.HasBackground;
        BgState.Text = has ? "Uma imagem aparece atrás da conversa." : "Nenhuma imagem: só a cor do tema.";
        ClearBgBtn.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        DimPanel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    }
}
