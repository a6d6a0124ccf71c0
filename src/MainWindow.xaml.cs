/*
 * Builds the tool-activity part of the chat for the current turn held in _turn. The first tool
 * call of a turn creates a collapsible activity group. Every later tool card lands in that same
 * group, which bumps its step count and, while live, shows what the agent is doing in its label. A
 * "Pensando" row fills the gap before any activity and is removed once a group appears.
 * FinishToolCard turns a card's pulsing dot into a success or error glyph, fills in capped output
 * and counts failures on the card's group. FinishGroup then writes the time, step and failure
 * summary and detaches the group, so the next tool call opens a new one.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Solsavik.Core;

namespace Solsavik;

public partial class MainWindow
{
    private bool _todoAllDone;
    private bool _composerInHero;

    private DateTime _modelPopupClosedAt;
    private SettingsWindow? _settings;
    private bool _helpWired;

    const double SidebarWidth = 268;
    bool _sidebarAutoHidden;

    DispatcherTimer? _updateTimer;
    CancellationTokenSource? _updateCts;
    bool _updating, _updateFailed;

    CancellationTokenSource? _cts;
    bool _running;
    readonly DispatcherTimer _renderTimer, _toastTimer;

    TurnView? _turn;
    AssistantView? _cur;
    ThinkView? _think;
    bool _allowClose;
    WindowState _prevState = WindowState.Normal;
    int _pasteCount;
    Ui.MicRecorder? _rec;
    DispatcherTimer _recTimer = null!;
    bool _transcribing;

    const int LargePasteChars = 2500;
    const int LargePasteLines = 50;

    readonly DispatcherTimer _draftTimer;
    bool _restoring;

    /// <summary>
    /// Win32 calls that find the monitor a window handle is on and read that monitor's bounds into
    /// a MONITORINFO struct.
    /// </summary>
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    /// Onde a ação está acontecendo agora: a pilha de atividades da interação em curso.
    /// Mostra as etapas abertas enquanto o agente está trabalhando.
    Panel ActivityPanel(bool live)
    {
        if (_turn == null) return Chat;            // histórico carregado: cai no chat
        // The group is created only on the first request in a turn, so consecutive tool cards
        // share it until FinishGroup sets Group back to null.
        _turn.Group ??= NewGroup(live);
        return _turn.Group.Details;
    }

    /// <summary>
    /// Creates the clickable header (icon, label, chevron) and a collapsed details panel with a
    /// left rule, then appends the group to the current turn's content. Callers must have a
    /// non-null _turn; ActivityPanel returns early when it is null, so calls through it hold this.
    /// </summary>
    ActivityGroup NewGroup(bool live)
    {
        // Removing the thinking row here matters because ShowTyping refuses to add one while a
        // group exists, so the group takes its place.
        HideTyping();
        var g = new ActivityGroup { Live = live };

        g.Icon = new TextBlock
        {
            Text = live ? "\uE895" : "\uE9D5", FontFamily = Icons, FontSize = 12,
            Foreground = Res("Accent"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0), Width = 13, TextAlignment = TextAlignment.Center,
        };
        // Only live groups spin; FinishGroup stops the spin and swaps the glyph.
        if (live) Solsavik.Ui.Anim.Spin(g.Icon);
        g.Label = new TextBlock
        {
            Text = live ? "Trabalhando…" : "Etapas", Foreground = Res("Muted"),
            FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 560,
        };
        g.Chevron = new TextBlock
        {
            Text = "\uE76C", FontFamily = Icons, FontSize = 9, Foreground = Res("Faint"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 1, 0, 0),
        };
        var headRow = new StackPanel { Orientation = Orientation.Horizontal };
        headRow.Children.Add(g.Icon); headRow.Children.Add(g.Label); headRow.Children.Add(g.Chevron);
        var headBox = new Border
        {
            Child = headRow, Padding = new Thickness(8, 5, 10, 5), CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Mostrar/ocultar o que o agente fez",
        };
        headBox.MouseEnter += (_, _) => { headBox.Background = Res("Surface3"); g.Label.Foreground = Res("Text"); };
        headBox.MouseLeave += (_, _) => { headBox.Background = Brushes.Transparent; g.Label.Foreground = Res("Muted"); };
        headBox.MouseLeftButtonUp += (_, _) => SetGroupOpen(g, !g.Open);

        g.Details = new StackPanel();
        g.DetailsBox = new Border
        {
            Child = g.Details, BorderBrush = Res("LineSoft"), BorderThickness = new Thickness(2, 0, 0, 0),
            Margin = new Thickness(14, 4, 0, 6), Padding = new Thickness(14, 0, 0, 0), Visibility = Visibility.Collapsed,
        };
        var box = new StackPanel { Margin = new Thickness(-8, 0, 0, 4) };
        box.Children.Add(headBox);
        box.Children.Add(g.DetailsBox);
        g.Root = new Border { Child = box };
        _turn!.Content.Children.Add(g.Root);
        if (live) Solsavik.Ui.Anim.Enter(g.Root, 6, 220);
        // With the ShowActivity setting on, the group starts expanded without animation, so the
        // chevron turns instantly and no Enter animation runs.
        if (Config.Settings.ShowActivity) SetGroupOpen(g, true, false);
        return g;
    }

    /// <summary>
    /// The chevron rotates to 90 degrees when open and back to 0 when closed; when animate is
    /// false, a 1 ms duration makes the turn effectively instant.
    /// </summary>
    void SetGroupOpen(ActivityGroup g, bool open, bool animate = true)
    {
        g.Open = open;
        g.DetailsBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        Solsavik.Ui.Anim.Rotate(g.Chevron, open ? 90 : 0, animate ? 180 : 1);
        if (open && animate) Solsavik.Ui.Anim.Enter(g.DetailsBox, 6, 200);
    }

    /// O que o agente está fazendo agora
    void SetActivityLabel(string text)
    {
        var g = _turn?.Group;
        if (g is not { Live: true }) return;   // numa conversa carregada não há o que atualizar
        // Long texts are cut to their first 90 characters plus an ellipsis, so a 120-character
        // summary shows as 91 characters.
        g.Label.Text = text.Length > 90 ? text[..90] + "…" : text;
    }

    /// <summary>
    /// Known tool names map to a present-tense verb for the live label. Names that Mcp.Resolve
    /// recognizes show their server and tool, and anything else shows the raw name.
    /// </summary>
    static string ToolVerb(string name) => name switch
    {
        "shell" => "Executando",
        "read_file" => "Lendo",
        "write_file" => "Criando",
        "edit_file" => "Editando",
        "list_dir" => "Listando",
        "glob" => "Procurando arquivos",
        "grep" => "Buscando no código",
        "web_search" => "Pesquisando na web",
        "web_fetch" => "Abrindo",
        "todo_write" => "Organizando tarefas",
        _ when Mcp.Resolve(name) is { } m => $"Usando {m.server} · {m.tool}",
        _ => name,
    };

    void FinishGroup()
    {
        var g = _turn?.Group;
        if (g == null) return;
        // Clearing Group first means SetActivityLabel and ActivityPanel stop targeting this group,
        // while local g keeps it for the summary below.
        _turn!.Group = null;
        Solsavik.Ui.Anim.StopSpin(g.Icon);
        // For a live group with no steps after 3.4 s the label reads "Pensou por 3s". With 2 steps
        // after 0.3 s, Math.Max lifts the time to 1, giving "Trabalhou por 1s · 2 etapas".
        // Non-live groups show only the step count, or "Raciocínio" when there were none.
        var secs = (DateTime.Now - g.Start).TotalSeconds;
        var steps = g.Steps == 1 ? "1 etapa" : $"{g.Steps} etapas";
        g.Label.Text = g.Live
            ? (g.Steps == 0 ? $"Pensou por {secs:0}s" : $"Trabalhou por {Math.Max(1, secs):0}s · {steps}")
            : (g.Steps == 0 ? "Raciocínio" : steps);
        // Failures are appended after the step text, so 2 failed steps add " · 2 com erro", and
        // the icon switches to the warning glyph and colour.
        if (g.Fails > 0) g.Label.Text += g.Fails == 1 ? " · 1 com erro" : $" · {g.Fails} com erro";
        g.Icon.Text = g.Fails > 0 ? "\uE7BA" : (g.Steps == 0 ? "\uE9D5" : "\uE73E");
        g.Icon.Foreground = g.Fails > 0 ? Res("Warn") : Res("Faint");
    }

    /// Bolinha de "pensando" enquanto nada aparece ainda
    void ShowTyping()
    {
        // At most one thinking row exists per turn, and none once an activity group is showing.
        if (_turn == null || _turn.Typing != null || _turn.Group != null) return;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 2) };
        row.Children.Add(new Solsavik.Ui.SolsavikMascot
        {
            Pixel = 1.6, Working = true, Interactive = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        row.Children.Add(new TextBlock
        {
            Text = "Pensando", Foreground = Res("Muted"), FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
        });
        var dots = Solsavik.Ui.Anim.TypingDots(Res("Accent"));
        dots.Margin = new Thickness(2, 3, 0, 0);
        dots.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(dots);
        _turn.Typing = row;
        _turn.Content.Children.Add(_turn.Typing);
        Solsavik.Ui.Anim.Enter(row, 4, 200);
    }

    void HideTyping()
    {
        if (_turn?.Typing is not { } t) return;
        _turn.Content.Children.Remove(t);
        _turn.Typing = null;
    }

    // ---- cards de ferramenta ----

    /// Rótulo em PT-BR pro que a ferramenta faz (o nome cru é inglês e técnico).
    static string ToolLabel(string name) => name switch
    {
        "shell" => "Shell", "read_file" => "Ler arquivo", "write_file" => "Criar arquivo",
        "edit_file" => "Editar arquivo", "list_dir" => "Listar pasta", "glob" => "Buscar arquivos",
        "grep" => "Buscar no código", "web_search" => "Pesquisar na web", "web_fetch" => "Abrir página",
        "todo_write" => "Tarefas",
        _ when Mcp.Resolve(name) is { } m => $"{m.server} · {m.tool}",
        _ when name.StartsWith("mcp__") => name[5..].Replace("__", " · "),
        _ => name,
    };

    /// <summary>
    /// Known tools get their own glyph from the Icons font, with glob and grep sharing one. Any
    /// name with the mcp__ prefix gets a common glyph, and everything else falls back to a default.
    /// </summary>
    static string ToolIcon(string name) => name switch
    {
        "shell" => "\uE756", "read_file" => "\uE8A5", "write_file" => "\uE710", "edit_file" => "\uE70F",
        "list_dir" => "\uE8B7", "glob" => "\uE721", "grep" => "\uE721",
        "web_search" => "\uE774", "web_fetch" => "\uE71B", "todo_write" => "\uE73A",
        _ when name.StartsWith("mcp__") => "\uE703",
        _ => "\uE713",
    };

    /// <summary>
    /// Builds a card with a clickable header and a hidden output body, places it in the turn's
    /// activity panel and registers it under id so FinishToolCard can complete it later.
    /// </summary>
    ToolCard AddToolCard(string id, string name, string summary, bool animate)
    {
        var card = new ToolCard { Name = name };

        // Cabeçalho: ícone + nome + resumo + status/chevron
        var head = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
        // There are five columns: icon, label, summary, status and chevron. Only the summary
        // column is star-sized, so it absorbs leftover width and its ellipsis trimming applies
        // there.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var ico = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(7), Background = Res("AccentDim"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = ToolIcon(name), FontFamily = Icons, Foreground = Res("Accent"), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var label = new TextBlock
        {
            Text = ToolLabel(name), Foreground = Res("Text"), FontSize = 12.8,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Newlines become spaces to keep the summary on one header line, while the tooltip keeps
        // the full original text. The tooltip is null when the summary is empty, so no blank
        // tooltip appears.
        var sum = new TextBlock
        {
            Text = summary.Replace('\n', ' '), Foreground = Res("Muted"), FontSize = 12.3, FontFamily = Mono,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = summary.Length > 0 ? summary : null,
        };
        // The status starts as a warning-coloured dot; FinishToolCard later replaces it with an
        // icon-font glyph.
        card.Status = new TextBlock
        {
            Text = "●", Foreground = Res("Warn"), FontSize = 11,
            Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        card.Chevron = new TextBlock
        {
            Text = "\uE70D", FontFamily = Icons, FontSize = 9, Foreground = Res("Faint"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The icon border has no column set, so it stays in column 0.
        Grid.SetColumn(label, 1); Grid.SetColumn(sum, 2); Grid.SetColumn(card.Status, 3); Grid.SetColumn(card.Chevron, 4);
        head.Children.Add(ico); head.Children.Add(label); head.Children.Add(sum);
        head.Children.Add(card.Status); head.Children.Add(card.Chevron);

        // Only live cards pulse; cards rebuilt from history start static.
        if (animate) Solsavik.Ui.Anim.Pulse(card.Status, 0.25, 550);

        // Corpo (saída) escondido
        card.Output = new Solsavik.Ui.SelText
        {
            FontFamily = Mono, FontSize = 12, Foreground = Res("Muted"),
            Margin = new Thickness(14, 10, 14, 10),
        };
        // Output taller than 280 scrolls inside the card instead of growing the chat.
        var outSv = new ScrollViewer { Content = card.Output, MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Rolar a saída da ferramenta (pode ter centenas de linhas) NÃO pode arrastar a
        // conversa nem cair na rolagem da janela: a roda fica retida aqui até o conteúdo
        // chegar na borda.
        outSv.PreviewMouseWheel += (_, e) =>
        {
            // Inside the output the wheel moves a third of
            // its delta. At the edge the full delta goes to ChatScroll. The event is always marked
            // handled, so the window's own scrolling never sees it.
            var canScrollUp = outSv.VerticalOffset > 0;
            var canScrollDown = outSv.VerticalOffset < outSv.ScrollableHeight;
            // For example, at offset 50 a wheel Delta of 120 moves the output to 10. The next
            // notch asks for -30, which ScrollViewer clamps to 0. Only the notch after that
            // scrolls the chat by 120.
            if ((e.Delta > 0 && canScrollUp) || (e.Delta < 0 && canScrollDown))
            { outSv.ScrollToVerticalOffset(outSv.VerticalOffset - e.Delta / 3.0); e.Handled = true; }
            else { ChatScroll.ScrollToVerticalOffset(ChatScroll.VerticalOffset - e.Delta); e.Handled = true; }
        };
        // The body starts collapsed; a header click, or a failed result with output, opens it.
        card.Body = new Border
        {
            Child = outSv,
            Background = Res("CodeBg"), Visibility = Visibility.Collapsed,
            BorderBrush = Res("LineSoft"), BorderThickness = new Thickness(0, 1, 0, 0),
        };

        // Clique no cabeçalho abre o output
        head.MouseLeftButtonUp += (_, _) => SetCardExpanded(card, card.Body.Visibility != Visibility.Visible);

        var inner = new StackPanel();
        inner.Children.Add(new Border { Child = head, Padding = new Thickness(10, 8, 12, 8) });
        inner.Children.Add(card.Body);

        card.Root = new Border
        {
            Child = inner, Background = Res("Surface3"), BorderBrush = Res("LineSoft"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 4, 0, 4),
            ClipToBounds = true,
        };
        card.Root.MouseEnter += (_, _) => card.Root.BorderBrush = Res("Line");
        card.Root.MouseLeave += (_, _) => card.Root.BorderBrush = Res("LineSoft");

        // Passing animate as live means live cards go into a spinning group, while with no current
        // turn ActivityPanel returns Chat and the card sits directly in the chat.
        AddToChat(card.Root, animate, ActivityPanel(animate));
        // Entra na pilha de atividades da interação: o agente vai mostrando o que faz
        // em vez de despejar caixas pelo chat.
        var grp = _turn?.Group;
        // Steps is counted for every card in a group, but the label only changes for live calls,
        // e.g. "Lendo: <summary>".
        if (grp != null)
        {
            grp.Steps++;
            if (animate) SetActivityLabel(ToolVerb(name) + (summary.Length > 0 ? ": " + summary.Replace('\n', ' ') : ""));
        }
        // The card keeps its own group reference so a failure can still be counted after
        // FinishGroup has detached the group from the turn.
        card.Group = _turn?.Group;
        _cards[id] = card;
        return card;
    }

    /// <summary>
    /// The chevron turns 180 degrees when open; the Enter animation runs only on opening.
    /// </summary>
    void SetCardExpanded(ToolCard c, bool open)
    {
        c.Body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        Solsavik.Ui.Anim.Rotate(c.Chevron, open ? 180 : 0, 180);
        if (open) Solsavik.Ui.Anim.Enter(c.Body, 4, 180);
    }

    void FinishToolCard(ToolCard c, bool ok, string output)
    {
        c.Running = false;
        // Stops the pulse started in AddToolCard before the dot becomes an icon-font glyph.
        Solsavik.Ui.Anim.Stop(c.Status, 1);
        c.Status.FontFamily = Icons;
        c.Status.FontSize = 11;
        c.Status.Text = ok ? "\uE73E" : "\uE711";
        c.Status.Foreground = ok ? Res("Ok") : Res("Err");

        // Saída gigante travava o chat; limita o total exibido.
        string shown = output.Length > 20000 ? output[..20000] + "\n… [truncado na tela]" : output;
        // A 25,000-character output shows its first 20,000 characters plus the truncation marker;
        // the card's text holds only that shown part.
        c.Output.Text = shown;
        if (!ok && c.Group != null) c.Group.Fails++;
        // A failed card with any output opens so the error is visible. An open shell card that
        // succeeded, or failed with empty output, collapses back to its header.
        if (!ok && shown.Length > 0) SetCardExpanded(c, true);
        else if (c.Name == "shell" && c.Body.Visibility == Visibility.Visible)
            SetCardExpanded(c, false); // shell resolvido: volta pra compacto
    }

}
