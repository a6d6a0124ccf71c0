using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Solsavik.Core;

namespace Solsavik;

/// <summary>Geral: shell dos comandos, chave da Tavily, opções da conversa e o estado do microfone.</summary>
public partial class GeneralPage : UserControl
{
    /// <summary>True while the controls are filled from the settings, so nothing is saved then.</summary>
    bool _loading = true;

    static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>Pede à janela para abrir outra página (ex.: "providers").</summary>
    public event Action<string>? NavigateRequested;
    public event Action? Changed;

    public GeneralPage()
    {
        InitializeComponent();
        var s = Config.Settings;
        (s.Shell == "cmd" ? ShellCmd : ShellPs).IsChecked = true;
        TavilyBox.Password = s.TavilyKey;
        PasteLarge.IsChecked = s.PasteLargeAsFile;
        ShowActivity.IsChecked = s.ShowActivity;
        _loading = false;
        RefreshTavily();
        // Providers can change on another page, so the microphone state is read on every visit.
        Loaded += (_, _) => RefreshMic();
    }

    void Shell_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Config.Settings.Shell = ShellCmd.IsChecked == true ? "cmd" : "powershell";
        Config.Save();
        Changed?.Invoke();
    }

    void Tavily_Click(object sender, RoutedEventArgs e)
    {
        // An empty key means the free search.
        Config.Settings.TavilyKey = TavilyBox.Password.Trim();
        Config.Save();
        RefreshTavily();
        Changed?.Invoke();
    }

    void RefreshTavily() => TavilyState.Text = Config.Settings.TavilyKey.Length > 0
        ? "Usando a Tavily. Apague a chave e salve para voltar à busca grátis."
        : "Usando a busca grátis.";

    void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Config.Settings.PasteLargeAsFile = PasteLarge.IsChecked == true;
        Config.Settings.ShowActivity = ShowActivity.IsChecked == true;
        Config.Save();
        Changed?.Invoke();
    }

    void RefreshMic()
    {
        var p = Speech.AvailableProvider();
        MicState.Text = p == null
            ? Speech.HowToEnable.Replace("**", "")
            : $"Pronto: a transcrição usa o Whisper da {Providers.GetDef(p).Name}. Atalho: Ctrl+M.";
        MicState.Foreground = Res(p == null ? "Warn" : "Muted");
        ProvidersBtn.Visibility = p == null ? Visibility.Visible : Visibility.Collapsed;
    }

    void Providers_Click(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("providers");
}
