/*
 * Routes the chat window's keyboard and mouse input. The prompt box handles clipboard pastes, the
 * slash-command popup, prompt history and Enter-to-send. The mic button records audio, shows live
 * level bars, and inserts the Whisper transcription at the caret. The model chip opens a
 * searchable popup that lists recent and per-provider models and saves the picked one to the
 * settings. The `_running`, `_rec` and `_transcribing` flags make sure sending, recording and
 * transcribing each run one at a time.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks run in priority order: clipboard paste, then slash-popup navigation, then history
    /// recall, then Enter-to-send; each branch that handles the key returns early so later branches
    /// never see it.
    /// </summary>
    void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V com imagem na área de transferência → anexa como screenshot
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.V)
        {
            // An image is pasted as an attachment only when the clipboard holds no text as well,
            // so mixed clipboard content falls through to the TextBox's normal text paste.
            if (Clipboard.ContainsImage() && !Clipboard.ContainsText())
            {
                PasteClipboardImage();
                e.Handled = true;
                return;
            }
            // A file list from Explorer is attached file by file; null entries are skipped.
            if (Clipboard.ContainsFileDropList())
            {
                foreach (var p in Clipboard.GetFileDropList())
                    if (p != null) AddFile(p);
                e.Handled = true;
                return;
            }
        }

        // While the popup is open it takes the navigation keys, so Up/Down move the selection here
        // and don't recall history.
        if (SlashPopup.IsOpen)
        {
            if (e.Key is Key.Up or Key.Down)
            {
                // The new index is kept within the list's bounds, so pressing Down on the last
                // entry stays on it instead of wrapping.
                SlashList.SelectedIndex = Math.Clamp(SlashList.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, SlashList.Items.Count - 1);
                SlashList.ScrollIntoView(SlashList.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab)
            {
                CompleteSlash();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                SlashPopup.IsOpen = false;
                e.Handled = true;
                return;
            }
            // Enter executa o comando exato; só completa se você ainda estava digitando
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // If the typed text already equals "/" plus the selected command's name, nothing
                // here handles the key, and Enter falls through to the send branch below;
                // otherwise it only completes the name.
                var typed = Input.Text.Trim();
                if (SlashList.SelectedItem is ListBoxItem li && li.Tag is Cmd c)
                {
                    if (!typed.Equals("/" + c.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        CompleteSlash();
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        // ↑/↓ no campo vazio (ou explorando o histórico) relembra prompts anteriores
        if ((e.Key == Key.Up || e.Key == Key.Down) && _history.Count > 0)
        {
            // History is browsed only when the box is empty or still shows the entry last
            // recalled, so arrow keys inside edited text move the caret normally.
            if (Input.Text.Length == 0 || _histIdx >= 0 && Input.Text == _history[_histIdx])
            {
                // `_histIdx` of -1 means "not browsing". With three entries, Up goes -1→2→1→0 and
                // stops at 0; Down from 2 goes to 3, which is past the end and so resets to -1
                // with an empty box.
                if (e.Key == Key.Up) _histIdx = _histIdx < 0 ? _history.Count - 1 : Math.Max(0, _histIdx - 1);
                else if (_histIdx >= 0) _histIdx++;
                if (_histIdx >= _history.Count) { _histIdx = -1; Input.Text = ""; }
                else if (_histIdx >= 0) { Input.Text = _history[_histIdx]; Input.CaretIndex = Input.Text.Length; }
                e.Handled = true;
                return;
            }
        }

        // Shift+Enter is left alone so the TextBox can insert a newline; a plain Enter is always
        // consumed, but it only sends when nothing is already running.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            if (!_running) SendAsync();
        }
    }

    /// <summary>
    /// The same button acts as send or stop, depending on `_running`.
    /// </summary>
    void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_running) { Stop(); return; }
        SendAsync();
    }

    void Stop()
    {
        // Cancellation is best effort; any exception from Cancel, such as on an already disposed
        // source, is swallowed.
        try { _cts?.Cancel(); } catch { }
    }

    /// <summary>
    /// This is the single place where `_running` changes, so the button glyph, tooltip, placeholder
    /// and send state stay in step with it; starting a run also closes the slash popup.
    /// </summary>
    void SetRunning(bool running)
    {
        _running = running;
        SendBtn.Content = running ? "\uE71A" : "\uE74A";   // stop · send
        SendBtn.ToolTip = running ? "Interromper (Esc)" : "Enviar (Enter)";
        Placeholder.Text = running
            ? "Trabalhando…  (Esc para interromper)"
            : "Pergunte qualquer coisa, / para comandos, @ para contexto…";
        if (running) SlashPopup.IsOpen = false;
        UpdateSendState();

        // A frozen ScaleTransform (for example one shared from a style) can't be animated, so it
        // is swapped for a fresh one before the bounce.
        var st = SendBtn.RenderTransform as ScaleTransform;
        if (st == null || st.IsFrozen) SendBtn.RenderTransform = st = new ScaleTransform();
        var bounce = new DoubleAnimation(0.82, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 } };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
    }

    // ===================================================================
    // Microfone → texto (Whisper via OpenAI/Groq)
    // ===================================================================

    void Mic_Click(object sender, RoutedEventArgs e) => ToggleMic();

    /// <summary>
    /// Clicks are ignored while a transcription is in progress; otherwise the click starts
    /// recording if none is active, or stops it and transcribes.
    /// </summary>
    async void ToggleMic()
    {
        if (_transcribing) return;
        if (_rec == null) StartMic();
        else await StopMic(transcribe: true);
    }

    void StartMic()
    {
        // Without a configured speech provider, the user gets instructions instead of a recorder.
        if (Speech.AvailableProvider() == null)
        {
            AddNote(Speech.HowToEnable);
            return;
        }
        var rec = new MicRecorder();
        try { rec.Start(); }
        catch (Exception ex)
        {
            rec.Dispose();
            ShowToast("Microfone: " + ex.Message);
            return;
        }
        // `_rec` is set only after Start succeeds, so a failed start leaves the mic state
        // untouched and the recorder disposed.
        _rec = rec;

        RecLabel.Text = "Ouvindo…";
        RecTime.Visibility = Visibility.Visible;
        RecBars.Children.Clear(); _bars.Clear();
        // This builds 32 thin bars that form a scrolling level meter; `_bars` keeps them in
        // left-to-right order for the timer.
        for (int i = 0; i < 32; i++)
        {
            var b = new Rectangle { Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Res("Accent"), Margin = new Thickness(1.2, 0, 1.2, 0), VerticalAlignment = VerticalAlignment.Center };
            _bars.Add(b); RecBars.Children.Add(b);
        }
        RecordingPanel.Visibility = Visibility.Visible;
        Anim.Enter(RecordingPanel, 4, 200);
        Placeholder.Visibility = Visibility.Hidden;
        MicBtn.Content = "\uE71A";
        MicBtn.Foreground = Res("Err"); MicBtn.Background = Res("ErrDim");
        MicBtn.ToolTip = "Parar e transcrever (Enter)";
        Anim.Pulse(RecDot, 0.3, 700);

        // Every 50 ms the timer updates the elapsed m:ss label and shifts each bar's height one
        // slot left. It also puts the current level on the rightmost bar, 3 px plus Level×22, so
        // the meter scrolls right to left.
        _recTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _recTimer.Tick += (_, _) =>
        {
            if (_rec == null) return;
            var dt = _rec.Elapsed;
            RecTime.Text = $"{(int)dt.TotalMinutes}:{dt.Seconds:00}";
            for (int i = 0; i < _bars.Count - 1; i++) _bars[i].Height = _bars[i + 1].Height;
            _bars[^1].Height = 3 + _rec.Level * 22;
            // Recording stops by itself and transcribes at 120 seconds; the call is
            // fire-and-forget because a Tick handler can't await.
            if (dt.TotalSeconds >= 120) _ = StopMic(true);   // limite de segurança
        };
        _recTimer.Start();
    }

    /// <summary>
    /// Shuts down the recorder and either discards the audio or transcribes it into the prompt box;
    /// ResetMicUi runs on every path that gets past the null check.
    /// </summary>
    async Task StopMic(bool transcribe)
    {
        var rec = _rec;
        if (rec == null) return;
        // `_rec` is cleared before any awaiting, so a second call (the timer limit racing a click)
        // sees null and returns at once, and the Tick handler stops touching the recorder.
        _rec = null;
        _recTimer?.Stop();
        byte[] wav;
        // If stopping fails, the audio is treated as empty, so it takes the "too short" path.
        try { wav = rec.Stop(); } catch { wav = []; }

        if (!transcribe) { ResetMicUi(); return; }
        // Audio shorter than 16044 bytes is rejected without calling the speech service.
        if (wav.Length < 16044) { ResetMicUi(); ShowToast("Gravação curta demais."); return; }

        // estado: transcrevendo
        _transcribing = true;
        RecLabel.Text = "Transcrevendo…";
        RecTime.Visibility = Visibility.Collapsed;
        foreach (var b in _bars) b.Height = 3;
        Anim.Pulse(RecBars, 0.35, 500);

        try
        {
            using var cts = new CancellationTokenSource();
            var text = await Speech.Transcribe(wav, cts.Token);
            if (text.Length == 0) { ShowToast("Não entendi nada — tente de novo mais perto do microfone."); return; }
            // insere na posição do cursor
            var ins = Input.CaretIndex;
            // A space goes in only when the caret follows a non-space character. For "hello|" plus
            // "world", pre is " ", the text becomes "hello world", and the caret lands at 5+1+5 =
            // 11.
            var pre = ins > 0 && !char.IsWhiteSpace(Input.Text[ins - 1]) ? " " : "";
            Input.Text = Input.Text.Insert(ins, pre + text);
            Input.CaretIndex = ins + pre.Length + text.Length;
        }
        catch (Exception ex) { ShowToast("Falha na transcrição: " + ex.Message); }
        finally
        {
            // This runs on every exit, including the early return for an empty transcription, so
            // `_transcribing` never stays stuck true.
            _transcribing = false;
            Anim.Stop(RecBars, 1);
            ResetMicUi();
            Input.Focus();
        }
    }

    void ResetMicUi()
    {
        Anim.Stop(RecDot, 1);
        RecordingPanel.Visibility = Visibility.Collapsed;
        Placeholder.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        MicBtn.Content = "\uE720";
        // ClearValue drops the local values set in StartMic, so the button goes back to its styled
        // colours.
        MicBtn.ClearValue(ForegroundProperty);
        MicBtn.ClearValue(BackgroundProperty);
        MicBtn.ToolTip = "Falar (Ctrl+M)";
    }

    void ModelChip_Click(object sender, RoutedEventArgs e)
    {
        // A click that arrives within 350 ms of the popup closing is ignored. If the same click on
        // the chip also closed the popup, it then doesn't reopen it.
        if ((DateTime.UtcNow - _modelPopupClosedAt).TotalMilliseconds < 350) return;
        if (ModelPopup.IsOpen) ModelPopup.IsOpen = false;
        else OpenModelPopup();
    }

    void OpenModelPopup()
    {
        if (!ModelChip.IsVisible) return;
        var top = ModelChip.TranslatePoint(new Point(0, 0), RootGrid).Y;   // coordenadas locais do pai
        // `space` is the room above the chip minus a 50 px margin; `below` is the room under it
        // minus 12 px.
        double space = top - 50, below = RootGrid.ActualHeight - (top + ModelChip.ActualHeight) - 12;
        bool above = space >= below || space >= 500;                       // livre entre o topo da janela e o chip
        ModelPopup.Placement = above ? PlacementMode.Top : PlacementMode.Bottom;
        ModelPopup.VerticalOffset = 0;
        // The list height is the chosen room minus 125 px, clamped to 170–380. Example: chip top
        // 600, grid 800, chip 30 high gives space 550 and below 158, so the popup opens above, and
        // 425 is clamped to 380.
        ModelList.MaxHeight = Math.Clamp((above ? space : below) - 125, 170, 380);
        ModelPopup.IsOpen = true;
    }

    void ModelPopup_Closed(object sender, EventArgs e) => _modelPopupClosedAt = DateTime.UtcNow;

    void ModelPopup_Opened(object sender, EventArgs e)
    {
        ModelSearch.Text = "";
        BuildModelList("");
        Anim.Enter(ModelPopupRoot, 6, 180);
        // Focus is set through the dispatcher at Input priority so that it runs after the popup's
        // content is loaded and can take keyboard focus.
        Dispatcher.BeginInvoke(() => { ModelSearch.Focus(); Keyboard.Focus(ModelSearch); }, DispatcherPriority.Input);
    }

    void ModelSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ModelSearchHint.Visibility = ModelSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        BuildModelList(ModelSearch.Text);   // filtra ao digitar, como num campo de busca
    }

    /// <summary>
    /// The display name is used only when it is non-empty and differs from the id; otherwise the id
    /// goes through PrettyModel.
    /// </summary>
    static string ModelLabel(ModelInfo m) => m.Name.Length > 0 && m.Name != m.Id ? m.Name : PrettyModel(m.Id);

    /// <summary>
    /// 128000 → "128k", 1500000 → "1.5M", 2000000 → "2M"; values below 1000 give "0k".
    /// </summary>
    static string CtxLabel(int ctx) => ctx < 1_000_000 ? $"{ctx / 1000}k" : $"{ctx / 1_000_000.0:0.#}M";

    /// <summary>
    /// Section headers are neither hit-testable nor focusable, so they can't be selected. A null
    /// provider id gets a generic glyph instead of a provider logo, which is how the Recents header
    /// is drawn.
    /// </summary>
    ListBoxItem ModelSection(string title, string? providerId, int count, bool first)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, first ? 0 : 10, 0, 0) };
        sp.Children.Add(providerId == null
            ? new TextBlock { Text = "\uE81C", FontFamily = Icons, FontSize = 12, Foreground = Res("Faint"), VerticalAlignment = VerticalAlignment.Center }
            : ProviderLogo.Small(providerId, 14));
        sp.Children.Add(new TextBlock { Text = title, Foreground = Res("Muted"), FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = count.ToString(), Foreground = Res("Faint"), FontSize = 11, Margin = new Thickness(7, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return new ListBoxItem { IsHitTestVisible = false, Focusable = false, Content = sp, Padding = new Thickness(8, 6, 8, 3) };
    }

    ListBoxItem ModelItem(string pid, ModelInfo m, bool current, bool withProvider)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Columns: optional provider logo, the stretching name, the context badge, and a fixed 24
        // px slot for the checkmark, so names line up whether or not a row is current.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });

        if (withProvider)
        {
            var logo = ProviderLogo.Small(pid, 14);
            logo.Margin = new Thickness(0, 0, 9, 0);
            g.Children.Add(logo);
        }
        var t = new TextBlock { Text = ModelLabel(m), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, Foreground = current ? Res("Accent") : Res("Text"),
            FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal };
        Grid.SetColumn(t, 1);
        g.Children.Add(t);
        if (m.Ctx > 0)
        {
            var bd = new Border { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = Res("Surface3"), BorderBrush = Res("LineSoft"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 0, 6, 1),
                Child = new TextBlock { Text = CtxLabel(m.Ctx), FontSize = 10.5, Foreground = Res("Faint") } };
            Grid.SetColumn(bd, 2);
            g.Children.Add(bd);
        }
        if (current)
        {
            var chk = new TextBlock { Text = "\uE73E", FontFamily = Icons, FontSize = 11.5, Foreground = Res("Accent"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chk, 3);
            g.Children.Add(chk);
        }
        // The ModelRow tag is what PickModel reads; rows without one are ignored there.
        var li = new ListBoxItem { Content = g, Tag = new ModelRow(pid, m.Id) };
        li.ToolTip = Providers.GetDef(pid).Name + " · " + m.Id + (m.Ctx > 0 ? $"\nContexto: {m.Ctx:N0} tokens" : "");
        return li;
    }

    /// <summary>
    /// Rebuilds the whole list each time from settings and the cached provider models: Recents
    /// first, then one section per configured provider, then an empty-state or overflow row.
    /// </summary>
    void BuildModelList(string filter)
    {
        _modelFilter = filter;
        ModelList.Items.Clear();
        var s = Config.Settings;
        var q = filter.Trim();
        int shown = 0, total = 0;
        ListBoxItem? selected = null;

        // When the current model appears both under Recents and under its provider, the later
        // provider-section row wins as `selected`.
        void Add(ListBoxItem li, string pid, string mid)
        {
            ModelList.Items.Add(li);
            if (pid == s.Provider && mid == s.Model) selected = li;
        }

        // recentes (só sem busca) — os últimos realmente usados
        if (q.Length == 0)
        {
            var recent = new List<(string pid, ModelInfo m)>();
            // Recent keys have the form "provider|model". Keys with no bar or a bar at index 0 are
            // skipped, as are unconfigured providers and models that are no longer listed. At most
            // 4 are shown.
            foreach (var key in s.RecentModels)
            {
                var bar = key.IndexOf('|');
                if (bar <= 0) continue;
                var pid = key[..bar];
                if (!Providers.IsConfigured(pid)) continue;
                var mid = key[(bar + 1)..];
                var mi = Config.Current.Providers.GetValueOrDefault(pid)?.Models.FirstOrDefault(m => m.Id == mid);
                if (mi != null) recent.Add((pid, mi));
                if (recent.Count == 4) break;
            }
            if (recent.Count > 0)
            {
                ModelList.Items.Add(ModelSection("Recentes", null, recent.Count, true));
                foreach (var (pid, mi) in recent) Add(ModelItem(pid, mi, pid == s.Provider && mi.Id == s.Model, true), pid, mi.Id);
            }
        }

        foreach (var pid in Providers.ConfiguredIds())
        {
            var def = Providers.GetDef(pid);
            // Embedding models are left out of provider sections, and the query matches id or name
            // without regard to case; recents are not filtered this way.
            var models = (Config.Current.Providers.GetValueOrDefault(pid)?.Models ?? [])
                .Where(m => !m.Embedding)
                .Where(m => q.Length == 0 || m.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (models.Count == 0) continue;
            // Only the first header of the list gets no top margin, whether that is Recents or a
            // provider.
            ModelList.Items.Add(ModelSection(def.Name, pid, models.Count, ModelList.Items.Count == 0));
            foreach (var m in models)
            {
                total++;
                // All matches are counted in `total`, but only the first 500 rows are built across
                // all providers; the difference appears in the "refine the search" row.
                if (shown < 500) { shown++; Add(ModelItem(pid, m, pid == s.Provider && m.Id == s.Model, false), pid, m.Id); }
            }
        }

        if (ModelList.Items.Count == 0)
        {
            var any = Providers.ConfiguredIds().Any();
            var empty = new StackPanel { Margin = new Thickness(0, 14, 0, 14), HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(new TextBlock { Text = any ? "\uE721" : "\uE8D7", FontFamily = Icons, FontSize = 18, Foreground = Res("Faint"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
            empty.Children.Add(new TextBlock
            {
                Text = !any ? "Nenhum provedor conectado ainda.\nClique em “Provedores” aqui embaixo."
                     : q.Length > 0 ? "Nenhum modelo com “" + q + "”." : "A lista de modelos está vazia.\nClique em “Atualizar” aqui embaixo.",
                Foreground = Res("Muted"), FontSize = 12.5, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            ModelList.Items.Add(new ListBoxItem { IsHitTestVisible = false, Focusable = false, Content = empty });
        }
        else if (total > shown)
        {
            ModelList.Items.Add(new ListBoxItem { IsHitTestVisible = false, Focusable = false,
                Content = new TextBlock { Text = $"… +{total - shown} modelos. Refine a busca.", Foreground = Res("Faint"), FontSize = 12, Margin = new Thickness(2, 4, 0, 4) } });
        }
        // Selecting and scrolling to the current model means the popup opens showing it.
        if (selected != null) { selected.IsSelected = true; ModelList.ScrollIntoView(selected); }
    }

    /// <summary>
    /// Saves the choice as the active provider/model and moves its key to the front of the recent
    /// list.
    /// </summary>
    void PickModel(ListBoxItem item)
    {
        if (item.Tag is not ModelRow mr) return;
        var s = Config.Settings;
        s.Provider = mr.ProviderId;
        s.Model = mr.ModelId;
        var key = mr.ProviderId + "|" + mr.ModelId;
        // Old copies of the key are removed before inserting at index 0, so the list has no
        // duplicates. It is trimmed to 6 entries, while BuildModelList shows up to 4 of them.
        s.RecentModels.RemoveAll(x => x == key);
        s.RecentModels.Insert(0, key);
        if (s.RecentModels.Count > 6) s.RecentModels.RemoveRange(6, s.RecentModels.Count - 6);
        Config.Save();
        RefreshChips();
        ModelPopup.IsOpen = false;
        Input.Focus();
    }

    void ModelList_Click(object sender, MouseButtonEventArgs e)
    {
        // The click may start on any inner element of a row, so the code walks up the visual tree
        // to the enclosing ListBoxItem before picking.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not ListBoxItem) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (d is ListBoxItem li) PickModel(li);
    }
}
