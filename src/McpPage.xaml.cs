/*
 * Manages the MCP server configurations held by `Mcp` through four parts: a sorted list built from
 * `Mcp.Servers`, a detail form that edits a saved server or creates one, preset cards that fill
 * the blank form, and a JSON import overlay. Choosing an item in the list calls `ShowDetail`,
 * which records the name in `_sel`; `RefreshStatus` and `Connect` later read that field to see
 * which server is on screen. Saving writes the form through `Mcp.Save`, rebuilds the list and
 * detail, then awaits `Mcp.Restart` in `Connect` while `_busy` stops change events from redrawing
 * the status pill. Any status string other than "conectado", "conectando", "erro" or "desativado",
 * including a missing connection, is shown as stopped.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

/// <summary>
/// Página "Conectores (MCP)": lista de servidores à esquerda, detalhe/edição à direita,
/// sugestões prontas e importação pelo formato de outros apps.
/// </summary>
public partial class McpPage : UserControl
{
    /// <summary>Nome do servidor selecionado, ou null quando a página está em "Novo".</summary>
    private string? _sel;
    /// <summary>
    /// True only while `Connect` awaits `Mcp.Restart`. During that time `OnMcpChanged` still
    /// rebuilds the list but skips `RefreshStatus`, so the "Conectando…" pill set by `Connect`
    /// stays until the restart finishes.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// `FindResource` throws when the key is missing, and the cast throws when the resource is not
    /// a `Brush`, so every key used here must exist in the application resources.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    private static FontFamily Icons => (FontFamily)Application.Current.FindResource("Icons");

    /// <summary>Sugestões prontas.</summary>
    private sealed record Preset(string Name, string Title, string Desc, string Command, string Args, string Url, string Headers);

    /// <summary>
    /// Built on each call, so the filesystem preset takes `Config.Settings.Cwd` as it is at that
    /// moment, quoted as one argument. It is called once from `BuildPresets` in the constructor. A
    /// preset with a non-empty `Url` is treated as remote everywhere else, and one with an empty
    /// `Url` as a local command.
    /// </summary>
    private static List<Preset> PresetList() =>
    [
        new("filesystem", "Arquivos", "Ler/escrever numa pasta permitida", "npx",
            "-y @modelcontextprotocol/server-filesystem \"" + Config.Settings.Cwd + "\"", "", ""),
        new("playwright", "Navegador", "Abrir sites, clicar, preencher (Playwright)", "npx",
            "-y @playwright/mcp@latest", "", ""),
        new("memory", "Memória", "Grafo de conhecimento persistente", "npx",
            "-y @modelcontextprotocol/server-memory", "", ""),
        new("sequential-thinking", "Pensamento sequencial", "Ajuda o modelo a planejar passo a passo", "npx",
            "-y @modelcontextprotocol/server-sequential-thinking", "", ""),
        new("context7", "Context7", "Documentação atualizada de bibliotecas", "", "",
            "https://mcp.context7.com/mcp", ""),
        new("github", "GitHub", "Issues, PRs e repositórios (precisa de token)", "", "",
            "https://api.githubcopilot.com/mcp/", "Authorization: Bearer SEU_TOKEN_DO_GITHUB"),
    ];

    public McpPage()
    {
        InitializeComponent();
        // Presets are built once, then the list. Selecting the first item whose `Tag` is a string
        // skips the placeholder shown for an empty list. That selection fires `SelectionChanged`,
        // because `BuildList` reattaches the handler, so `ShowDetail` runs for it. With no servers
        // the blank form is shown directly.
        BuildPresets();
        BuildList();
        var first = ServerList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is string);
        if (first != null) ServerList.SelectedItem = first;
        else ShowDetail(null);

        // Subscribing on `Loaded` and unsubscribing on `Unloaded` means `Mcp.Changed` refers to
        // the page only while it is shown. `Loaded` also rebuilds the list and status, because
        // changes made while the page was unloaded were never received.
        Loaded += (_, _) => { Mcp.Changed += OnMcpChanged; BuildList(_sel); RefreshStatus(); };
        Unloaded += (_, _) => Mcp.Changed -= OnMcpChanged;
    }

    /// <summary>
    /// `BeginInvoke` queues the rebuild on the page's dispatcher, so controls are touched on the UI
    /// thread whichever thread raises `Changed`. The current `_sel` is passed so the selection
    /// survives the rebuild.
    /// </summary>
    private void OnMcpChanged() => Dispatcher.BeginInvoke(() => { BuildList(_sel); if (!_busy) RefreshStatus(); });

    /// <summary>Esc fecha o diálogo de importação antes de voltar para a página anterior.</summary>
    public bool HandleEscape()
    {
        // Returning true tells the caller that Esc was used here. False leaves Esc to the caller.
        if (ImportOverlay.Visibility == Visibility.Visible) { ImportOverlay.Visibility = Visibility.Collapsed; return true; }
        return false;
    }

    private static (string Text, Brush Color) StatusOf(string name)
    {
        // A missing connection counts as "parado". The "conectado" branch looks the connection up
        // again and assumes it is still present. For example, 1 tool gives "Conectado · 1
        // ferramenta" and 3 tools give "Conectado · 3 ferramentas".
        var c = Mcp.Get(name)?.Status ?? "parado";
        return c switch
        {
            "conectado" => ($"Conectado · {Mcp.Get(name)!.Tools.Count} ferramenta{(Mcp.Get(name)!.Tools.Count == 1 ? "" : "s")}", Res("Ok")),
            "conectando" => ("Conectando…", Res("Warn")),
            "erro" => ("Erro ao conectar", Res("Err")),
            "desativado" => ("Desativado", Res("Faint")),
            _ => ("Parado", Res("Faint")),
        };
    }

    // ————— lista —————

    private void BuildList(string? select = null)
    {
        // Detached while the items are rebuilt and the selection is restored, so neither fires
        // ShowDetail: a rebuild must not overwrite fields being edited or the state of a running
        // connect. Callers that show another server call ShowDetail themselves.
        ServerList.SelectionChanged -= ServerList_SelectionChanged;
        ServerList.Items.Clear();

        // The empty-state placeholder is not hit-testable, not focusable and has no `Tag`. Every
        // lookup that filters on a string `Tag` therefore skips it.
        if (Mcp.Servers.Count == 0)
        {
            var empty = new StackPanel { Margin = new Thickness(8, 40, 8, 8), HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Background = Res("Surface2"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "\uE703", FontFamily = Icons,
                    FontSize = 17, Foreground = Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
            });
            empty.Children.Add(new TextBlock { Text = "Nenhum servidor ainda", Foreground = Res("Text"), FontSize = 13, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
            empty.Children.Add(new TextBlock
            {
                Text = "Escolha uma sugestão ao lado ou adicione o seu.",
                Foreground = Res("Faint"), FontSize = 12, Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 190, HorizontalAlignment = HorizontalAlignment.Center,
            });
            ServerList.Items.Add(new ListBoxItem { IsHitTestVisible = false, Focusable = false, Content = empty, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }

        // Rows are sorted by server name. Each row shows a globe or terminal glyph depending on
        // `IsRemote`, the name, the `StatusOf` text and a colored dot.
        foreach (var (name, cfg) in Mcp.Servers.OrderBy(kv => kv.Key))
        {
            var (status, dot) = StatusOf(name);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(9), Background = Res("Surface2"),
                Child = new TextBlock
                {
                    Text = cfg.IsRemote ? "\uE774" : "\uE756", FontFamily = Icons,
                    Foreground = Res("Accent"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            });

            var text = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = name, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = status, FontSize = 11.5, Foreground = Res("Faint"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var statusDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = dot, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(statusDot, 2);
            grid.Children.Add(statusDot);

            // `Tag` holds the server name, and it is the only link from a list row back to its
            // configuration.
            ServerList.Items.Add(new ListBoxItem
            {
                Content = grid,
                Tag = name,
                Style = (Style)Application.Current.FindResource("PopItem"),
                Padding = new Thickness(8, 7, 10, 7),
            });
        }

        // An explicit `select` wins over `_sel`. If the target name is no longer in the list,
        // nothing is selected and `_sel` is left unchanged.
        var target = select ?? _sel;
        if (target != null)
        {
            var item = ServerList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == target);
            if (item != null) ServerList.SelectedItem = item;
        }
        ServerList.SelectionChanged += ServerList_SelectionChanged;
    }

    // ————— seleção & detalhe —————

    private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection, or any item without a name, returns early. That case covers
        // `Add_Click` setting `SelectedItem` to null.
        if (ServerList.SelectedItem is not ListBoxItem item || item.Tag is not string name) return;
        ShowDetail(name);
        Anim.Enter(Detail, 8, 220);
        DetailScroll.ScrollToTop();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection fires `SelectionChanged`, which returns early. The blank form is
        // then shown explicitly.
        ServerList.SelectedItem = null;
        ShowDetail(null);
        Anim.Enter(Detail, 8, 220);
        NameBox.Focus();
    }

    /// <summary>Mostra os campos de um servidor salvo, ou uma ficha em branco para criar um novo.</summary>
    private void ShowDetail(string? name)
    {
        // `_sel` is set first because `RefreshStatus`, `Connect` and `Save_Click` read it to know
        // which server the form belongs to. It is null for the blank form.
        _sel = name;
        ResultBox.Visibility = Visibility.Collapsed;
        var isNew = name == null;
        PresetsBox.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
        RemoveBtn.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;

        if (isNew)
        {
            HeadTitle.Text = "Novo servidor";
            HeadSub.Text = "Escolha uma sugestão ou preencha: um comando local (npx, uvx, node, python…) ou a URL de um servidor remoto.";
            HeadIcon.Text = "\uE710";
            // Every field is emptied and the transport is reset to local, so no value from the
            // previously shown server is carried into a new one.
            NameBox.Text = CommandBox.Text = ArgsBox.Text = EnvBox.Text = UrlBox.Text = HeadersBox.Text = "";
            TypeStdio.IsChecked = true;
            EnabledBox.IsChecked = true;
            SaveLabel.Text = "Adicionar e conectar";
            SetPill("Novo", Res("Surface2"), Res("Muted"), Res("Faint"));
            ToolsSection.Visibility = Visibility.Collapsed;
            return;
        }

        // The indexer throws if the name is absent. Callers pass names taken from the list or
        // names that were just saved or imported.
        var cfg = Mcp.Servers[name!];
        HeadTitle.Text = name;
        HeadIcon.Text = cfg.IsRemote ? "\uE774" : "\uE756";
        // For a local server the subtitle joins the command and arguments, trimmed so empty
        // arguments leave no trailing space.
        HeadSub.Text = cfg.IsRemote ? cfg.Url! : (cfg.Command + " " + Mcp.JoinArgs(cfg.Args)).Trim();
        NameBox.Text = name;
        TypeStdio.IsChecked = !cfg.IsRemote;
        TypeHttp.IsChecked = cfg.IsRemote;
        CommandBox.Text = cfg.Command;
        ArgsBox.Text = Mcp.JoinArgs(cfg.Args);
        // Environment variables are written as "KEY=value" lines and headers as "Key: value"
        // lines, the same forms that `ParsePairs` reads back with '=' and ':' on save.
        EnvBox.Text = string.Join("\n", cfg.Env.Select(kv => kv.Key + "=" + kv.Value));
        UrlBox.Text = cfg.Url;
        HeadersBox.Text = string.Join("\n", cfg.Headers.Select(kv => kv.Key + ": " + kv.Value));
        EnabledBox.IsChecked = cfg.Enabled;
        SaveLabel.Text = "Salvar e reconectar";
        RefreshStatus();
    }

    // ————— status —————

    private void SetPill(string text, Brush bg, Brush fg, Brush dot)
    {
        PillText.Text = text;
        PillText.Foreground = fg;
        Pill.Background = bg;
        PillDot.Fill = dot;
    }

    private void RefreshStatus()
    {
        // The blank form has no connection, so the pill keeps the "Novo" look set by `ShowDetail`.
        if (_sel == null) return;
        var con = Mcp.Get(_sel);
        switch (con?.Status)
        {
            case "conectado":
                SetPill("Conectado", new SolidColorBrush(Color.FromRgb(31, 51, 38)), Res("Ok"), Res("Ok"));
                break;
            case "conectando":
                SetPill("Conectando…", Res("Surface2"), Res("Warn"), Res("Warn"));
                break;
            case "erro":
                SetPill("Erro", Res("ErrDim"), new SolidColorBrush(Color.FromRgb(243, 160, 174)), Res("Err"));
                break;
            case "desativado":
                SetPill("Desativado", Res("Surface2"), Res("Muted"), Res("Faint"));
                break;
            default:
                SetPill("Parado", Res("Surface2"), Res("Muted"), Res("Faint"));
                break;
        }

        // A connection error is shown in the result box, and a successful connection hides it. For
        // any other status the box is left as it was, such as a preset hint.
        if (con?.Status == "erro" && con.Error != null) ShowResult(con.Error, false);
        else if (con?.Status == "conectado") ResultBox.Visibility = Visibility.Collapsed;

        ToolList.Children.Clear();
        // The tool list is always cleared first. It is shown only when the server is connected and
        // reports at least one tool.
        if (con?.Status != "conectado" || con.Tools.Count == 0) { ToolsSection.Visibility = Visibility.Collapsed; return; }
        ToolsSection.Visibility = Visibility.Visible;
        ToolCount.Text = con.Tools.Count.ToString();
        foreach (var t in con.Tools)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 2) };
            row.Children.Add(new TextBlock
            {
                Text = t.Name, FontFamily = (FontFamily)FindResource("Mono"),
                FontSize = 12.5, Foreground = Res("Accent"),
            });
            // Tools without a description get a name line only. Descriptions longer than 220
            // characters are cut to their first 220 characters followed by "…".
            if (t.Description.Length > 0)
                row.Children.Add(new TextBlock
                {
                    Text = t.Description.Length > 220 ? t.Description[..220] + "…" : t.Description,
                    FontSize = 12, Foreground = Res("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                });
            ToolList.Children.Add(new Border
            {
                Child = row, Background = Res("Surface"), BorderBrush = Res("LineSoft"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6),
            });
        }
    }

    // ————— sugestões —————

    private void BuildPresets()
    {
        foreach (var p in PresetList())
        {
            var stack = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = p.Url.Length > 0 ? "\uE774" : "\uE756", FontFamily = Icons, FontSize = 12, Foreground = Res("Accent"), Margin = new Thickness(0, 1, 7, 0) });
            head.Children.Add(new TextBlock { Text = p.Title, FontSize = 13, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(head);
            stack.Children.Add(new TextBlock { Text = p.Desc, FontSize = 11.5, Foreground = Res("Faint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });

            var card = new Border
            {
                Child = stack, Width = 196, Background = Res("Surface"), BorderBrush = Res("LineSoft"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand,
            };
            card.MouseEnter += (_, _) => card.BorderBrush = Res("AccentDim2");
            card.MouseLeave += (_, _) => card.BorderBrush = Res("LineSoft");
            // A click fills the fields but leaves `_sel` unchanged. The cards are visible only on
            // the blank form, so saving afterwards creates a new server.
            card.MouseLeftButtonUp += (_, _) =>
            {
                // Preenche a mesma ficha de "Novo" para o usuário revisar e salvar.
                NameBox.Text = p.Name;
                var isRemote = p.Url.Length > 0;
                TypeStdio.IsChecked = !isRemote;
                TypeHttp.IsChecked = isRemote;
                CommandBox.Text = p.Command;
                ArgsBox.Text = p.Args;
                UrlBox.Text = p.Url;
                HeadersBox.Text = p.Headers;
                EnvBox.Text = "";
                // There are three hints: a remote preset whose headers still contain the token
                // placeholder, any other remote preset, and a local preset that needs npx.
                ShowResult(isRemote && p.Headers.Contains("SEU_TOKEN")
                    ? "Troque SEU_TOKEN_DO_GITHUB pelo seu token e clique em “Adicionar e conectar”."
                    : isRemote
                        ? "Clique em “Adicionar e conectar”."
                        : "Precisa do Node.js instalado (npx). Na primeira vez o pacote é baixado — pode levar um minuto.", true, true);
            };
            Presets.Children.Add(card);
        }
    }

    // ————— campos do detalhe —————

    private void Type_Changed(object sender, RoutedEventArgs e)
    {
        // `StdioFields` is null until `InitializeComponent` has assigned it. A radio button set in
        // XAML can raise this event before that happens.
        if (StdioFields == null) return; // disparado ao construir a página
        var http = TypeHttp.IsChecked == true;
        StdioFields.Visibility = http ? Visibility.Collapsed : Visibility.Visible;
        HttpFields.Visibility = http ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>info = mensagem neutra para sugestão/status pendente; ok = confirmação positiva; senão erro.</summary>
    private void ShowResult(string msg, bool ok, bool info = false)
    {
        ResultBox.Visibility = Visibility.Visible;
        // There are three looks: info is neutral, ok is green, and anything else is an error in
        // red. Only errors switch to the monospace font.
        ResultBox.Background = info ? Res("Surface2") : ok ? new SolidColorBrush(Color.FromRgb(31, 51, 38)) : Res("ErrDim");
        ResultText.Foreground = info ? Res("Muted") : ok ? Res("Ok") : new SolidColorBrush(Color.FromRgb(243, 160, 174));
        ResultText.FontFamily = info || ok ? new FontFamily("Segoe UI") : (FontFamily)FindResource("Mono");
        ResultText.Text = msg;
        Anim.Enter(ResultBox, 4, 200);
    }

    /// <summary>Linhas "CHAVE=valor" / "Header: valor" → dicionário. Linhas vazias e "#" são ignoradas.</summary>
    private static Dictionary<string, string> ParsePairs(string text, char sep)
    {
        var d = new Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0 || t.StartsWith('#')) continue;
            // Splits at the first separator, so the value may contain it. For example,
            // "Authorization: Bearer a:b" gives key "Authorization" and value "Bearer a:b". Lines
            // without a separator, or with nothing before it, are dropped. A repeated key keeps
            // its last value, and a trailing '\r' is removed by `Trim`.
            var i = t.IndexOf(sep);
            if (i > 0) d[t[..i].Trim()] = t[(i + 1)..].Trim();
        }
        return d;
    }

    // ————— salvar & remover —————

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { ShowResult("Dê um nome ao servidor.", false); return; }
        // Keeping the same name while editing is allowed. Creating a server under an existing
        // name, or renaming onto one, is refused before anything is saved.
        if ((_sel == null || _sel != name) && Mcp.Servers.ContainsKey(name))
        { ShowResult($"Já existe um servidor chamado “{name}”.", false); return; }

        var http = TypeHttp.IsChecked == true;
        // Only the fields of the chosen transport are filled, so the other transport's fields keep
        // the `McpServerConfig` defaults.
        var cfg = new McpServerConfig { Enabled = EnabledBox.IsChecked == true };
        if (http)
        {
            // Only requires an absolute URI, so any scheme is accepted. The trimmed text is
            // stored.
            if (!Uri.TryCreate(UrlBox.Text.Trim(), UriKind.Absolute, out _))
            { ShowResult("Informe uma URL válida (https://…).", false); return; }
            cfg.Url = UrlBox.Text.Trim();
            cfg.Headers = ParsePairs(HeadersBox.Text, ':');
        }
        else
        {
            if (CommandBox.Text.Trim().Length == 0)
            { ShowResult("Informe o comando (ex.: npx, uvx, node, python).", false); return; }
            cfg.Command = CommandBox.Text.Trim();
            cfg.Args = Mcp.ParseArgs(ArgsBox.Text);
            cfg.Env = ParsePairs(EnvBox.Text, '=');
        }

        // The previous name (`_sel`, which is null for a new server) is passed together with the
        // new name. `_sel` is then updated before `BuildList`, so the saved row is the one
        // selected.
        Mcp.Save(name, cfg, _sel);
        _sel = name;
        BuildList(name);
        // `BuildList` does not call `ShowDetail`, so the detail is redrawn here from the saved
        // configuration before connecting.
        ShowDetail(name);
        await Connect(name);
    }

    private async Task Connect(string name)
    {
        // `_busy`, the disabled button, the pulsing icon and the pill all mark the connect in
        // progress. The `finally` block undoes them even when `Restart` throws.
        _busy = true;
        SaveBtn.IsEnabled = false;
        SaveLabel.Text = "Conectando…";
        Anim.Pulse(SaveIcon, 0.3, 450);
        SetPill("Conectando…", Res("Surface2"), Res("Warn"), Res("Warn"));
        ResultBox.Visibility = Visibility.Collapsed;
        try
        {
            await Mcp.Restart(name);
        }
        finally
        {
            _busy = false;
            SaveBtn.IsEnabled = true;
            Anim.Stop(SaveIcon);
            // "Novo" may have opened the blank form while Restart ran.
            SaveLabel.Text = _sel == null ? "Adicionar e conectar" : "Salvar e reconectar";
        }
        // If the user opened another server, the blank form or a removal while `Restart` ran,
        // `_sel` no longer matches and the detail now shown is left alone.
        if (_sel != name) return; // saiu do detalhe (ou excluiu) durante a conexão
        RefreshStatus();
        var con = Mcp.Get(name);
        // The wording follows the tool count: 1 tool reads "1 ferramenta já disponível", and 2
        // tools read "2 ferramentas já disponíveis". The server info is added only when it is
        // non-empty.
        if (con?.Status == "conectado")
            ShowResult($"✓  Conectado{(con.ServerInfo.Length > 0 ? " a " + con.ServerInfo : "")} — " +
                       $"{con.Tools.Count} ferramenta{(con.Tools.Count == 1 ? "" : "s")} já disponíve{(con.Tools.Count == 1 ? "l" : "is")} para o agente.", true);
        else if (con?.Status == "desativado")
            ShowResult("Salvo, mas desativado. Marque “Ativado” para conectar.", true, true);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is selected on the blank form. Remove is also hidden there.
        if (_sel == null) return;
        var name = _sel;
        // The confirmation is owned by the page's window. Any answer other than Yes leaves the
        // server untouched.
        if (MessageBox.Show(Window.GetWindow(this), $"Remover o servidor MCP “{name}”?", "Remover servidor",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Mcp.Remove(name);
        _sel = null;
        // `_sel` is null at this point, so the rebuilt list selects nothing until the first
        // remaining server is chosen below.
        BuildList();
        // Seleciona o primeiro servidor restante — nunca o item de placeholder da lista.
        var first = ServerList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is string);
        if (first != null) ServerList.SelectedItem = first;
        else ShowDetail(null);
    }

    // ————— importar (formato de outros apps / CLIs) —————

    private void ImportOpen_Click(object sender, RoutedEventArgs e)
    {
        ImportError.Visibility = Visibility.Collapsed;
        // Starts the editor with an empty "mcpServers" object to fill in.
        ImportBox.Text = "{\n  \"mcpServers\": {\n    \n  }\n}";
        ImportOverlay.Visibility = Visibility.Visible;
        Anim.Enter(ImportOverlay, 0, 180);
        ImportBox.Focus();
    }

    private void ImportCancel_Click(object sender, RoutedEventArgs e) => ImportOverlay.Visibility = Visibility.Collapsed;

    private async void ImportDo_Click(object sender, RoutedEventArgs e)
    {
        List<string> names;
        // Any exception from `Mcp.Import` is shown inside the overlay, which stays open so the
        // text can be corrected.
        try { names = Mcp.Import(ImportBox.Text); }
        catch (Exception ex)
        {
            ImportError.Text = "Não consegui ler: " + ex.Message;
            ImportError.Visibility = Visibility.Visible;
            return;
        }
        ImportOverlay.Visibility = Visibility.Collapsed;
        // The first imported name is selected and shown in detail. The other imported servers
        // appear in the rebuilt list.
        BuildList(names[0]);
        ShowDetail(names[0]);
        ShowResult($"Importado: {string.Join(", ", names)}. Conectando…", true, true);
        // All imported servers are restarted at the same time, and the code continues only when
        // every restart has finished.
        await Task.WhenAll(names.Select(n => Mcp.Restart(n)));
        // Refreshes whichever server is on screen by then, which may have changed during the
        // restarts.
        if (_sel != null) RefreshStatus();
        var ok = names.Count(n => Mcp.Get(n)?.Status == "conectado");
        // The message is green only when every server connected. Otherwise it is neutral, for
        // example "2 de 3 servidor(es) conectado(s)."
        ShowResult($"{ok} de {names.Count} servidor(es) conectado(s).", ok == names.Count, info: ok != names.Count);
    }
}
