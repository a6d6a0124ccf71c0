/*
 * Drives the folder chip, the attach menu, the context-usage ring and the building and closing of
 * each assistant turn in the chat. Folder changes all go through SetCwd, which saves the setting,
 * clears _cmdCacheCwd and refreshes the chips; the recent list is built from the current folder
 * plus the folders of past sessions. The ring and its popup share ContextUsage, which prefers the
 * token count from the provider and falls back to an estimate. BeginTurn sets _turn so Target
 * sends new chat elements into that turn until EndTurn clears it, and RetryAsync wraps a resend in
 * the running, cancellation and save sequence.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class MainWindow
{
    // --- chip de pasta (menu de pasta recente + shell dos comandos) ----------
    //
    // Trocar a pasta é não-bloqueante: só chip + toast.

    private void FolderChip_Click(object sender, RoutedEventArgs e)
    {
        var s = Config.Settings;
        // The menu opens below the chip while the composer sits in the hero position and above it
        // otherwise, 330 wide.
        var menu = new PopMenu(FolderChip, _composerInHero ? PlacementMode.Bottom : PlacementMode.Top, 330)
            .Header("Pasta de trabalho");
        menu.Item("Escolher outra pasta…", PickFolder, s.Cwd, "\uE838");
        menu.Item("Abrir no Explorador de Arquivos", () =>
        {
            // The path is quoted so folders with spaces reach Explorer as one argument; any launch
            // failure is swallowed so the menu action never throws.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + s.Cwd + "\"") { UseShellExecute = true }); }
            catch { }
        }, icon: "\uE8A7");

        // RecentFolders puts the current folder first, so it is dropped here with the same
        // case-insensitive match to avoid listing it twice.
        var recents = RecentFolders().Where(p => !string.Equals(p, s.Cwd, StringComparison.OrdinalIgnoreCase)).ToList();
        if (recents.Count > 0)
        {
            menu.Separator().Header("Recentes");
            foreach (var p in recents)
            {
                // Trailing separators are trimmed so GetFileName returns the last segment instead
                // of an empty string; if the name is still empty, the full path is shown and the
                // parent folder becomes the subtitle.
                var name = Path.GetFileName(p.TrimEnd('\\', '/'));
                menu.Item(name.Length > 0 ? name : p, () => SetCwd(p), Path.GetDirectoryName(p.TrimEnd('\\', '/')) ?? p, "\uE8B7");
            }
        }

        // Shell usado pelos comandos do agente.
        menu.Separator().Header("Shell dos comandos");
        // PowerShell counts as selected for any Shell value other than "cmd", null included, so it
        // acts as the default.
        menu.Item("PowerShell", () => SetShell("powershell"), "Padrão do Windows, mais recursos", "\uE756",
            selected: s.Shell != "cmd");
        menu.Item("Prompt de Comando (cmd)", () => SetShell("cmd"), "Para scripts .bat e comandos clássicos", "\uE756",
            selected: s.Shell == "cmd");
        menu.Show();
    }

    private void PickFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Escolha a pasta de trabalho", InitialDirectory = Config.Settings.Cwd };
        // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) leaves the
        // folder unchanged.
        if (dlg.ShowDialog(this) == true) SetCwd(dlg.FolderName);
    }

    private void SetCwd(string path)
    {
        // A recent entry may have been removed after the menu was built; in that case nothing is
        // saved and only a toast is shown.
        if (!Directory.Exists(path)) { ShowToast("A pasta não existe mais: " + path); return; }
        Config.Settings.Cwd = path;
        Config.Save();
        // Clears _cmdCacheCwd so it no longer matches the new folder.
        _cmdCacheCwd = "";
        RefreshChips();
        RefreshInstructionsStatus();
        ShowToast("Pasta de trabalho: " + path);
    }

    /// <summary>
    /// Builds the recent-folder list with duplicates removed case-insensitively after trimming
    /// trailing separators, so "C:\a\" and "c:\A" count as one and the first spelling wins. Blank
    /// and no-longer-existing paths are skipped.
    /// </summary>
    private List<string> RecentFolders()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        // The current folder is checked first, then each history entry's folder in _historyAll
        // order.
        foreach (var p in new[] { Config.Settings.Cwd }.Concat(_historyAll.Select(h => h.Cwd)))
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (!seen.Add(p.TrimEnd('\\', '/'))) continue;
            if (!Directory.Exists(p)) continue;
            result.Add(p);
            // The cap of 7 includes the current folder, which FolderChip_Click filters out
            // afterwards.
            if (result.Count >= 7) break;
        }
        return result;
    }

    // --- compositor: "Anexar" (PopMenu ancorado no botão + opções rápidas) -----------
    //
    // `pasteLargeAsFile` e `showActivity` ficam em Config.Settings. Colar texto
    // grande vira anexo em vez de encher o campo; as etapas do agente podem
    // ficar sempre abertas.

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var s = Config.Settings;
        var menu = new PopMenu(AttachBtn, PlacementMode.Top, 330).Header("Anexar");
        menu.Item("Imagem ou arquivo…", PickFiles,
            "Também dá para arrastar e soltar ou colar (Ctrl+V)", "\uE8E5");
        // The paste item appears only if the clipboard holds an image when the menu is opened.
        if (Clipboard.ContainsImage())
            menu.Item("Colar imagem copiada", PasteClipboardImage, "Usa a imagem da área de transferência", "\uE77F");

        menu.Separator().Header("Opções");
        // Each option flips its setting, saves right away and confirms with a toast; the last
        // argument shows the current value as selected.
        menu.Item("Textos grandes viram anexo .txt", () =>
        {
            s.PasteLargeAsFile = !s.PasteLargeAsFile;
            Config.Save();
            ShowToast(s.PasteLargeAsFile
                ? "Textos grandes colados viram anexo .txt"
                : "Textos grandes são colados normalmente no campo");
        }, "Colagens com mais de ~2.500 caracteres ou 50 linhas", "\uE8A5", s.PasteLargeAsFile);
        menu.Item("Etapas do agente sempre abertas", () =>
        {
            s.ShowActivity = !s.ShowActivity;
            Config.Save();
            ShowToast(s.ShowActivity
                ? "As etapas do agente aparecem abertas"
                : "As etapas do agente ficam recolhidas (clique para ver)");
        }, "Raciocínio e ferramentas já expandidos na conversa", "\uE8FD", s.ShowActivity);

        menu.Separator();
        // Sends "/help" through the normal send path, as if the user had typed it; the returned
        // task is discarded.
        menu.Item("Ver comandos", () => { Input.Text = "/help"; _ = SendAsync(); }, icon: "\uE756", hint: "/help");
        menu.Item("Nova conversa", NewSession, icon: "\uE710", hint: "Ctrl+N");
        menu.Show();
    }

    /// <summary>
    /// Gets the limit for the configured provider and model, and whether that limit is known. Used
    /// is the provider-reported count when it is positive, 0 for a session with no messages, and
    /// otherwise the session's own estimate. Real records which of these applied.
    /// </summary>
    private (long Used, int Limit, bool Real, bool Known) ContextUsage()
    {
        var s = Config.Settings;
        int limit = Agent.ContextLimit(s.Provider ?? "", s.Model ?? "", out var known);
        bool real = _session.ContextTokens > 0;
        long used = real ? _session.ContextTokens : _session.Messages.Count == 0 ? 0 : _session.EstimateTokens();
        return (used, limit, real, known);
    }

    /// <summary>
    /// Formats the fraction as a percentage. A non-positive used gives "0%". Examples: 0.0004
    /// becomes 0.04, shown as "&lt;0.1%"; 0.053 becomes "5.3%"; 0.427 becomes "43%".
    /// </summary>
    private static string Pct(double frac, long used)
    {
        if (used <= 0) return "0%";
        var pct = frac * 100;
        if (pct < 0.1) return $"<{0.1:0.#}%";
        return pct < 10 ? $"{pct:0.#}%" : $"{pct:0}%";
    }

    /// <summary>
    /// For example, 0.85 gives Warn and 0.95 gives Err.
    /// </summary>
    private Brush CtxColor(double frac) // Accent < 70% · Warn < 90% · Err
        => frac >= 0.9 ? Res("Err") : frac >= 0.7 ? Res("Warn") : Res("Accent");

    /// Anel de uso de contexto no composer — só aparece com provedor e modelo
    /// configurados. Enche conforme usa a janela de contexto.
    private void RefreshContext()
    {
        var s = Config.Settings;
        // Without both a provider and a model there is no limit to measure against, so the ring is
        // hidden.
        if (string.IsNullOrEmpty(s.Provider) || string.IsNullOrEmpty(s.Model))
        {
            CtxBtn.Visibility = Visibility.Collapsed;
            return;
        }
        CtxBtn.Visibility = Visibility.Visible;
        var info = ContextUsage();
        // Clamped to 0..1 so a conversation past the limit shows a full ring and 100%.
        double frac = Math.Clamp((double)info.Used / info.Limit, 0, 1);
        CtxText.Text = Pct(frac, info.Used);
        // Mínimo de 2,5% da circunferência para mostrar que já há contexto gasto.
        CtxArc.Data = RingArc(info.Used > 0 ? Math.Max(frac, 0.025) : 0, 9, 9, 7.9);
        CtxArc.Stroke = CtxColor(frac);
        // ", estimativa" is appended whenever the count did not come from the provider.
        CtxBtn.ToolTip = $"Contexto da conversa: {FormatTokens(info.Used)} de {FormatTokens(info.Limit)} tokens ({Pct(frac, info.Used)})" +
            (info.Real ? "" : ", estimativa") +
            ".\nClique para ver detalhes ou resumir a conversa.";
    }

    /// <summary>
    /// Builds a popup with a heading, a percentage, a bar, the raw token counts and notes on
    /// whether the count is measured or estimated, followed by compact and new-conversation
    /// actions.
    /// </summary>
    private void Ctx_Click(object sender, RoutedEventArgs e)
    {
        var info = ContextUsage();
        double frac = Math.Clamp((double)info.Used / info.Limit, 0, 1);
        var color = CtxColor(frac);

        var panel = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        var head = new Grid();
        head.Children.Add(new TextBlock { Text = "Contexto da conversa", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Res("Text") });
        head.Children.Add(new TextBlock { Text = Pct(frac, info.Used), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = color, HorizontalAlignment = HorizontalAlignment.Right });
        panel.Children.Add(head);

        var track = new Grid { Height = 6, Margin = new Thickness(0, 9, 0, 9) };
        // The two star columns split the track in proportion to frac and 1 − frac. A used count
        // above zero keeps at least 0.012 so a sliver stays visible, and the 0.0001 floor keeps
        // the second column positive when the bar is full.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(frac, info.Used > 0 ? 0.012 : 0), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - frac, 0.0001), GridUnitType.Star) });
        var bgBar = new Border { CornerRadius = new CornerRadius(3), Background = Res("Line") };
        Grid.SetColumnSpan(bgBar, 2);
        track.Children.Add(bgBar);
        // With no column set, this border sits in column 0 and forms the filled part over the
        // full-width background.
        track.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = color });
        panel.Children.Add(track);

        panel.Children.Add(new TextBlock { Text = $"{info.Used:N0} de {info.Limit:N0} tokens", FontSize = 12, Foreground = Res("Muted") });
        panel.Children.Add(new TextBlock
        {
            Text = info.Real
                ? "Medido pelo provedor no último pedido."
                : "Estimativa — o número exato aparece depois da próxima resposta.",
            FontSize = 11.5, Foreground = Res("Faint"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0), MaxWidth = 290, HorizontalAlignment = HorizontalAlignment.Left,
        });
        // Shown when ContextLimit reported the model's window as unknown.
        if (!info.Known)
            panel.Children.Add(new TextBlock
            {
                Text = "O provedor não informa a janela deste modelo: usando 128 mil tokens como referência.",
                FontSize = 11.5, Foreground = Res("Faint"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0), MaxWidth = 290, HorizontalAlignment = HorizontalAlignment.Left,
            });

        var menu = new PopMenu(CtxBtn, PlacementMode.Top, 310, scroll: true).Custom(panel).Separator();
        // The click does nothing while a request is running; otherwise "/compact" goes through the
        // normal send path.
        menu.Item("Resumir conversa", () => { if (!_running) { Input.Text = "/compact"; _ = SendAsync(); } },
            "Libera espaço mantendo o essencial (/compact)", "\uE8FD");
        menu.Item("Nova conversa", NewSession, "Começa de novo com o contexto vazio", "\uE710", hint: "Ctrl+N");
        menu.Show();
    }

    /// Geometria `Data` do arco preenchido no anel de contexto (coordenadas
    /// locais do canvas).
    private static System.Windows.Media.Geometry? RingArc(double frac, double cx, double cy, double r)
    {
        // Returns no geometry for an empty ring. From 0.999 up, a full ellipse is drawn instead,
        // because an arc whose end lands on its start point draws nothing.
        if (frac <= 0) return null;
        if (frac >= 0.999)
        {
            var circle = new EllipseGeometry(new Point(cx, cy), r, r);
            circle.Freeze();
            return circle;
        }
        // Example: frac 0.25 gives a sweep of π/2, so the arc ends at (cx + r, cy), the 3 o'clock
        // point. The large-arc flag is set once the sweep passes π.
        double sweep = frac * 2 * Math.PI; // sentido horário desde o topo
        var figure = new PathFigure { StartPoint = new Point(cx, cy - r), IsClosed = false, IsFilled = false };
        figure.Segments.Add(new ArcSegment(
            new Point(cx + r * Math.Sin(sweep), cy - r * Math.Cos(sweep)),
            new Size(r, r), 0, sweep > Math.PI, SweepDirection.Clockwise, true));
        var g = new PathGeometry();
        g.Figures.Add(figure);
        // Freezing makes the geometry immutable, which WPF requires before it can be shared across
        // threads.
        g.Freeze();
        return g;
    }

    // --- Conversa ("turno" do Solsavik) -------------------------------------------------
    //
    // Cada pedido do usuário abre um TurnView: a linha do Solsavik (avatar + nome/modelo)
    // e, dentro dela, as etapas do agente e o texto do Solsavik. Ao terminar o turno
    // aparece um rodapé com copiar, tentar novamente, duração e tokens.
    private System.Windows.Controls.Panel Target => _turn?.Content ?? Chat;

    /// <summary>
    /// With no explicit target, elements go into the open turn's content, or straight into Chat
    /// when no turn is open. UpdateEmpty runs only when Chat has exactly one child, the first one
    /// added.
    /// </summary>
    private void AddToChat(FrameworkElement el, bool animate = true, System.Windows.Controls.Panel? target = null)
    {
        (target ?? Target).Children.Add(el);
        if (animate) Anim.Enter(el, 10, 280);
        if (Chat.Children.Count == 1) UpdateEmpty();
    }

    /// <summary>
    /// Builds the turn as a grid with a 38px avatar column and three auto rows: header, content and
    /// footer. The avatar spans the first two rows. The footer stays collapsed until EndTurn fills
    /// it in. The turn becomes _turn only after its root is in Chat, and the typing indicator
    /// appears only for animated, live turns.
    /// </summary>
    private TurnView BeginTurn(JsonObject? prompt, string model, bool animate)
    {
        var turn = new TurnView { Prompt = prompt, Model = model };

        var root = new Grid { Margin = new Thickness(0, 8, 0, 6) };
        turn.Root = root;
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Avatar: só a cabeça do gato, num selo com a cor de destaque.
        var avatar = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(9),
            Background = Res("AccentDim"), BorderBrush = Res("AccentDim2"), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new SolsavikMascot
            {
                // margem leve para centralizar a cabeça visualmente no selo.
                HeadOnly = true, Animate = false, Interactive = false, Pixel = 1.5,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1, 2, 0, 0),
            },
        };
        Grid.SetRowSpan(avatar, 2);
        root.Children.Add(avatar);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        header.Children.Add(new TextBlock { Text = "Solsavik", Foreground = Res("Text"), FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
        if (model.Length > 0)
            header.Children.Add(new TextBlock { Text = model, Foreground = Res("Faint"), FontSize = 12, Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(header, 1);
        root.Children.Add(header);

        turn.Content = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        Grid.SetColumn(turn.Content, 1);
        Grid.SetRow(turn.Content, 1);
        root.Children.Add(turn.Content);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 2, 0, 0), Visibility = Visibility.Collapsed, Opacity = 0.75 };
        var (copyBtn, copyLabel) = MiniButton("\uE8C8", "Copiar", "Copiar a resposta");
        copyBtn.Click += (_, _) =>
        {
            // Copies every non-empty trimmed text block of the turn, joined with blank lines.
            var text = string.Join("\n\n", turn.Texts.Select(x => x.Trim()).Where(x => x.Length > 0));
            if (text.Length == 0) { ShowToast("Nada para copiar."); return; }
            if (ClipUtil.Set(text)) ClipUtil.Flash(copyLabel, "Copiado ✓", "Copiar");
        };
        footer.Children.Add(copyBtn);
        var (retryBtn, _) = MiniButton("\uE72C", "Tentar novamente", "Reenviar este pedido");
        retryBtn.Click += (_, _) =>
        {
            // Retry is ignored while a request runs. It falls back to the session's last user
            // message when the turn has no prompt, and resends a deep clone so the resend has its
            // own copy of the JSON.
            if (_running) return;
            var msg = turn.Prompt ?? _session.LastUserMsg;
            if (msg == null) { ShowToast("Nada para repetir."); return; }
            _ = RetryAsync((JsonObject)msg.DeepClone());
        };
        footer.Children.Add(retryBtn);
        turn.Info = new TextBlock { Foreground = Res("Faint"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        footer.Children.Add(turn.Info);
        // The footer brightens to full opacity on hover and fades back to 0.75 when the pointer
        // leaves.
        footer.MouseEnter += (_, _) => Anim.Fade(footer, 1, 120);
        footer.MouseLeave += (_, _) => Anim.Fade(footer, 0.75, 200);
        turn.Footer = footer;
        Grid.SetColumn(footer, 1);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        Chat.Children.Add(root);
        if (animate) Anim.Enter(root, 10, 280);
        UpdateEmpty();
        _turn = turn;
        if (animate) ShowTyping();
        return turn;
    }

    /// Retry: reenvia o mesmo pedido num turno novo.
    private async Task RetryAsync(JsonObject msg)
    {
        // Repeats the steps of a normal send: the user bubble is shown again and the message runs
        // in a new turn. The finally block always closes the assistant output and the turn, clears
        // the running state, disposes the cancellation source, then saves and refreshes the
        // sidebar, context ring and input focus.
        if (_running) return;
        _stick = true;
        SetRunning(true);
        _cts = new CancellationTokenSource();
        try
        {
            AddUserFromMessage(msg, animate: true);
            await RunMessage(msg);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in the chat instead of propagating, since callers
            // discard this task.
            Log.Error("tentar novamente", ex);
            AddError(ex.Message);
        }
        finally
        {
            FinishAssistant();
            EndTurn();
            SetRunning(false);
            _cts?.Dispose();
            _cts = null;
            _session.Save();
            SaveState();
            RefreshSidebar();
            UpdateEmpty();
            RefreshContext();
            Input.Focus();
        }
    }

    /// Pílula de ação do rodapé (copiar / tentar novamente). Devolve o label do
    /// texto para `ClipUtil.Flash`.
    private (Button Button, TextBlock Label) MiniButton(string icon, string label, string tip)
    {
        // The label TextBlock is returned separately so ClipUtil.Flash can swap its text briefly.
        var txt = new TextBlock { Text = label };
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new TextBlock { Text = icon, FontFamily = Icons, FontSize = 11.5, Margin = new Thickness(0, 1, 6, 0) });
        body.Children.Add(txt);
        var b = new Button { Style = (Style)FindResource("Chip"), Content = body, FontSize = 12, Padding = new Thickness(7, 3, 7, 3), ToolTip = tip };
        return (b, txt);
    }

    // --- fechar o turno ----

    private void EndTurn(bool animate = true)
    {
        // Does nothing when no turn is open. The assistant output and the group are finished
        // before _turn is cleared.
        var t = _turn;
        if (t == null) return;
        HideTyping();
        FinishAssistant();
        FinishGroup();
        _turn = null;

        // Turno sem nada (cancelado antes da 1ª resposta): descarta sem rastro.
        if (t.Content.Children.Count == 0 && t.Texts.Count == 0)
        {
            Chat.Children.Remove(t.Root);
            return;
        }

        double secs = (DateTime.Now - t.Start).TotalSeconds;
        var bits = new List<string>();
        // The duration is shown only for animated turns; tokens are shown whenever input plus
        // output is positive.
        if (animate) bits.Add($"{secs:0.0}s");
        if (t.In + t.Out > 0) bits.Add(FormatTokens(t.In + t.Out) + " tokens");
        t.Info.Text = string.Join("  ·  ", bits);
        // The footer appears only if the turn has text to copy or a prompt to retry.
        t.Footer.Visibility = (t.Texts.Count > 0 || t.Prompt != null) ? Visibility.Visible : Visibility.Collapsed;
        if (animate && t.Footer.Visibility == Visibility.Visible) Anim.Fade(t.Footer, 0.75, 300);
    }

    /// <summary>
    /// Examples: 950 gives "950", 12345 gives "12.3k", 2500000 gives "2.5M".
    /// </summary>
    private static string FormatTokens(long n) => n < 1_000_000 ? (n < 1000 ? n.ToString() : (n / 1000.0).ToString("0.#") + "k") : (n / 1_000_000.0).ToString("0.##") + "M";

    /// <summary>
    /// Rebuilds a user bubble from a stored message, preferring "display" over "content". Images
    /// whose base64 fails to decode are skipped silently, and the mime type defaults to image/png.
    /// Only "text" attachments are kept, with the name defaulting to "arquivo.txt" and the line
    /// count to 0.
    /// </summary>
    private void AddUserFromMessage(JsonObject m, bool animate)
    {
        string text = m["display"]?.ToString() ?? m["content"]?.ToString() ?? "";
        var images = new List<(byte[] data, string mime)>();
        var imgs = m["images"] as JsonArray ?? new JsonArray();
        foreach (var n in imgs)
            try { images.Add((Convert.FromBase64String(n?["data"]?.ToString() ?? ""), n?["mime"]?.ToString() ?? "image/png")); } catch { }
        var atts = m["attachments"] as JsonArray ?? new JsonArray();
        var textAtts = atts.Where(a => a?["kind"]?.ToString() == "text")
            .Select(a => (a?["name"]?.ToString() ?? "arquivo.txt", a?["path"]?.ToString(), a?["lines"]?.GetValue<int>() ?? 0))
            .ToList();
        AddUser(text, images, textAtts, animate);
    }
}
