/*
 * Runs the provider settings page: a searchable list of AI providers on the left and a detail form
 * on the right where the user enters a key or URL, connects to fetch models, picks a default model
 * or removes a provider. BuildList fills ProvList with header rows and rows tagged by provider id.
 * Selecting a row runs ShowDetail, which fills the form and calls ShowModels to build the model
 * chips. Connect_Click copies the provider's saved config, awaits Setup.Connect and puts the copy
 * back if the call fails. _sel, _cts and _advancedOpen hold state shared across handlers, and
 * Changed is raised after each successful change to the saved config.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class ProvidersPage : UserControl
{
    /// <summary>
    /// Tag of the trailing "new custom provider" row; handlers compare _sel against it before
    /// treating _sel as a provider id.
    /// </summary>
    const string NewCustomKey = "__new_custom__";

    /// <summary>
    /// Tag of the last selected row; BuildList uses it to reselect the same provider after a
    /// rebuild. It stays null until the first selection.
    /// </summary>
    string? _sel;
    /// <summary>
    /// Token source of the running connect; each connect cancels and replaces it, and Cancel() lets
    /// the host abort it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Mirrors AdvancedCard's visibility so the toggle can invert it.
    /// </summary>
    bool _advancedOpen;

    /// <summary>
    /// Application.FindResource throws when the key is missing, and the cast throws if the resource
    /// is not a Brush.
    /// </summary>
    static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Raised after a default model is picked, a connect succeeds or a provider is removed.
    /// </summary>
    public event Action? Changed;

    public void Cancel() => _cts?.Cancel();

    // ------------------------------------------------------------------ ctor

    public ProvidersPage()
    {
        // The list is built after InitializeComponent because it reads SearchBox and fills
        // ProvList.
        InitializeComponent();
        BuildList();
        // Header rows carry no Tag, so this picks the first provider row; setting SelectedItem
        // raises SelectionChanged, which shows its detail.
        var first = ProvList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is string);
        if (first != null) ProvList.SelectedItem = first;
    }

    // ------------------------------------------------------------------ lista

    void BuildList(string? select = null)
    {
        // An empty query matches every provider.
        var q = SearchBox.Text.Trim();
        // The handler is detached while rows are cleared and re-added, so the rebuild raises no
        // detail updates; it is reattached before reselecting so that the final selection does.
        ProvList.SelectionChanged -= ProvList_SelectionChanged;
        ProvList.Items.Clear();

        // Case-insensitive match on the display name or the id, e.g. query "gem" matches a
        // provider named "Gemini".
        bool Match(string id) => q.Length == 0
            || Providers.GetDef(id).Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || id.Contains(q, StringComparison.OrdinalIgnoreCase);

        var configured = Providers.ConfiguredIds().Where(Match).ToList();
        // Saved ids that are neither catalog ids nor configured, i.e. custom providers saved but
        // not currently configured.
        var customs = Config.Current.Providers.Keys
            .Where(k => !Providers.CatalogIds.Contains(k) && !configured.Contains(k))
            .Where(Match).ToList();
        // Catalog providers not yet configured; configured ones appear only under the first
        // section.
        var catalog = Providers.CatalogIds.Where(c => !configured.Contains(c)).Where(Match).ToList();

        if (configured.Count > 0)
        {
            // Header shows the count, e.g. three configured providers give "CONECTADOS  ·  3".
            ProvList.Items.Add(Section($"CONECTADOS  ·  {configured.Count}"));
            foreach (var id in configured) ProvList.Items.Add(MakeItem(id));
        }
        if (catalog.Count + customs.Count > 0)
        {
            ProvList.Items.Add(Section("DISPONÍVEIS"));
            // Unconfigured custom providers come before catalog entries in the "available"
            // section.
            foreach (var id in customs.Concat(catalog)) ProvList.Items.Add(MakeItem(id));
        }
        // The add-custom row is always present, even when the search matches nothing.
        ProvList.Items.Add(MakeNewCustomItem());

        ProvList.SelectionChanged += ProvList_SelectionChanged;

        // An explicit id wins over the previous selection; if the target was filtered out, nothing
        // is selected and the detail panel keeps its current content.
        var target = select ?? _sel;
        var item = ProvList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == target);
        if (item != null) ProvList.SelectedItem = item;
    }

    /// <summary>
    /// Header row: not hit-testable, not focusable and without a Tag, so selection logic skips it.
    /// </summary>
    static ListBoxItem Section(string text) => new()
    {
        Content = new TextBlock { Text = text, Foreground = Res("Faint"), FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 10, 0, 2) },
        IsHitTestVisible = false,
        Focusable = false,
    };

    /// <summary>
    /// Builds one provider row whose Tag is the id, read back by the selection handler and by
    /// BuildList when reselecting.
    /// </summary>
    static ListBoxItem MakeItem(string id)
    {
        var d = Providers.GetDef(id);
        var pc = Config.Current.Providers.GetValueOrDefault(id);
        bool configured = Providers.IsConfigured(id);

        // Three columns: auto-sized badge, stretching text and auto-sized status dot.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(ProviderLogo.Badge(id, 32));

        var txt = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock
        {
            Text = d.Name,
            FontSize = 13.5,
            Foreground = Res("Text"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // pc is null for providers never saved, which counts as zero models.
        var modelCount = pc?.Models.Count ?? 0;
        // Unconfigured rows show "local", "custom" or a tagline, falling back to a generic "needs
        // key" text; configured rows show the model count with singular handling, e.g. 1 gives
        // "Conectado · 1 modelo" and 12 gives "Conectado · 12 modelos".
        txt.Children.Add(new TextBlock
        {
            Text = !configured
                    ? (d.NoKey ? "Local · sem chave"
                              : d.Custom ? "Personalizado"
                              : Taglines.GetValueOrDefault(id, "Precisa de chave de API"))
                    : modelCount == 1 ? "Conectado · 1 modelo" : $"Conectado · {modelCount} modelos",
            FontSize = 11.5,
            Foreground = configured ? Res("Muted") : Res("Faint"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(txt, 1);
        grid.Children.Add(txt);

        // The green dot is added only for configured providers.
        if (configured)
        {
            var dot = new System.Windows.Controls.Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = Res("Ok"), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Conectado",
            };
            Grid.SetColumn(dot, 2);
            grid.Children.Add(dot);
        }

        return new ListBoxItem
        {
            Content = grid,
            Tag = id,
            Style = (Style)Application.Current.FindResource("PopItem"),
            Padding = new Thickness(8, 7, 10, 7),
        };
    }

    /// <summary>
    /// Builds the add-custom row: a round icon badge with two lines of text, tagged with
    /// NewCustomKey and spaced from the rows above.
    /// </summary>
    static ListBoxItem MakeNewCustomItem()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new System.Windows.Controls.Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            BorderBrush = Res("AccentDim2"), BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "\uE710", FontFamily = (FontFamily)Application.Current.FindResource("Icons"),
                Foreground = Res("Accent"), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var txt = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = "Provedor personalizado", FontSize = 13.5, Foreground = Res("Accent") });
        txt.Children.Add(new TextBlock { Text = "Qualquer API compatível", FontSize = 11.5, Foreground = Res("Faint") });
        row.Children.Add(txt);

        return new ListBoxItem
        {
            Content = row,
            Tag = NewCustomKey,
            Style = (Style)Application.Current.FindResource("PopItem"),
            Padding = new Thickness(8, 7, 10, 7),
            Margin = new Thickness(0, 8, 0, 0),
        };
    }

    // ------------------------------------------------------------------ busca / seleção

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder hint shows only while the box is empty; each keystroke rebuilds the
        // list.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        BuildList();
    }

    void ProvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores cleared selections and header rows, which have no string Tag.
        if (ProvList.SelectedItem is not ListBoxItem it || it.Tag is not string id) return;
        // _sel is set before ShowDetail because clearing ModelFilter inside it triggers
        // ModelFilter_TextChanged, which reads _sel.
        _sel = id;
        ShowDetail(id);
        Anim.Enter(Detail, 8, 220);
        DetailScroll.ScrollToTop();
    }

    /// <summary>
    /// Shared by selection and Remove_Click to refill the whole form for one id or for the
    /// new-custom sentinel.
    /// </summary>
    void ShowDetail(string id)
    {
        // Clears the old result and any typed key so nothing carries over from the previous
        // provider.
        ResultBox.Visibility = Visibility.Collapsed;
        KeyBox.Password = ""; KeyPlain.Text = "";
        // Hiding copies KeyPlain.Text (just cleared) into the password box, so both fields end up
        // empty.
        SetKeyVisible(false);

        bool isNew = id == NewCustomKey;
        ProviderDef? d = isNew ? null : Providers.GetDef(id);
        // d is only null in the new-custom case, so the null-forgiving access is reached only when
        // d exists.
        bool custom = isNew || d!.Custom;

        CustomCard.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        // The advanced section opens by itself for custom and keyless providers, where the URL
        // usually matters.
        SetAdvanced(custom || (d?.NoKey ?? false));

        // Clearing the filter raises ModelFilter_TextChanged, which may render chips for _sel
        // before the explicit ShowModels call at the end.
        ModelFilter.Text = "";

        // New-custom branch: empty editable form, no key link, no remove button, no models; it
        // returns early.
        if (isNew)
        {
            BigBadge.Content = new System.Windows.Controls.Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(15),
                Background = Res("AccentDim"), BorderBrush = Res("AccentDim2"), BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "\uE710", FontFamily = (FontFamily)FindResource("Icons"), Foreground = Res("Accent"),
                    FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            TitleText.Text = "Provedor personalizado";
            DescText.Text = "LiteLLM, vLLM, Azure OpenAI, LocalAI, proxies corporativos… qualquer API compatível com OpenAI ou Anthropic.";
            SetPill("Novo", Res("Surface2"), Res("Muted"), Res("Faint"));
            NameBox.Text = ""; NameBox.IsEnabled = true;
            KindBox.SelectedIndex = 0;
            UrlBox.Text = "https://";
            UrlHint.Text = "Ex.: http://localhost:4000/v1 — o Solsavik chama {url}/models e {url}/chat/completions.";
            KeyState.Text = "Opcional para servidores locais. Fica criptografada no seu usuário do Windows.";
            GetKeyBtn.Visibility = Visibility.Collapsed;
            RemoveBtn.Visibility = Visibility.Collapsed;
            ConnectLabel.Text = "Adicionar e buscar modelos";
            ModelsSection.Visibility = Visibility.Collapsed;
            return;
        }

        // pc stays null for catalog providers that were never saved.
        var pc = Config.Current.Providers.GetValueOrDefault(id);

        BigBadge.Content = ProviderLogo.Badge(id, 52);
        TitleText.Text = d!.Name;
        // Without a text in Descriptions a generic line is built, e.g. kind "anthropic" gives "API
        // Anthropic em " followed by the base URL.
        DescText.Text = Descriptions.TryGetValue(id, out var desc) ? desc : $"API {(d.Kind == "anthropic" ? "Anthropic" : "compatível com OpenAI")} em {d.BaseUrl}";

        // Names of existing providers cannot be edited; only the new-custom form enables the box.
        NameBox.Text = d.Name; NameBox.IsEnabled = false;
        KindBox.SelectedIndex = d.Kind == "anthropic" ? 1 : 0;
        UrlBox.Text = d.BaseUrl;
        UrlHint.Text = d.Custom ? "" : "Só mude se usar um proxy ou endpoint alternativo. Deixe como está para o padrão.";

        // The "get key" button appears only when the definition has a key URL.
        GetKeyBtn.Visibility = d.KeyUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Remove appears whenever a saved config exists, even if the provider is not currently
        // configured.
        RemoveBtn.Visibility = pc != null ? Visibility.Visible : Visibility.Collapsed;
        ConnectLabel.Text = Providers.IsConfigured(id) ? "Reconectar e atualizar modelos" : "Conectar e buscar modelos";

        if (Providers.IsConfigured(id))
        {
            // FetchedAt is Unix milliseconds shown in local time; 0 means never fetched, and the
            // suffix is then omitted.
            var ts = pc != null && pc.FetchedAt > 0
                ? $" · atualizado {DateTimeOffset.FromUnixTimeMilliseconds(pc.FetchedAt).LocalDateTime:dd/MM HH:mm}"
                : "";
            // Set after SetPill, because SetPill clears the tooltip.
            SetPill("Conectado", new SolidColorBrush(Color.FromRgb(31, 51, 38)), Res("Ok"), Res("Ok"));
            Pill.ToolTip = $"{pc?.Models.Count ?? 0} modelos{ts}";
        }
        else if (d.NoKey)
            SetPill("Local", Res("Surface2"), Res("Muted"), Res("Warn"));
        else
            SetPill("Não configurado", Res("Surface2"), Res("Muted"), Res("Faint"));

        // The saved key is shown by its last characters only; Math.Min keeps the range valid for
        // short keys, e.g. key "abc" shows "…abc" and a longer key shows its last four.
        KeyState.Text = d.NoKey
            ? "Não precisa de chave. Deixe o servidor local rodando e clique em Conectar."
            : (d.ApiKey.Length > 0
                ? $"Chave salva (…{d.ApiKey[^Math.Min(4, d.ApiKey.Length)..]}), criptografada com a DPAPI do Windows. Deixe em branco para manter."
                : "As chaves ficam criptografadas com a DPAPI do Windows — só a sua conta consegue ler.");

        ShowModels(id);
    }

    /// <summary>
    /// Clearing the tooltip stops the connected state's model count from lingering on other pills.
    /// </summary>
    void SetPill(string text, Brush bg, Brush fg, Brush dot)
    {
        PillText.Text = text; PillText.Foreground = fg;
        Pill.Background = bg; PillDot.Fill = dot;
        Pill.ToolTip = null;
    }

    /// <summary>
    /// Rebuilds the model chips from scratch on every call; the section is hidden when the provider
    /// is not configured or has no models.
    /// </summary>
    void ShowModels(string id)
    {
        var pc = Config.Current.Providers.GetValueOrDefault(id);
        var models = pc?.Models ?? [];
        if (!Providers.IsConfigured(id) || models.Count == 0)
        {
            ModelsSection.Visibility = Visibility.Collapsed;
            return;
        }
        ModelsSection.Visibility = Visibility.Visible;

        // The filter matches model id or display name, ignoring case.
        var q = ModelFilter.Text.Trim();
        var shown = models.Where(m => q.Length == 0
            || m.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
            || m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Shows the total, or "shown of total" while filtering, e.g. "3 de 40".
        ModelCount.Text = q.Length == 0 ? $"{models.Count}" : $"{shown.Count} de {models.Count}";

        ModelChips.Children.Clear();
        var cur = Config.Settings;
        // At most 120 chips are created; the rest are summarized below.
        foreach (var m in shown.Take(120))
        {
            // Marks the chip that is the saved default provider/model pair.
            bool current = cur.Provider == id && cur.Model == m.Id;

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (current)
                content.Children.Add(new TextBlock
                {
                    Text = "\uE73E", FontFamily = (FontFamily)FindResource("Icons"), FontSize = 10,
                    Foreground = Res("Accent"), Margin = new Thickness(0, 2, 6, 0),
                });
            content.Children.Add(new TextBlock
            {
                Text = m.Name, FontSize = 12.3,
                Foreground = current ? Res("Accent") : Res("Text"),
            });
            // Context size is shown only when known: 128000 gives "128k" (integer division),
            // 1500000 gives "1.5M" using the current culture's decimal separator.
            if (m.Ctx > 0)
                content.Children.Add(new TextBlock
                {
                    Text = m.Ctx >= 1_000_000 ? $"  {m.Ctx / 1_000_000.0:0.#}M" : $"  {m.Ctx / 1000}k",
                    FontSize = 11, Foreground = Res("Faint"), VerticalAlignment = VerticalAlignment.Center,
                });

            var chip = new System.Windows.Controls.Border
            {
                Background = current ? Res("AccentDim") : Res("Surface"),
                BorderBrush = current ? Res("AccentDim2") : Res("LineSoft"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 6, 6),
                Child = content,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = m.Id,
            };
            // Hover: a borda realça; modelo atual ignora o hover (mantém a cor de destaque).
            chip.MouseEnter += (_, _) => { if (!current) chip.BorderBrush = Res("Line"); };
            chip.MouseLeave += (_, _) => { if (!current) chip.BorderBrush = Res("LineSoft"); };

            // Clicking a chip saves it as default, then re-renders so the highlight moves to it.
            chip.MouseLeftButtonUp += (_, _) =>
            {
                Config.Settings.Provider = id;
                Config.Settings.Model = m.Id;
                Config.Save();
                ShowModels(id);
                ShowResult($"Modelo padrão: {Providers.GetDef(id).Name} / {m.Id}", true);
                Changed?.Invoke();
            };
            ModelChips.Children.Add(chip);
        }
        // Counts the chips left out, e.g. 150 matches give "+30".
        if (shown.Count > 120)
            ModelChips.Children.Add(new TextBlock
            {
                Text = $"+{shown.Count - 120} — use o filtro", Foreground = Res("Faint"), FontSize = 12,
                Margin = new Thickness(4, 6, 0, 0),
            });
    }

    /// <summary>
    /// The hint shows only while empty; chips are re-rendered only for a real provider, never the
    /// new-custom form.
    /// </summary>
    void ModelFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        ModelFilterHint.Visibility = ModelFilter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_sel != null && _sel != NewCustomKey) ShowModels(_sel);
    }

    // ------------------------------------------------------------------ avançado

    void SetAdvanced(bool open)
    {
        // The chevron rotates to 90 degrees when open and back to 0 when closed.
        _advancedOpen = open;
        AdvancedCard.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        Anim.Rotate(AdvChevron, open ? 90 : 0, 180);
    }

    void AdvancedToggle_Click(object sender, RoutedEventArgs e)
    {
        SetAdvanced(!_advancedOpen);
        // The entry animation runs only when opening.
        if (_advancedOpen) Anim.Enter(AdvancedCard, 4, 180);
    }

    // ------------------------------------------------------------------ chave

    string KeyText => KeyPlain.Visibility == Visibility.Visible ? KeyPlain.Text : KeyBox.Password;

    /// <summary>
    /// The key lives in a PasswordBox or a plain TextBox; the text is copied across on each switch
    /// so it survives toggling.
    /// </summary>
    void SetKeyVisible(bool visible)
    {
        if (visible) { KeyPlain.Text = KeyBox.Password; KeyPlain.Visibility = Visibility.Visible; KeyBox.Visibility = Visibility.Collapsed; }
        else { KeyBox.Password = KeyPlain.Text; KeyBox.Visibility = Visibility.Visible; KeyPlain.Visibility = Visibility.Collapsed; }
        EyeBtn.Content = visible ? "\uED1A" : "\uE7B3"; // OffStatus / RedEye
    }

    /// <summary>
    /// Toggles to the state opposite of what is currently shown.
    /// </summary>
    void Eye_Click(object sender, RoutedEventArgs e) => SetKeyVisible(KeyPlain.Visibility != Visibility.Visible);

    /// <summary>
    /// Pastes the trimmed clipboard text into whichever key field is visible; empty clipboard text
    /// is ignored.
    /// </summary>
    void PasteKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var t = Clipboard.GetText().Trim();
            if (t.Length == 0) return;
            // Any exception from clipboard access is swallowed, leaving the key unchanged.
            if (KeyPlain.Visibility == Visibility.Visible) KeyPlain.Text = t; else KeyBox.Password = t;
        }
        catch { }
    }

    void KeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the key field runs the same handler as the connect button and stops the key
        // from bubbling further.
        if (e.Key == System.Windows.Input.Key.Enter) { Connect_Click(sender, e); e.Handled = true; }
    }

    void GetKey_Click(object sender, RoutedEventArgs e)
    {
        // Only real providers have a key page.
        if (_sel == null || _sel == NewCustomKey) return;
        var url = Providers.GetDef(_sel).KeyUrl;
        // Opens the URL through the shell; a failure to launch is ignored.
        if (url.Length > 0) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
    }

    // ------------------------------------------------------------------ resultado

    void ShowResult(string msg, bool ok)
    {
        // Success uses a fixed dark green and the Ok brush; errors use ErrDim and a fixed pink
        // text.
        ResultBox.Visibility = Visibility.Visible;
        ResultBox.Background = ok
            ? new SolidColorBrush(Color.FromRgb(31, 51, 38))
            : Res("ErrDim");
        ResultText.Foreground = ok
            ? Res("Ok")
            : new SolidColorBrush(Color.FromRgb(243, 160, 174));
        ResultText.Text = msg;
        Anim.Enter(ResultBox, 4, 200);
    }

    // ------------------------------------------------------------------ conectar

    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The disabled button also blocks connects started from the Enter key while one is
        // running.
        if (_sel == null || !ConnectBtn.IsEnabled) return;
        bool isNew = _sel == NewCustomKey;

        // Read from whichever key field is visible.
        var key = KeyText.Trim();
        var url = UrlBox.Text.Trim();
        string? name = null, kind = null;

        string id;
        if (isNew)
        {
            name = NameBox.Text.Trim();
            if (name.Length == 0) { ShowResult("Dê um nome ao provedor.", false); return; }
            // Only absolute URLs pass, e.g. "localhost:4000" without a scheme is rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out _)) { ShowResult("Informe uma URL base válida (ex.: http://localhost:8000/v1).", false); return; }
            id = Providers.CustomId(name);
            // A custom name can map onto a catalog id or a saved custom provider's id, and saving
            // under it would overwrite that provider. The first free suffix keeps them apart.
            var baseId = id;
            // Example: if the base id "foo" is taken, the loop tries "foo-2", then "foo-3", until
            // one is free.
            for (var n = 2; Providers.CatalogIds.Contains(id) || Config.Current.Providers.ContainsKey(id); n++) id = $"{baseId}-{n}";
            // Kind comes from the selected item's Tag and is null when nothing is selected.
            kind = (KindBox.SelectedItem as ComboBoxItem)?.Tag as string;
        }
        else
        {
            id = _sel!;
            var d = Providers.GetDef(id);
            // A key is required only for catalog providers that need one and have none saved.
            if (!d.NoKey && !d.Custom && key.Length == 0 && d.ApiKey.Length == 0)
            { ShowResult("Cole a chave de API.", false); return; }
            if (d.Custom)
            {
                kind = (KindBox.SelectedItem as ComboBoxItem)?.Tag as string;
                name = NameBox.Text.Trim();
            }
        }

        // Restaura o estado anterior se a conexão falhar (sem registrar como provedor ativo).
        var snapshot = Config.Current.Providers.TryGetValue(id, out var prev) ? new ProviderConfig
        {
            ApiKey = prev.ApiKey, BaseUrl = prev.BaseUrl, Name = prev.Name, Kind = prev.Kind,
            Enabled = prev.Enabled, Models = prev.Models, FetchedAt = prev.FetchedAt,
        } : null;
        // The previous default provider/model are kept so a failed connect can put them back.
        var prevProvider = Config.Settings.Provider;
        var prevModel = Config.Settings.Model;

        // Busy state: button disabled, label changed, icon pulsing; the finally block undoes it.
        ConnectBtn.IsEnabled = false;
        ConnectLabel.Text = "Conectando…";
        Anim.Pulse(ConnectIcon, 0.3, 450);
        ResultBox.Visibility = Visibility.Collapsed;
        // Any earlier connect is cancelled before a new token source replaces it.
        _cts?.Cancel();
        _cts = new();
        try
        {
            // Se editou uma URL customizada, repassa; vazio usa o padrão do catálogo.
            var catBase = Providers.CatalogIds.Contains(id) ? Providers.GetDef(id).BaseUrl : null;
            // For a catalog provider an unchanged URL is sent as "" so the catalog default
            // applies; new and custom providers always send the URL, since catBase is null for
            // them.
            var overrideUrl = isNew || url != catBase ? url : "";
            // A null key leaves the saved key in place.
            var r = await Setup.Connect(id, key.Length > 0 ? key : null, overrideUrl, name, kind, _cts.Token);

            // Rebuilding with the new id selects it, which for a new custom provider switches the
            // form to the saved provider.
            BuildList(id);
            ShowResult($"✓  Conectado — {r.Count} modelos encontrados. Eles já aparecem no seletor.", true);
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Desfaz a alteração parcial (não deixa um provedor sem modelos que o ativaria sozinho).
            if (snapshot != null) Config.Current.Providers[id] = snapshot;
            else Config.Current.Providers.Remove(id);
            // Restores the default selection that the failed connect may have changed.
            Config.Settings.Provider = prevProvider;
            Config.Settings.Model = prevModel;
            // A save failure is only logged so the original error is still reported.
            try { Config.Save(); } catch (Exception sx) { Log.Error("salvar provedores", sx); }

            // Cancellation through Cancel() returns silently after the rollback; other errors are
            // logged and explained.
            if (ex is OperationCanceledException && (_cts?.IsCancellationRequested ?? false))
                return;
            Log.Error("conectar " + id, ex);
            // The raw exception message is turned into user-facing text.
            ShowResult(Providers.Explain(ex.Message), false);
        }
        finally
        {
            // The label is recomputed from _sel, which may point at another provider after the
            // await.
            ConnectBtn.IsEnabled = true;
            Anim.Stop(ConnectIcon);
            if (_sel != null && _sel != NewCustomKey)
                ConnectLabel.Text = Providers.IsConfigured(_sel) ? "Reconectar e atualizar modelos" : "Conectar e buscar modelos";
        }
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The new-custom form has nothing to remove.
        if (_sel == null || _sel == NewCustomKey) return;
        var name = Providers.GetDef(_sel).Name;
        // The dialog is owned by the page's window; anything but Yes aborts.
        if (MessageBox.Show(Window.GetWindow(this), $"Remover a chave e os modelos de {name}?\n(Só apaga do seu computador; a chave continua válida no site do provedor.)",
            "Remover provedor", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var id = _sel;
        // After removal the list is rebuilt keeping the same id and its detail refilled, so the
        // form shows it as unconfigured.
        Setup.Remove(id);
        BuildList(id);
        ShowDetail(id);
        ShowResult($"{name} removido.", true);
        Changed?.Invoke();
    }

    // ------------------------------------------------------------------ textos

    static readonly Dictionary<string, string> Descriptions = new()
    {
        ["openai"] = "GPT-5, GPT-4.1, o-series e outros modelos da OpenAI.",
        ["anthropic"] = "Modelos Claude (Opus, Sonnet, Haiku) pela API nativa.",
        ["google"] = "Modelos Gemini pelo Google AI Studio.",
        ["deepseek"] = "DeepSeek Chat e Reasoner — ótimo custo-benefício.",
        ["openrouter"] = "Centenas de modelos de vários fornecedores com uma chave só.",
        ["groq"] = "Inferência ultrarrápida (Llama, Qwen, GPT-OSS). Também transcreve o microfone de graça.",
        ["mistral"] = "Mistral Large, Codestral e outros.",
        ["xai"] = "Modelos Grok da xAI.",
        ["together"] = "Modelos abertos hospedados pela Together AI.",
        ["fireworks"] = "Modelos abertos rápidos na Fireworks AI.",
        ["cerebras"] = "Inferência muito rápida em hardware Cerebras.",
        ["moonshot"] = "Modelos Kimi da Moonshot AI.",
        ["qwen"] = "Modelos Qwen da Alibaba Cloud (DashScope).",
        ["ollama"] = "Modelos locais no seu PC via Ollama — sem chave.",
        ["lmstudio"] = "Modelos locais via servidor do LM Studio — sem chave.",
    };

    /// <summary>
    /// Subtitles for unconfigured catalog rows in MakeItem; ids without an entry fall back to the
    /// generic "needs key" text.
    /// </summary>
    static readonly Dictionary<string, string> Taglines = new()
    {
        ["openai"] = "GPT-5, GPT-4.1, o-series",
        ["anthropic"] = "Claude Opus, Sonnet e Haiku",
        ["google"] = "Gemini",
        ["deepseek"] = "DeepSeek Chat e Reasoner",
        ["openrouter"] = "Centenas de modelos",
        ["groq"] = "Ultrarrápido · voz grátis",
        ["mistral"] = "Mistral Large, Codestral",
        ["xai"] = "Grok",
        ["together"] = "Modelos abertos",
        ["fireworks"] = "Modelos abertos, rápidos",
        ["cerebras"] = "Inferência ultrarrápida",
        ["moonshot"] = "Kimi",
        ["qwen"] = "Qwen (Alibaba Cloud)",
    };
}
