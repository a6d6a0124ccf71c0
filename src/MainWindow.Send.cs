/*
 * Drives the chat composer and the window chrome around it: the sidebar, history and model search,
 * the settings window and the help pane. SendAsync takes the trimmed input and sends it one of
 * three ways: to a shell shortcut, to a slash command, or as a user message built with attachments
 * and expanded mentions. RunMessage then runs the agent on a worker thread. BuildEvents marshals
 * the agent callbacks back through the Dispatcher to stream text, thinking, tool cards, usage and
 * approval prompts. One CancellationTokenSource in _cts covers a single send; SendAsync's finally
 * disposes it and then saves the session and refreshes the UI.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Solsavik.Core;
using Solsavik.Ui;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using SColors = System.Windows.Media.Colors;

namespace Solsavik;

public partial class MainWindow : Window
{
    /// <summary>
    /// Animates Width from the current ActualWidth to SidebarWidth or 0. The early return skips
    /// only animated calls with no change, so a call with animate false always reapplies the width.
    /// </summary>
    private void SetSidebar(bool open, bool animate = true)
    {
        if (_sidebarOpen == open && animate) return;
        _sidebarOpen = open;
        double target = open ? SidebarWidth : 0;
        if (animate)
        {
            var anim = new DoubleAnimation(Sidebar.ActualWidth, target, new Duration(TimeSpan.FromMilliseconds(240)))
                        { EasingFunction = Anim.EaseOut };
            // An active animation keeps holding the property, so it is cleared with null before
            // the final Width is set as the base value; otherwise later direct assignments would
            // not show.
            anim.Completed += (_, _) => { Sidebar.BeginAnimation(WidthProperty, null); Sidebar.Width = target; };
            Sidebar.BeginAnimation(WidthProperty, anim);
        }
        else { Sidebar.BeginAnimation(WidthProperty, null); Sidebar.Width = target; }
        // The right border is removed as soon as the sidebar closes, so a zero-width sidebar draws
        // no edge line.
        Sidebar.BorderThickness = new Thickness(0, 0, open ? 1 : 0, 0);
    }

    private void SidebarToggle_Click(object sender, RoutedEventArgs e) => ToggleSidebar();
    private void ToggleSidebar()
    {
        // A manual toggle clears the auto-hidden flag and stores the preference, so AdaptSidebar
        // only reopens a sidebar the user left open.
        bool open = !_sidebarOpen;
        _sidebarAutoHidden = false;
        Config.Settings.SidebarOpen = open;
        SetSidebar(open);
        SaveState();
    }

    /// <summary>Janela estreita: oculta a barra lateral; reabre ao alargar (princípio conteúdo-primeiro).</summary>
    private void AdaptSidebar()
    {
        // Below 880 px an open sidebar is hidden and marked auto-hidden. At 880 px or more it
        // reopens only if it was auto-hidden and the saved preference is open. For example,
        // narrowing to 800 hides it, and widening to 1000 brings it back, but not after the user
        // closed it.
        if (ActualWidth < 880 && _sidebarOpen) { _sidebarAutoHidden = true; SetSidebar(false); }
        else if (ActualWidth >= 880 && _sidebarAutoHidden && Config.Settings.SidebarOpen) { _sidebarAutoHidden = false; SetSidebar(true); }
    }

    private void FocusHistorySearch()
    {
        // Forces the sidebar open so the search box is visible before it takes focus.
        if (!_sidebarOpen) { _sidebarAutoHidden = false; SetSidebar(true); }
        HistorySearch.Focus(); HistorySearch.SelectAll();
    }
    private void HistorySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        HistorySearchHint.Visibility = HistorySearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        BuildHistory(HistorySearch.Text);
    }
    private void ModelSearch_KeyDown(object sender, KeyEventArgs e)
    {
        // Only items tagged with a ModelRow can be reached with the keyboard; other list items are
        // skipped.
        var rows = ModelList.Items.OfType<ListBoxItem>().Where(i => i.Tag is ModelRow).ToList();
        if ((e.Key == Key.Down || e.Key == Key.Up) && rows.Count > 0)
        {
            int i = ModelList.SelectedItem is ListBoxItem cur ? rows.IndexOf(cur) : -1;
            // With nothing selected, i starts at -1, so Down selects row 0. The clamp keeps Up on
            // row 0 and Down on the last row.
            i = Math.Clamp(i + (e.Key == Key.Down ? 1 : -1), 0, rows.Count - 1);
            ModelList.SelectedItem = rows[i]; ModelList.ScrollIntoView(rows[i]);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            var sel = ModelList.SelectedItem as ListBoxItem;
            // Enter picks the selection, or the first row when nothing valid is selected. With no
            // rows nothing is picked, but the key is still marked handled.
            if (sel?.Tag is ModelRow) PickModel(sel);
            else if (rows.Count > 0) PickModel(rows[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) { ModelPopup.IsOpen = false; e.Handled = true; }
    }
    private async void ModelRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Each configured provider is queried in turn. A failure only shows a toast and does not
        // stop the rest, and the list is rebuilt with the current filter afterwards.
        foreach (var id in Providers.ConfiguredIds().ToList())
        {
            try { await Providers.ListModels(id); } catch (Exception ex) { ShowToast($"{Providers.GetDef(id).Name}: {ex.Message}"); }
        }
        BuildModelList(_modelFilter);
        RefreshChips();
    }
    private void ModelProviders_Click(object sender, RoutedEventArgs e) { ModelPopup.IsOpen = false; OpenProviders(); }

    /// <summary>
    /// Gives Commands its callbacks into this window. Ct falls back to an empty token when no send
    /// is in progress, and StateChanged also resets _cmdCacheCwd.
    /// </summary>
    private CmdCtx MakeCtx() => new() { Session = _session, Ct = _cts?.Token ?? default, Print = md => AddNote(md, true), NewSession = NewSession, OpenProviders = () => OpenProviders(), OpenInstructions = () => OpenInstructions(), StateChanged = () => { RefreshChips(); _cmdCacheCwd = ""; }, SendPrompt = RunPrompt, SendMessage = RunMessage, LoadSession = LoadSession };

    private async Task SendAsync()
    {
        var text = Input.Text.Trim();
        // Does nothing while a send is running, and when there is neither text nor an attachment.
        if (_running || (text.Length == 0 && _attachments.Count == 0)) return;
        // Adds to recall history unless the text repeats the last entry; _histIdx is then reset to
        // -1.
        if (text.Length > 0 && (_history.Count == 0 || _history[^1] != text)) _history.Add(text);
        _histIdx = -1;
        Input.Clear(); SlashPopup.IsOpen = false;

        _stick = true;
        _cts = new CancellationTokenSource();
        try
        {
            SetRunning(true);

            // Atalhos do composer (sem anexos): !comando → terminal · /cmd → comando · resto → prompt.
            if (_attachments.Count == 0 && text.StartsWith('!'))
            {
                AddUser(text, null, null);
                await Commands.DirectShell(text[1..].Trim(), Config.Settings.Shell, MakeCtx());
                return;
            }
            if (_attachments.Count == 0 && text.StartsWith('/'))
            {
                // The command text is echoed through Commands.Redact rather than as typed.
                AddUser(Commands.Redact(text), null, null);
                // Input that only looks like a path ("/usr/bin") goes to the model as an ordinary prompt;
                // an unknown command name gets "Comando desconhecido" from TryRun.
                if (!await Commands.TryRun(text, MakeCtx()))
                {
                    // When TryRun returns false, the slash text is sent to the model as a plain
                    // prompt.
                    await RunPrompt(text);
                    return;
                }
                return;
            }

            // Attachments are cleared before the agent runs, so they are consumed even if the run
            // fails.
            var msg = BuildUserMessage(text);
            AddUserFromMessage(msg, true);
            ClearAttachments();
            await RunMessage(msg);
        }
        catch (OperationCanceledException) { AddInfo("⏹ Interrompido."); }
        catch (Exception ex) { Log.Error("envio", ex); AddError(ex.Message); }
        finally
        {
            // Runs after every branch, including the early returns: it closes the bubble and turn,
            // clears the running state, disposes the token source and then saves and refreshes.
            FinishAssistant();
            EndTurn();
            SetRunning(false);
            _cts?.Dispose(); _cts = null;
            _session.Save(); SaveState(); RefreshSidebar(); UpdateEmpty(); RefreshContext();
            Input.Focus();
        }
    }

    /// <summary>Mensagem do usuário no formato interno (anexos + expansão de menções).</summary>
    private JsonObject BuildUserMessage(string text)
    {
        // The model receives the expanded text plus each text attachment wrapped in arquivo tags,
        // while display keeps the raw input.
        var sb = new StringBuilder(Commands.ExpandMentions(text, Config.Settings.Cwd));
        var attsInfo = new JsonArray();
        var imageParts = new JsonArray();
        foreach (var a in _attachments)
        {
            if (a.Kind == "text")
            {
                sb.Append($"\n\n<arquivo nome=\"{a.Name}\">\n{a.Text}\n</arquivo>");
                // The line count is the number of newlines plus one: "a\nb" gives 2, and null or
                // empty text gives 1.
                attsInfo.Add(new JsonObject { ["kind"] = "text", ["name"] = a.Name, ["path"] = a.FilePath, ["lines"] = (a.Text ?? "").Count(c => c == '\n') + 1 });
            }
            else if (a.Image is not null)
            {
                imageParts.Add(new JsonObject { ["mime"] = a.Image.Mime, ["data"] = Convert.ToBase64String(a.Image.Data) });
                attsInfo.Add(new JsonObject { ["kind"] = "image", ["name"] = a.Name });
            }
        }
        // When nothing produced content, for example empty text with only image attachments, a
        // default sentence fills it in. The wording depends on whether any image was attached.
        if (sb.Length == 0)
        {
            sb.Append(imageParts.Count > 0 ? "Veja a(s) imagem(ns) anexada(s)." : "Veja o(s) arquivo(s) anexado(s).");
        }
        var msg = new JsonObject { ["role"] = "user", ["content"] = sb.ToString(), ["display"] = text };
        if (imageParts.Count > 0) msg["images"] = imageParts;
        if (attsInfo.Count > 0) msg["attachments"] = attsInfo;
        return msg;
    }

    /// <summary>
    /// Builds the same message shape as BuildUserMessage, but with no attachments.
    /// </summary>
    private Task RunPrompt(string prompt) => RunMessage(new JsonObject { ["role"] = "user", ["content"] = Commands.ExpandMentions(prompt, Config.Settings.Cwd), ["display"] = prompt });

    private async Task RunMessage(JsonObject msg)
    {
        // Reads the token of the current send, or CancellationToken.None when this is called with
        // no send active.
        var ct = _cts?.Token ?? CancellationToken.None;
        EndTurn();
        // The turn gets a deep copy, so its view of the message is separate from the object handed
        // to the agent.
        BeginTurn((JsonObject)msg.DeepClone(), Config.Settings.Model ?? "", animate: true);
        var ev = BuildEvents(ct);
        try
        {
            // Runs the agent off the UI thread, so the window stays responsive while BuildEvents
            // posts updates back.
            await Task.Run(() => Agent.Run(_session, msg, ev, ct));
        }
        catch (OperationCanceledException) { FinishAssistant(); AddInfo("⏹ Interrompido."); }
        catch (Exception ex) { FinishAssistant(); Log.Error("agente", ex); string em = Providers.Explain(ex.Message); if (msg["images"] != null && (em.Contains("image", StringComparison.OrdinalIgnoreCase) || em.Contains("vision", StringComparison.OrdinalIgnoreCase))) em += "\n\nEste modelo talvez não aceite imagens — escolha um modelo com visão (ex.: GPT-4o, Claude, Gemini)."; AddError(em); }
        // Reached after success and after either handled exception, so the bubble, turn and empty
        // state are always settled.
        FinishAssistant();
        EndTurn();
        UpdateEmpty();
    }

    /// <summary>
    /// Every callback arrives on the agent's worker thread. Most use Dispatcher.Invoke, which makes
    /// the agent wait until the UI has applied each event and keeps them in order.
    /// </summary>
    private AgentEvents BuildEvents(CancellationToken ct) => new()
    {
        OnTurnStart = () => Dispatcher.Invoke(() => { FinishAssistant(); ShowTyping(); RefreshSidebar(); }),
        OnText = d => Dispatcher.Invoke(() => { HideTyping(); FinishThinking(); _cur ??= NewAssistant(true); _cur.Text.Append(d); _cur.Dirty = true; }),
        OnThinking = d => Dispatcher.Invoke(() => { HideTyping(); _think ??= NewThink(); _think.Text.Append(d); _think.Dirty = true; }),
        OnToolStart = (id, name, summary) => Dispatcher.Invoke(() => { HideTyping(); FinishAssistant(); AddToolCard(id, name, summary, animate: true); }),
        OnToolResult = (id, ok, output) => Dispatcher.Invoke(() => { if (_cards.TryGetValue(id, out var c)) FinishToolCard(c, ok, output); }),
        OnToolProgress = line => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Output goes to the last card that is still running; lines arriving with no running
            // card are dropped.
            var card = _cards.Values.LastOrDefault(c => c.Running); if (card == null) return;
            card.Live.Append(line);
            // Keeps only the newest 20000 characters: at 20500, the first 500 are removed.
            if (card.Live.Length > 20000) card.Live.Remove(0, card.Live.Length - 20000);
            card.Output.Text = card.Live.ToString();
            // A collapsed card expands on its first progress line.
            if (card.Body.Visibility != Visibility.Visible) SetCardExpanded(card, true);
        }),
        OnTodos = todos => Dispatcher.Invoke(() => UpdateTodos(todos)),
        OnInfo = t => Dispatcher.Invoke(() => AddInfo(t)),
        OnUsage = (i, o) => Dispatcher.Invoke(() => { if (_turn is { } t) { t.In += i; t.Out += o; } RefreshContext(); }),
        RequestApproval = req =>
        {
            // Invoke only shows the approval prompt. The agent awaits tcs.Task, which ShowApproval
            // completes when the user chooses.
            var tcs = new TaskCompletionSource<ApprovalChoice>();
            Dispatcher.Invoke(() => { HideTyping(); ShowApproval(req, tcs, ct); });
            return tcs.Task;
        },
    };

    private void OpenSettings(string page = "", bool projectTab = false)
    {
        // Only one settings window exists at a time; a second request navigates the open one and
        // brings it forward.
        if (_settings is not null)
        {
            if (!string.IsNullOrEmpty(page)) _settings.Navigate(page, projectTab);
            _settings.Activate();
            return;
        }
        _settings = new SettingsWindow(page, projectTab) { Owner = this };
        // ShowDialog blocks until the window closes, and finally clears _settings even if it
        // throws. The refreshes below then pick up any changed settings.
        try { _settings.ShowDialog(); } finally { _settings = null; }
        RefreshSidebar(); RefreshChips(); RefreshMcpStatus(); ApplyBackground(); _cmdCacheCwd = "";
    }
    private void OpenProviders() => OpenSettings("providers");             // modelos/provedores: Configurações > Provedores
    private void OpenInstructions(bool projectTab = false) => OpenSettings("instructions", projectTab); // instruções: Configurações > Instruções

    private void Providers_Click(object sender, RoutedEventArgs e) => OpenProviders();
    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void Mascot_MouseUp(object sender, MouseButtonEventArgs e) => ToggleHelp();
    private void Mascot_Click(object sender, RoutedEventArgs e) => ToggleHelp();

    private void ToggleHelp()
    {
        if (!_helpWired)
        {
            // The handlers and the host are attached only on the first toggle.
            _helpWired = true;
            MascotPane.CloseRequested += ToggleHelp;
            MascotPane.Host = new MascotHost
            {
                RunCommand = async (name, args) =>
                {
                    // Runs a built-in command with Print captured into a buffer, so its output
                    // goes back to the help pane instead of the chat.
                    var cmd = Commands.Builtin.FirstOrDefault(c => c.Name == name);
                    if (cmd == null) return "Comando não encontrado.";
                    var sb = new StringBuilder();
                    var ctx = MakeCtx();
                    ctx.Print = md => sb.AppendLine(md);
                    await cmd.Run(args, ctx);
                    return sb.ToString();
                },
                Conversation = MascotConversation,
                Open = p => OpenSettings(p is "general" or "appearance" or "instructions" or "providers" or "mcp" or "about" ? p : "providers"),
            };
        }
        bool show = MascotPane.Visibility != Visibility.Visible;
        var tt = MascotPane.RenderTransform as TranslateTransform;
        // Creates the slide transform when the pane has none yet, so both directions animate the
        // same object.
        if (tt == null) { tt = new TranslateTransform(); MascotPane.RenderTransform = tt; }
        if (show)
        {
            MascotPane.Visibility = Visibility.Visible;
            MascotPane.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(220))) { EasingFunction = Anim.EaseOut });
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(36, 0, new Duration(TimeSpan.FromMilliseconds(260))) { EasingFunction = Anim.EaseOut });
            return;
        }
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(160))) { EasingFunction = Anim.EaseIn };
        // Collapses the pane only if the fade actually reached 0, so reopening during the fade-out
        // does not hide it.
        fade.Completed += (_, _) => { if (MascotPane.Opacity == 0) MascotPane.Visibility = Visibility.Collapsed; };
        tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, 28, new Duration(TimeSpan.FromMilliseconds(160))) { EasingFunction = Anim.EaseIn });
        MascotPane.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Resumo em texto das últimas mensagens da conversa aberta.</summary>
    private string MascotConversation(int max)
    {
        // Summarizes at most max of the latest messages.
        var recent = _session.Messages.TakeLast(max).ToList();
        if (recent.Count == 0) return $"A conversa aberta ('{_session.Title}') está vazia.";
        var sb = new StringBuilder($"Conversa: {_session.Title} ({_session.Messages.Count} mensagens; mostrando as últimas {recent.Count})\n\n");
        foreach (var m in recent)
        {
            string role = m["role"]?.ToString() ?? "";
            // Content may be a plain string or an array of parts, in which case only the parts
            // with text are joined; any other form yields an empty string.
            string text = m["content"] switch
            {
                JsonValue v => v.ToString(),
                JsonArray parts => string.Join(" ", parts.OfType<JsonObject>().Select(p => p["text"]?.ToString()).Where(t => t != null)),
                _ => "",
            };
            // Appends the names of the tools the message called.
            if (m["tool_calls"] is JsonArray calls)
                text += " [ferramentas: " + string.Join(", ", calls.Select(c => c?["function"]?["name"]?.ToString())) + "]";
            // Long entries are cut to 700 characters plus an ellipsis.
            if (text.Length > 700) text = text[..700] + "…";
            sb.AppendLine($"{role}: {text}");
        }
        return sb.ToString();
    }

    private void ApplyBackground()
    {
        var img = Theme.LoadBackground();
        // With no background image, both the image and the dim layer are collapsed.
        BgImage.Background = img != null ? new ImageBrush(img) { Stretch = Stretch.UniformToFill } : null;
        BgImage.Visibility = BgDim.Visibility = img == null ? Visibility.Collapsed : Visibility.Visible;
        BgDim.Opacity = Config.Settings.BackgroundDim;
        RefreshSettingsSummary();
    }

    private void RefreshInstructionsStatus() => RefreshSettingsSummary();
    private void RefreshMcpStatus() => RefreshSettingsSummary();
    private void RefreshSettingsSummary()
    {
        var bits = new List<string> { Theme.All.First(t => t.Id == Theme.Current).Name };
        int providers = Providers.ConfiguredIds().Count();
        // The provider count reads "nenhum provedor" for 0, "1 provedor" for 1 and "N provedores"
        // otherwise.
        bits.Add(providers == 1 ? "1 provedor" : providers == 0 ? "nenhum provedor" : $"{providers} provedores");
        var names = Mcp.Servers.Keys.ToList();
        int err = 0; bool busy = false;
        if (names.Count > 0)
        {
            // Mcp.Get may return null; such servers count as neither errored, connecting nor
            // connected.
            var statuses = names.Select(Mcp.Get).ToList();
            err = statuses.Count(c => c?.Status == "erro");
            busy = statuses.Any(c => c?.Status == "conectando");
            bits.Add($"MCP {statuses.Count(c => c?.Status == "conectado")}/{names.Count}");
        }
        SideSettingsText.Text = string.Join(" · ", bits);
        // The dot shows when there are no providers, an MCP error or a server still connecting. It
        // turns Err on any error and Warn otherwise, and its tooltip checks providers first, then
        // errors, then connecting.
        SideMcpDot.Visibility = providers == 0 || err > 0 || busy ? Visibility.Visible : Visibility.Collapsed;
        SideMcpDot.Fill = err > 0 ? Res("Err") : Res("Warn");
        SideMcpDot.ToolTip = providers == 0 ? "Nenhum provedor conectado: abra Configurações > Provedores"
                           : err > 0 ? $"{err} servidor(es) MCP com erro: abra Configurações > MCP"
                           : busy ? "Conectando servidores MCP…" : null;
    }
    private void NewChat_Click(object sender, RoutedEventArgs e) => NewSession();

    private void RefreshSidebar()
    {
        // Lists up to 300 recent sessions, drops those with no messages and reapplies the current
        // search text.
        _historyAll = Session.ListRecent(300).Where(s => s.MessageCount > 0).ToList();
        BuildHistory(HistorySearch.Text);
        RefreshSettingsSummary();
    }
}
