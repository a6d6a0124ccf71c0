/*
 * A settings window with a sidebar of radio buttons built from the PageInfo table and a content
 * area that shows one page at a time. Page builds each page on first use and caches it, and the
 * pages that raise Changed trigger RefreshNav, which rewrites every sidebar status line and
 * colored dot from Config, Theme, Providers and Mcp state. Navigate is the one path for switching
 * pages: it checks for an unsaved Instructions draft, updates the title, then calls SyncNav, which
 * checks the matching button while a flag mutes the buttons' own Checked handlers. The first close
 * request is cancelled so a fade-out can play, and then the window closes itself.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Static, so every later SettingsWindow reopens the last page viewed when it is given an empty
    /// or unknown page id.
    /// </summary>
    static string _lastPage = "general";
    /// <summary>
    /// Used only when InstructionsPage is built; after that, only Navigate's own projectTab
    /// argument switches that page to its project tab.
    /// </summary>
    readonly bool _projectTab;
    /// <summary>
    /// Set only after the closing animation ends, so the second Close call gets past
    /// Window_Closing.
    /// </summary>
    bool _allowClose;
    /// <summary>
    /// True while SyncNav sets IsChecked, so the Checked handlers added in BuildNav do not call
    /// Navigate back.
    /// </summary>
    bool _syncingNav;

    static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    static FontFamily Icons => (FontFamily)Application.Current.FindResource("Icons");

    /// <summary>
    /// Array order is the sidebar order, and Id is the key for _pages, _nav and Navigate;
    /// Navigate's First throws for an id missing from this table.
    /// </summary>
    static readonly (string Id, string Icon, string Title, string Sub)[] PageInfo =
    [
        ("general", "\uE9E9", "Geral", "Conversa, comandos, busca na web e microfone"),
        ("appearance", "\uE790", "Aparência", "Tema e imagem de fundo"),
        ("instructions", "\uE70F", "Instruções", "Diga ao Solsavik quem você é e como ele deve responder"),
        ("providers", "\uE8D7", "Provedores", "Conecte provedores de IA: cole a chave e os modelos aparecem no seletor"),
        ("mcp", "\uE703", "MCP", "Ferramentas extras para o agente: arquivos, navegador, GitHub e mais"),
        ("about", "\uE946", "Sobre", "Versão, seus dados, atalhos de teclado e créditos")];

    /// <summary>
    /// Keeps the parts of one sidebar item that SetStatus and SyncNav restyle after BuildNav has
    /// created them.
    /// </summary>
    sealed class NavEntry
    {
        public RadioButton Button = null!;
        public TextBlock Status = null!;
        public System.Windows.Controls.Border IconBox = null!;
        public TextBlock Icon = null!;
        public System.Windows.Shapes.Ellipse Dot = null!;
    }

    /// <summary>
    /// Each page is built once and reused, so its state is kept while the user switches between
    /// pages.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _pages = [];
    readonly Dictionary<string, NavEntry> _nav = [];
    /// <summary>
    /// Starts empty, so the first Navigate call never takes the same-page shortcut.
    /// </summary>
    string _current = "";

    public SettingsWindow(string page = "", bool projectTab = false)
    {
        InitializeComponent();
        _projectTab = projectTab;
        FooterText.Text = "Solsavik " + AboutPage.AppVersion;
        BuildNav();
        Navigate(PageInfo.Any(p => p.Id == page) ? page : _lastPage);
        RefreshNav();

        // O tema ou os servidores MCP podem mudar enquanto isto está aberto
        Theme.Changed += OnGlobalChanged;
        Mcp.Changed += OnGlobalChanged;
        // Theme and Mcp are reached through their type names, so their events hold this window's
        // handler until it is removed here.
        Closed += (_, _) => { Theme.Changed -= OnGlobalChanged; Mcp.Changed -= OnGlobalChanged; };

        Loaded += (_, _) => Anim.Scale(RootBorder, RootScale, 0, 1, 0.96, 1, 240);
        Closing += Window_Closing;
    }

    /// <summary>
    /// BeginInvoke queues RefreshNav on this window's UI thread, whatever thread raised the event.
    /// </summary>
    void OnGlobalChanged() => Dispatcher.BeginInvoke(RefreshNav);

    // ---------------------------------------------------------------- sidebar

    void BuildNav()
    {
        foreach (var (id, glyph, title, _) in PageInfo)
        {
            var n = new NavEntry();
            n.Icon = new TextBlock
            {
                Text = glyph,
                FontFamily = Icons,
                FontSize = 14,
                Foreground = Res("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Quadradinho ao redor do ícone: no estado ativo o fundo usa a cor de destaque
            n.IconBox = new System.Windows.Controls.Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(9),
                Background = Res("Surface2"),
                Margin = new Thickness(4, 0, 11, 0),
                Child = n.Icon,
            };

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = title, FontSize = 13.5 });
            n.Status = new TextBlock
            {
                FontSize = 11.5,
                Foreground = Res("Faint"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0),
            };
            stack.Children.Add(n.Status);

            // Bolinha: ok / conectando / com erro — pra não precisar abrir cada página
            n.Dot = new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 2, 0),
            };
            n.Dot.Visibility = Visibility.Collapsed;

            var lay = new Grid();
            lay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            lay.ColumnDefinitions.Add(new ColumnDefinition());
            lay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            lay.Children.Add(n.IconBox);
            Grid.SetColumn(stack, 1);
            lay.Children.Add(stack);
            Grid.SetColumn(n.Dot, 2);
            lay.Children.Add(n.Dot);

            // All buttons share GroupName, so checking one unchecks the rest; Tag keeps the page
            // id.
            n.Button = new RadioButton { Style = (Style)FindResource("NavItem"), GroupName = "settingsNav", Content = lay, Tag = id };
            AutomationProperties.SetName(n.Button, title);
            // Each foreach pass declares a new id, so every handler opens its own page.
            n.Button.Checked += (_, _) => { if (!_syncingNav) Navigate(id); };
            _nav[id] = n;
            Nav.Children.Add(n.Button);
        }
    }

    /// <summary>Resumo do que cada página deixou configurado — aparece na sidebar.</summary>
    void RefreshNav()
    {
        var s = Config.Settings;
        // For example, Shell "cmd" with an empty TavilyKey shows "cmd · busca grátis"; any other
        // Shell value shows PowerShell.
        SetStatus("general", (s.Shell == "cmd" ? "cmd" : "PowerShell") + (s.TavilyKey.Length > 0 ? " · Tavily" : " · busca grátis"));
        SetStatus("appearance", Theme.All.First(t => t.Id == Theme.Current).Name + (Theme.HasBackground ? " · com fundo" : ""));
        SetStatus("about", "Versão " + AboutPage.AppVersion);

        var parts = new List<string>();
        // Global instructions count only when they are enabled and at least one of the two texts
        // is not empty.
        if (s.InstructionsEnabled && s.AboutUser.Length + s.ResponseStyle.Length > 0) parts.Add("globais ativas");
        parts.AddRange(Agent.InstructionFiles(s.Cwd).Select(f => System.IO.Path.GetFileName(f)));
        SetStatus("instructions", parts.Count == 0 ? "Personalize o Solsavik" : string.Join(" · ", parts));

        int configured = Providers.ConfiguredIds().Count();
        // The dot appears only when no provider is configured, and then it uses the warning color.
        SetStatus("providers", configured switch { 1 => "1 conectado", 0 => "Nenhum conectado", _ => $"{configured} conectados" },
            configured == 0 ? Res("Warn") : null);

        var ids = Mcp.Servers.Keys.ToList();
        // With no servers, no brush is passed, so the dot stays hidden.
        if (ids.Count == 0) { SetStatus("mcp", "Nenhum servidor"); return; }
        var cs = ids.Select(Mcp.Get).ToList();
        // Mcp.Get may give null; the ?. makes such entries count as none of the three states.
        int on = cs.Count(c => c?.Status == "conectado");
        int err = cs.Count(c => c?.Status == "erro");
        bool connecting = cs.Any(c => c?.Status == "conectando");
        // Error outranks connecting, which outranks connected. For example, 3 servers with 2
        // connected and 1 in error show "2/3 conectados · N ferramentas" with the error dot. With
        // no server connected and no errors, there is no dot.
        SetStatus("mcp",
            connecting ? "Conectando…" : $"{on}/{ids.Count} conectado{(ids.Count == 1 ? "" : "s")} · {Mcp.ToolCount} ferramentas",
            err > 0 ? Res("Err") : connecting ? Res("Warn") : on > 0 ? Res("Ok") : null);
    }

    void SetStatus(string id, string text, Brush? dot = null)
    {
        // Throws for an id that BuildNav did not register; passing no brush hides the dot.
        var n = _nav[id];
        n.Status.Text = text;
        n.Dot.Visibility = dot == null ? Visibility.Collapsed : Visibility.Visible;
        if (dot != null) n.Dot.Fill = dot;
    }

    // ---------------------------------------------------------------- pages

    FrameworkElement Page(string id)
    {
        if (_pages.TryGetValue(id, out var p)) return p;
        // Any id without its own case, "general" included, gets a GeneralPage, which is cached
        // under the id that was passed.
        p = id switch
        {
            "appearance" => new AppearancePage(),
            "instructions" => new InstructionsPage(_projectTab),
            "providers" => new ProvidersPage(),
            "mcp" => new McpPage(),
            "about" => new AboutPage(),
            _ => new GeneralPage(),
        };

        // Each page is built only once, so each handler is attached only once.
        if (p is InstructionsPage ip) ip.Changed += RefreshNav;
        if (p is ProvidersPage pp) pp.Changed += RefreshNav;
        if (p is GeneralPage gp)
        {
            gp.NavigateRequested += page => Navigate(page);
            gp.Changed += RefreshNav;
        }
        return _pages[id] = p;
    }

    /// <summary>Abre uma página. Pode ser chamado de fora (ex.: o botão de adicionar modelo no chat).</summary>
    public void Navigate(string id, bool projectTab = false)
    {
        if (id == _current)
        {
            // Mesma página: só respeita o pedido de aba e sai
            if (projectTab && Page(id) is InstructionsPage ip) ip.ShowProjectTab();
            return;
        }

        // Saindo de Instruções com rascunho não salvo: avisa antes de trocar de página.
        // O botão de página ainda está marcado na sidebar — remarca o atual e cancela.
        if (_current == "instructions" && _pages.TryGetValue("instructions", out var cur)
            && cur is InstructionsPage ci && !ci.ConfirmLeave())
        {
            // By now the button the user clicked is already checked, so the current page's button
            // is checked again and the page is not changed.
            SyncNav(_current);
            return;
        }

        _current = id;
        _lastPage = id;
        var info = PageInfo.First(p => p.Id == id);
        PageTitle.Text = info.Title;
        PageSub.Text = info.Sub;

        var page = Page(id);
        if (projectTab && page is InstructionsPage inst) inst.ShowProjectTab();
        PageHost.Content = page;
        // The entry animation plays on every switch, including for cached pages.
        Ui.Anim.Enter(page, 8, 220);
        SyncNav(id);
    }

    void SyncNav(string id)
    {
        _syncingNav = true;
        foreach (var (key, n) in _nav)
        {
            bool on = key == id;
            n.Button.IsChecked = on;
            n.Icon.Foreground = on ? Res("Accent") : Res("Muted");
            n.IconBox.Background = on ? Res("AccentDim") : Res("Surface2");
        }
        _syncingNav = false;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // An open McpPage gets the first chance to use Escape, for example to close something of
        // its own; the window closes only if it declines.
        if (PageHost.Content is McpPage mp && mp.HandleEscape()) { e.Handled = true; return; }
        Close();
        e.Handled = true;
    }

    void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        // Every close request is cancelled until _allowClose is set, so the exit animation can run
        // first.
        e.Cancel = true;

        // Sair com rascunho não salvo -> pergunta antes de descartar
        if (_pages.TryGetValue("instructions", out var cur) && cur is InstructionsPage ip && !ip.ConfirmLeave())
            return;

        (_pages.GetValueOrDefault("providers") as ProvidersPage)?.Cancel();

        // Runs after this Closing handler returns, so the second Close is not called from inside
        // the first.
        Dispatcher.BeginInvoke(async () =>
        {
            // Fades from the current opacity to 0 while shrinking from 1 to 0.96, and the await
            // ends when the opacity animation completes.
            await Anim.Scale(RootBorder, RootScale, RootBorder.Opacity, 0, 1, 0.96, 150, easeIn: true);
            _allowClose = true;
            Close();
        });
    }
}
