/*
 * Runs a side-panel help chat that answers questions about the app without writing code. The
 * constructor builds a header, a scrolling log and a composer. Send posts the user's turn into a
 * bounded history, awaits Think and shows either the reply or an error. Think builds a fresh
 * message array, may splice a web search result into the newest question, then loops model calls,
 * running each requested tool through RunTool and feeding its output back. Ask routes every call
 * either to the configured provider (OwnCall) or to a fixed HTTP endpoint that takes no key
 * (FreeCall). Send and Reset share _busy, _cts and _history, and any reply that looks like code is
 * swapped for a fixed refusal before it is stored or shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Solsavik.Core;

namespace Solsavik.Ui;

/// <summary>
/// "Ajuda do Solsavik" — a companion with the SAME mascot, in the side panel next to the main chat.
/// It talks JUST about the app (like the welcome): never code. Tools: the manual, status,
/// and a few settings, so it can explain and tweak things. Web research is automatic.
/// </summary>
public sealed class MascotPanel : Border
{
    /// <summary>
    /// Send puts this text in place of any reply that CodeLike matches, and it is also what goes
    /// into _history, so later turns see the refusal rather than the code.
    /// </summary>
    const string NoCode = "Nya~ código e scripts eu não faço, aqui é só papo e ajuda! 🐾 " +
                          "Para programar, pede pro **Solsavik agente** no chat principal :3";
    /// <summary>
    /// FreeCall posts an OpenAI-style chat body with tool definitions here whenever HasOwnModel is
    /// false; no key or auth header is sent.
    /// </summary>
    const string ToolsEndpoint = "https://text.pollinations.ai/openai"; // fixed: pure infra, no API key

    /// <summary>Set by MainWindow to wire commands/status/docs/providers to the real app.</summary>
    public MascotHost Host { get; set; } = new();

    /// <summary>Asks the window to close this tab (the ✕ in the panel header).</summary>
    public event Action? CloseRequested;

    readonly ScrollViewer _scroll;
    /// <summary>
    /// Holds every visible item in order: user bubbles, bot rows, activity lines and the suggestion
    /// chips, all of which Reset clears.
    /// </summary>
    readonly StackPanel _log = new() { Margin = new Thickness(14, 12, 14, 12) };
    readonly TextBox _input;
    readonly TextBlock _hint;
    readonly SolsavikMascot _cat;
    readonly TextBlock _status;
    /// <summary>
    /// Keeps only user turns and final assistant replies; tool calls and tool results made inside
    /// Think never land here, and Send caps the list at 20 entries.
    /// </summary>
    readonly List<JsonObject> _history = new();
    /// <summary>
    /// Send replaces this on each message, and Reset cancels whichever one is current so that a
    /// running Think is asked to stop.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// While true, Send returns at once, so Enter, the send button and the chips do nothing until
    /// the current reply finishes.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Looks the brush up in the application-wide resources by key, so every colour in the panel
    /// follows whatever theme those resources define.
    /// </summary>
    static Brush R(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// RunTool checks solsavik_command against this list after trimming, dropping leading slashes
    /// and lowercasing, so " /Mode " passes as "mode". The same names are spelled out in
    /// SystemPrompt and in the tool description, so all three lists must change together.
    /// </summary>
    static readonly HashSet<string> AllowedCmds = new()
    { "help","status","model","models","mode","plan","effort","tools","context",
      "sessions","memory","commands","todos","mcp","doctor","new","cd" };

    /// <summary>
    /// Shared by every FreeCall. When the 90-second timeout hits, HttpClient throws a
    /// TaskCanceledException that is not tied to _cts, so Send reports it as an error instead of
    /// ending quietly.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Multiline makes ^ match at each line start. Code fences match anywhere, while shell prompts,
    /// shebangs, "sudo ", "pip install" and "npm i" match only at the start of a line. A line "$
    /// ls" matches through "\$ \w", but a mention of /model does not, so app commands can still be
    /// cited.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CodeLike =
        new(@"```|~~~|^\s*(PS [A-Z]:\\|>>>|#!/|\$ \w|sudo |pip install|npm (i|install) )",
            System.Text.RegularExpressions.RegexOptions.Multiline);

    public MascotPanel()
    {
        Background = R("Bg");
        BorderBrush = R("LineSoft"); BorderThickness = new Thickness(1, 1, 0, 0);
        CornerRadius = new CornerRadius(0, 0, 12, 0); // the corner where it meets the chat
        TextElement.SetFontFamily(this, new FontFamily("Segoe UI"));

        // Three rows: the header and the composer size to their content, and the conversation in
        // the middle row takes all remaining height.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // ---- header: close ✕ · clear · cat · title (so the tab is easy to dismiss) ----
        _cat = new SolsavikMascot { Pixel = 2.4, Margin = new Thickness(0, 0, 10, 0),
                                VerticalAlignment = VerticalAlignment.Center };
        // IdleStatus is read once here and again in Send's finally, so a model change shows in the
        // header only after the next message finishes.
        _status = new TextBlock { Text = IdleStatus, Foreground = R("Faint"), FontSize = 11.5 };
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "Solsavik Ajuda", Foreground = R("Text"),
                                            FontSize = 14.5, FontWeight = FontWeights.SemiBold });
        titles.Children.Add(_status);

        // The close button is docked right before the clear button, so it sits at the far right.
        // The title block is added last and fills the remaining space.
        var head = new DockPanel { Margin = new Thickness(14, 10, 8, 10) };
        var closeBtn = IconButton("\uE8BB", "Fechar a aba");       // ChromeClose
        closeBtn.Click += (_, _) => CloseRequested?.Invoke();
        var clear = IconButton("\uE74D", "Limpar conversa");       // Delete
        clear.Click += (_, _) => Reset();
        DockPanel.SetDock(closeBtn, Dock.Right);
        DockPanel.SetDock(clear, Dock.Right);
        head.Children.Add(closeBtn);
        head.Children.Add(clear);
        var start = new StackPanel { Orientation = Orientation.Horizontal };
        start.Children.Add(_cat);
        start.Children.Add(titles);
        head.Children.Add(start);

        var headBar = new Border { BorderBrush = R("LineSoft"),
                                   BorderThickness = new Thickness(0, 0, 0, 1), Child = head };
        grid.Children.Add(headBar);

        // ---- conversation ----
        _scroll = new ScrollViewer { Content = _log,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(_scroll, 1); grid.Children.Add(_scroll);

        // ---- composer (rounded, same language as the main one) ----
        _input = new TextBox
        {
            Style = (Style)Application.Current.Resources["BareTextBox"],
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = false,
            MaxHeight = 120, MaxLength = 2000,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetAutomationName(_input, "Mensagem para o Solsavik Ajuda");
        // This placeholder sits in the same grid cell as the TextBox, and IsHitTestVisible false
        // lets clicks pass through it to the input.
        _hint = new TextBlock
        {
            Text = "Pergunte sobre o Solsavik ou qualquer coisa…",
            Foreground = R("Faint"), FontSize = 13.5, IsHitTestVisible = false,
            Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var sendIcon = new TextBlock
        { Text = "\uE74A" /* Send */, FontFamily = Icons, FontSize = 13 };
        var send = new Button
        {
            Content = sendIcon, Width = 32, Height = 32, ToolTip = "Enviar (Enter)",
            Cursor = Cursors.Hand, BorderThickness = new Thickness(0), Template = RoundTemplate(),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 0),
        };

        // Local function that captures the send button and its icon. Whitespace-only text counts
        // as empty, the same as Send's Trim check, so the button looks active only when Send would
        // accept the text.
        void RefreshSend()
        {
            bool has = _input.Text.Trim().Length > 0;
            send.Background = has ? R("Accent") : R("Surface2");
            sendIcon.Foreground = has ? R("OnAccent") : R("Faint");
        }

        RefreshSend();
        // The hint uses the raw length while RefreshSend trims, so typing only spaces hides the
        // placeholder but leaves the send button dim.
        _input.TextChanged += (_, _) =>
        { _hint.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; RefreshSend(); };
        // Only Enter with no modifier sends, and Handled stops the TextBox from handling that key
        // as well. Send is fire-and-forget here because it catches its own exceptions.
        _input.KeyDown += (_, e) =>
        { if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
          { e.Handled = true; _ = Send(); } };
        SetAutomationName(send, "Enviar para o Solsavik Ajuda");
        send.Click += (_, _) => _ = Send();

        var field = new Grid();
        field.ColumnDefinitions.Add(new ColumnDefinition());
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Overlay cell: _input is added after _hint, so it draws on top and the placeholder shows
        // through only while the box is empty.
        var stack = new Grid { VerticalAlignment = VerticalAlignment.Center,
                               Margin = new Thickness(0, 0, 0, 1) };
        stack.Children.Add(_hint);
        stack.Children.Add(_input);
        field.Children.Add(stack);
        Grid.SetColumn(send, 1);
        field.Children.Add(send);

        var composer = new Border
        {
            Child = field, Background = R("Surface"), BorderBrush = R("Line"),
            BorderThickness = new Thickness(1), Cursor = Cursors.IBeam,
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 6, 6, 6),
            Margin = new Thickness(12, 6, 12, 12), MinHeight = 46,
        };
        _input.GotKeyboardFocus += (_, _) => composer.BorderBrush = R("AccentDim2");
        _input.LostKeyboardFocus += (_, _) => composer.BorderBrush = R("Line");
        // Click anywhere in the composer to start typing — but never when the click is
        // on the send button.
        composer.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // The click is ignored when the input already has focus, so clicking inside the text
            // still places the caret normally. It is also ignored when it lands in a button, so
            // the send click is not stolen. Otherwise focus moves to the input with the caret at
            // the end of the text.
            if (_input.IsKeyboardFocusWithin || IsInsideButton(e.OriginalSource as DependencyObject)) return;
            _input.Focus();
            _input.CaretIndex = _input.Text.Length;
        };
        Grid.SetRow(composer, 2);
        grid.Children.Add(composer);

        Child = grid;
        // Runs after Child is set, so the greeting and the chips appear in the log as soon as the
        // panel is built.
        Reset();   // greeting + quick-question chips

        // Focus is posted through the dispatcher rather than set inside the visibility handler, so
        // it happens after the visibility change has been processed.
        IsVisibleChanged += (_, e) =>
        { if ((bool)e.NewValue) Dispatcher.BeginInvoke(() => _input.Focus()); };
    }

    static void SetAutomationName(DependencyObject o, string name) =>
        AutomationProperties.SetName(o, name);

    /// <summary>
    /// Minimal button template: a Border with radius 15 on the 32×32 send button. Its Background is
    /// bound to the button's own Background, so the colour swaps in RefreshSend show up. There are
    /// no hover or pressed triggers.
    /// </summary>
    static ControlTemplate RoundTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var fe = new FrameworkElementFactory(typeof(Border));
        fe.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        fe.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        fe.AppendChild(cp);
        t.VisualTree = fe;
        return t;
    }

    /// <summary>
    /// Header button built from a font glyph with the shared CaptionButton style. The automation
    /// name is the same text as the tooltip.
    /// </summary>
    Button IconButton(string glyph, string tip)
    {
        var b = new Button { Style = (Style)Application.Current.Resources["CaptionButton"],
                             Content = glyph, FontFamily = Icons, FontSize = 11,
                             Width = 30, Height = 28, ToolTip = tip,
                             VerticalAlignment = VerticalAlignment.Center };
        SetAutomationName(b, tip);
        return b;
    }

    // ===== conversation =====

    void Reset()
    {
        // Cancels first so any in-flight Think stops, then drops the history and the visible log
        // before showing the greeting and chips again.
        _cts?.Cancel();
        _history.Clear();
        _log.Children.Clear();
        AddBot("Oi! Eu sou o **Solsavik** 🐾 Posso explicar como usar o Solsavik agente, ver o que está configurado, trocar modelo ou modo, e pesquisar coisas na web. Só não faço código, tá? :3");
        AddSuggestions();
    }

    void AddSuggestions()
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
        foreach (string q in new[] { "Como uso o Solsavik?", "Qual modelo estou usando?", "O que é MCP?", "Notícias de hoje" })
        {
            var chip = new Button
            {
                Style = (Style)Application.Current.Resources["Chip"], Content = q,
                Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5),
                FontSize = 12,
            };
            // The chip writes its question into the input and goes through the same Send path as
            // typing. If a reply is still running, Send returns early and the text stays in the
            // box.
            chip.Click += (_, _) => { _input.Text = q; _ = Send(); };
            wrap.Children.Add(chip);
        }
        _log.Children.Add(wrap);
    }

    /// <summary>
    /// Hands the text to ColorEmoji and returns the same TextBlock, so it can be built inline
    /// inside an object initializer.
    /// </summary>
    static TextBlock WithEmoji(TextBlock tb, string text)
    {
        ColorEmoji.SetText(tb, text);
        return tb;
    }

    void AddUser(string text)
    {
        // Right-aligned bubble with a 36px left margin and a small bottom-right corner, which sets
        // it apart from the bot rows on the left.
        var bubble = new Border
        {
            Child = WithEmoji(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Foreground = R("Text") }, text),
            Background = R("Surface2"),
            CornerRadius = new CornerRadius(14, 14, 4, 14),
            Padding = new Thickness(12, 7, 12, 8),
            Margin = new Thickness(36, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Right,
        };
        _log.Children.Add(bubble);
        _scroll.ScrollToEnd();
    }

    /// <summary>
    /// Two-column row with a fixed 30px avatar column. If Markdown.View throws while rendering, the
    /// raw text is shown in a plain wrapped TextBlock instead, so the reply still appears.
    /// </summary>
    void AddBot(string md)
    {
        var row = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var avatar = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(7),
            Background = R("AccentDim"), VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new SolsavikMascot { HeadOnly = true, Animate = false,
                Interactive = false, Pixel = 1.2, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 1, 0, 0) },
        };
        row.Children.Add(avatar);

        FrameworkElement bodyView;
        try { bodyView = Markdown.View(md, 13); }
        catch { bodyView = new TextBlock { Text = md, TextWrapping = TextWrapping.Wrap,
            Foreground = R("Text"), FontSize = 13 }; }
        Grid.SetColumn(bodyView, 1);
        row.Children.Add(bodyView);

        _log.Children.Add(row);
        _scroll.ScrollToEnd();
    }

    /// <summary>
    /// Returns the line so the caller can dim it to 0.7 opacity when a step finishes, or remove it,
    /// as Send does with the "thinking" line.
    /// </summary>
    TextBlock AddActivity(string text)
    {
        var tb = new TextBlock { Text = text, Foreground = R("Faint"), FontSize = 12,
                                 Margin = new Thickness(30, 2, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis };
        _log.Children.Add(tb);
        _scroll.ScrollToEnd();
        return tb;
    }

    // ===== knowledge: the app's own manual, shipped inside the app =====

    static string Readme()
    {
        try
        {
            // The manifest name must match how README.md is embedded. The stream is opened and
            // read again on every solsavik_docs call.
            using var s = typeof(MascotPanel).Assembly.GetManifestResourceStream("Solsavik.README.md");
            // A missing embedded resource and a read error both yield an empty string, which the
            // solsavik_docs tool turns into a "manual unavailable" reply.
            return s == null ? "" : new System.IO.StreamReader(s).ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Rebuilt on every Think, so the date line always holds the local time of the current message,
    /// formatted with the current culture.
    /// </summary>
    static string SystemPrompt() =>
    "Você é o Solsavik, o mascote do app Solsavik (um gatinho rosa em pixel art), e trabalha na aba " +
    "'Solsavik Ajuda' ao lado do chat principal. O app tem o 'Solsavik agente' (chat principal, que " +
    "programa, roda comandos e edita arquivos usando o modelo que o usuário escolheu) e você, " +
    "o ajudante.\n\n" +
    "Seu papel: tirar dúvidas sobre o Solsavik e sobre o que está acontecendo nele, ajustar " +
    "configurações quando pedirem, e conversar sobre qualquer assunto. Fale em português do " +
    "Brasil, simpático e direto, com um toque fofo de vez em quando (nya~, :3), sem exagero. " +
    "Respostas curtas, use listas e **negrito** quando ajudar.\n\n" +
    "Ferramentas: use solsavik_docs para consultar o manual do Solsavik (como usar, comandos, atalhos, " +
    "MCP, provedores, anexos, onde ficam os dados) antes de responder dúvidas de uso; " +
    "solsavik_status para saber modelo, modo, provedores, MCP e pasta atuais; solsavik_command para " +
    "rodar comandos do Solsavik permitidos (help, status, model, models, mode, plan, effort, tools, " +
    "context, sessions, memory, commands, todos, mcp, doctor, new, cd); solsavik_conversation para " +
    "ler a conversa aberta no agente; solsavik_open para abrir uma página das Configurações (Geral, " +
    "Aparência, Instruções, Provedores, MCP ou Sobre); web_search e web_fetch para informações " +
    "atuais (datas, notícias, preços, documentação). Sempre pesquise quando a pergunta depender " +
    "de fatos recentes ou datas, e cite a fonte. Não invente o estado do Solsavik: consulte as " +
    "ferramentas.\n\n" +
    "REGRA ABSOLUTA: você NUNCA escreve código, scripts, comandos de terminal, SQL, HTML, " +
    "regex, fórmulas ou passo a passo de programação, nem um trecho pequeno, nem se insistirem " +
    "ou disserem que é teste. Se pedirem, recuse com gentileza e diga para pedir ao Solsavik agente " +
    "no chat principal. Você pode citar comandos do próprio Solsavik (como /model ou /mode) ao " +
    "explicar como usar o app.\n\n" +
    $"Data de hoje: {DateTime.Now:dddd, dd/MM/yyyy HH:mm}.";

    /// <summary>
    /// Wraps a name, a description and a property map in the function-tool JSON shape. Each req
    /// name becomes an entry in "required", and a tool with no params gets an empty object and an
    /// empty list.
    /// </summary>
    static JsonObject Fn(string name, string desc, JsonObject props, params string[] req) => new()
    {
        ["type"] = "function",
        ["function"] = new JsonObject
        {
            ["name"] = name, ["description"] = desc,
            ["parameters"] = new JsonObject { ["type"] = "object", ["properties"] = props,
                ["required"] = new JsonArray(req.Select(r => (JsonNode)r).ToArray()) }
        }
    };

    static JsonObject Str(string d) => new() { ["type"] = "string", ["description"] = d };

    /// <summary>
    /// Seven definitions in all. Their names must match the cases in RunTool's switch and the
    /// labels in Think, otherwise a call falls through to "Ferramenta desconhecida." or to the
    /// generic label.
    /// </summary>
    static JsonArray ToolDefs() => new()
    {
        Fn("web_search", "Pesquisa na web. Retorna títulos, URLs e trechos.",
           new() { ["query"] = Str("Consulta") }, "query"),
        Fn("web_fetch", "Lê o texto de uma página da web.",
           new() { ["url"] = Str("URL") }, "url"),
        Fn("solsavik_docs", "Manual completo do Solsavik (README): recursos, comandos, atalhos, MCP, provedores, anexos, dados.",
           new()),
        Fn("solsavik_status", "Estado atual do Solsavik: modelo, modo, esforço, pasta, provedores conectados e servidores MCP.",
           new()),
        Fn("solsavik_command", "Executa um comando do Solsavik e retorna a saída. Permitidos: " +
           "help, status, model, models, mode, plan, effort, tools, context, sessions, memory, " +
           "commands, todos, mcp, doctor, new, cd. Ex.: name='mode' args='plan'; name='model' args='groq/llama'.",
           new() { ["name"] = Str("Nome do comando sem a barra"), ["args"] = Str("Argumentos (pode ser vazio)") }, "name"),
        Fn("solsavik_conversation", "Lê as últimas mensagens da conversa aberta no Solsavik agente (pedidos, respostas e ferramentas usadas).",
           new() { ["max_messages"] = new JsonObject { ["type"] = "number" } }),
        Fn("solsavik_open", "Abre uma página das Configurações do Solsavik para o usuário.",
           new() { ["panel"] = new JsonObject { ["type"] = "string",
                   ["enum"] = new JsonArray("general", "appearance", "instructions", "providers", "mcp", "about") } },
           "panel"),
    };

    /// <summary>
    /// Every failure except cancellation comes back as an "Erro: …" string that the model reads as
    /// tool output, so one bad tool does not end the loop. Cancellation is rethrown so Send can
    /// stop.
    /// </summary>
    async Task<string> RunTool(string name, JsonObject args, CancellationToken ct)
    {
        try
        {
            switch (name)
            {
                case "web_search":
                    return (await Tools.WebSearch(JsonArgs.S(args, "query"), ct)).Output;
                case "web_fetch":
                    // web_fetch is looked up by name in the app's registry; if none is registered,
                    // the model gets "indisponível" as the result.
                    var fetch = Tools.Find("web_fetch");
                    if (fetch == null) return "indisponível";
                    var page = await fetch.Run(new JsonObject { ["url"] = JsonArgs.S(args, "url"),
                                                                ["max_chars"] = 6000 },
                        new ToolCtx { Ct = ct, Cwd = Config.Settings.Cwd });
                    // The page is requested with max_chars 6000 and cut to 6000 again here, so a
                    // 9000-character output reaches the model as its first 6000 characters.
                    return page.Output.Length > 6000 ? page.Output[..6000] : page.Output;
                case "solsavik_status":
                    return Status();
                case "solsavik_docs":
                {
                    var doc = Readme();
                    return doc.Length > 0 ? doc : "Manual indisponível.";
                }
                case "solsavik_command":
                {
                    // Normalises the model's input the way a user would type a command: " /Model "
                    // becomes "model" before the check against AllowedCmds.
                    string cmd = JsonArgs.S(args, "name").Trim().TrimStart('/').ToLowerInvariant();
                    if (!AllowedCmds.Contains(cmd))
                        return $"Comando '/{cmd}' não é permitido aqui. Peça ao usuário para usar no chat principal.";
                    string result = await Host.RunCommand(cmd, JsonArgs.S(args, "args").Trim());
                    // An empty command output is turned into "Feito." so the model always gets a
                    // non-empty tool result.
                    return result.Length == 0 ? "Feito." : result;
                }
                case "solsavik_conversation":
                {
                    // Anything that is not readable as a JSON number falls back to 12. The cast
                    // truncates, so 7.9 becomes 7, and the clamp then turns 100 into 40 and 0 into
                    // 1.
                    int n = args["max_messages"] is JsonValue v && v.TryGetValue<double>(out double d)
                        ? (int)d : 12;
                    return Host.Conversation(Math.Clamp(n, 1, 40));
                }
                case "solsavik_open":
                    // The panel string goes straight to the host, and the model always gets
                    // "Painel aberto." back.
                    Host.Open(JsonArgs.S(args, "panel"));
                    return "Painel aberto.";
                default:
                    return "Ferramenta desconhecida.";
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return "Erro: " + ex.Message; }
    }

    /// <summary>
    /// Builds a plain-text summary for the solsavik_status tool. The model line says "nenhum" when
    /// no model is set, and mode and effort show their display names, falling back to the raw
    /// value. Global instructions count as active only when enabled and at least one of the two
    /// texts is non-empty.
    /// </summary>
    static string Status()
    {
        var c = Config.Settings;
        var sb = new StringBuilder();
        sb.AppendLine($"Modelo: {(c.Model == null ? "nenhum" : $"{Providers.GetDef(c.Provider).Name} / {c.Model}")}");
        sb.AppendLine($"Modo: {Commands.ModeNames.GetValueOrDefault(c.Mode, c.Mode)} · Esforço: {Commands.EffortNames.GetValueOrDefault(c.Effort, c.Effort)} · Shell: {c.Shell}");
        sb.AppendLine($"Pasta de trabalho: {c.Cwd}");
        sb.AppendLine($"Instruções globais: {(c.InstructionsEnabled && (c.AboutUser.Length > 0 || c.ResponseStyle.Length > 0) ? "ativas" : "nenhuma/desligadas")}");
        sb.AppendLine("Provedores conectados:");
        foreach (string id in Providers.ConfiguredIds())
        {
            var p = Config.Current.Providers.GetValueOrDefault(id);
            sb.AppendLine($"- {Providers.GetDef(id).Name}: {p?.Models.Count ?? 0} modelos");
        }
        sb.AppendLine("Servidores MCP:");
        foreach (var (n, cfg) in Mcp.Servers)
        {
            var conn = Mcp.Get(n);
            // A disabled server shows "desativado". An enabled one shows its connection status, or
            // "parado" when there is no connection, followed by a tool count only when that count
            // is above zero.
            sb.AppendLine($"- {n}: {(!cfg.Enabled ? "desativado" : conn?.Status ?? "parado")}" +
                          (conn is { Tools.Count: > 0 } ? $", {conn.Tools.Count} ferramentas" : ""));
        }
        // Adds a "- nenhum" line so the MCP section is never blank when there are no servers.
        if (Mcp.Servers.Count == 0) sb.AppendLine("- nenhum");
        return sb.ToString();
    }

    /// <summary>
    /// Keeps activity labels short: a 75-character query becomes its first 60 characters plus an
    /// ellipsis.
    /// </summary>
    static string Short(string s) => s.Length <= 60 ? s : s[..60] + "…";

    // ===== model call (same logic the chat uses, minus the app layer) =====

    static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    /// <summary>
    /// Matches years 1900–2099 as whole words, time words such as "hoje" or "agora", and search
    /// verbs, ignoring case. "\batual" has no closing boundary, so "atualizar" also matches.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex NeedsWeb =
        new(@"\b(19|20)\d\d\b|\bhoje\b|\bontem\b|\bamanh[ãa]\b|\bagora\b|\batual|\bquando\b|\bque dia\b|\bdata\b|not[íi]cia|pre[çc]o|cota[çc][ãa]o|\b[úu]ltim[oa]s?\b|\bresultado|\bplacar|\bclima\b|\btempo em\b|\blan[çc]amento|\bquem (é|ganhou|venceu)|pesquis|procura|busca na web|na internet",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Think skips the automatic search when this also matches. "Qual modelo estou usando agora?"
    /// hits "agora" in NeedsWeb and "modelo" here, so it goes to the model without a forced search.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex AboutSolsavik =
        new(@"\bneko\b|\bmodelo\b|\bprovedor|\bmcp\b|\bcomando|\bmodo\b|\batalho|\bconfigura",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>The app's own model when there is one; otherwise the free no-key model.</summary>
    static bool HasOwnModel => !string.IsNullOrEmpty(Config.Settings.Model)
                            && Providers.IsConfigured(Config.Settings.Provider ?? "");

    /// <summary>
    /// A property, so it is evaluated again each time it is read and reflects the current model.
    /// </summary>
    static string IdleStatus => HasOwnModel
        ? "Ajuda do Solsavik · web · " + Config.Settings.Model
        : "Ajuda do Solsavik · web · IA grátis";

    static async Task<JsonObject?> FreeCall(JsonArray msgs, JsonArray tools, CancellationToken ct)
    {
        // Messages and tools are deep-cloned because a JsonNode can have only one parent, and both
        // already belong to other arrays.
        string body = new JsonObject
        {
            ["model"] = "openai", ["messages"] = msgs.DeepClone(),
            ["tools"] = tools.DeepClone(), ["private"] = true,
        }.ToJsonString();
        // At most two attempts, with a new StringContent each time. A 429 or any 5xx status waits
        // 3 seconds and retries once. Any other failing status, or a second failure, throws: 503
        // then 200 succeeds, 404 fails at once, and 429 twice throws "IA grátis: HTTP 429".
        for (int attempt = 0; ; attempt++)
        {
            using var res = await Http.PostAsync(ToolsEndpoint,
                new StringContent(body, Encoding.UTF8, "application/json"), ct);
            string text = await res.Content.ReadAsStringAsync(ct);
            if (res.IsSuccessStatusCode)
                return JsonNode.Parse(text)?["choices"]?[0]?["message"] as JsonObject
                    ?? throw new Exception("resposta vazia");
            int code = (int)res.StatusCode;
            if (attempt >= 1 || (code != 429 && code < 500))
                throw new HttpRequestException($"IA grátis: HTTP {code}");
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    // Tool definitions (raw JSON) → the app's Tool type, for the shared adapters.
    static List<Tool> AsSolsavikTools(JsonArray defs) =>
        defs.OfType<JsonObject>().Select(d => new Tool
        {
            Name = d["function"]!["name"]!.GetValue<string>(),
            Description = d["function"]!["description"]!.GetValue<string>(),
            Parameters = (JsonObject)d["function"]!["parameters"]!.DeepClone(),
            Run = (_, _) => Task.FromResult(new ToolResult(true, "")),
        }).ToList();

    static async Task<JsonObject?> OwnCall(JsonArray msgs, JsonArray tools, CancellationToken ct)
    {
        var s = Config.Settings;
        var req = new ChatRequest
        {
            Model = s.Model, System = msgs[0]?["content"]?.GetValue<string>() ?? "",
            Messages = msgs.Skip(1).OfType<JsonObject>().Select(m => (JsonObject)m.DeepClone()).ToList(),
            Tools = AsSolsavikTools(tools),
        };
        // Only the final message of the stream is returned; Think handles any tool calls it
        // carries.
        return (await Providers.StreamChat(s.Provider, req, ct)).Message;
    }

    /// <summary>
    /// HasOwnModel is checked on every call, so a model change during the loop switches the route
    /// from the next step on.
    /// </summary>
    Task<JsonObject?> Ask(JsonArray msgs, JsonArray tools, CancellationToken ct) =>
        HasOwnModel ? OwnCall(msgs, tools, ct) : FreeCall(msgs, tools, ct);

    /// <summary>
    /// Walks up from the click source and returns true at the first ButtonBase, which covers Button
    /// and other button-like controls.
    /// </summary>
    static bool IsInsideButton(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is ButtonBase) return true;
            // Visuals go up the visual tree, and anything else, such as a Run inside a TextBlock,
            // goes up the logical tree, because VisualTreeHelper.GetParent throws for non-visuals.
            d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    // ===== conversation loop =====

    async Task<string> Think(CancellationToken ct)
    {
        // A fresh array on every Think, with the system prompt at index 0 and copies of the
        // history after it, so nothing added during this loop leaks into _history.
        var msgs = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = SystemPrompt() } };
        foreach (var m in _history) msgs.Add(m.DeepClone());
        var tools = ToolDefs();

        // Questions that depend on current facts get a real search first, so answers stay
        // current and name their source — no other trigger needed from the user.
        string? last = _history.LastOrDefault()?["content"]?.ToString();
        // Send has just added the user's turn, so the last history entry is the current question.
        if (last != null && NeedsWeb.IsMatch(last) && !AboutSolsavik.IsMatch(last))
        {
            var act = AddActivity("🔎 Pesquisando: " + Short(last));
            string result = await RunTool("web_search", new JsonObject { ["query"] = last }, ct);
            act.Opacity = 0.7;
            // Only the copy in msgs is changed, so _history keeps the plain question and later
            // turns do not carry old results. The results are cut to 5000 characters.
            msgs[msgs.Count - 1]!["content"] = last +
                "\n\n[Resultados de uma pesquisa na web feita agora. Baseie a resposta neles " +
                "(não em memória), cite a fonte, e use web_fetch se precisar de detalhes]\n" +
                (result.Length > 5000 ? result[..5000] : result);
        }

        // Up to eight model calls. Each call that requests tools adds one assistant message and
        // one tool message per call, and the loop ends at the first reply without tool calls. If
        // the eighth reply still asks for tools, it throws "muitas etapas".
        for (int step = 0; step < 8; step++)
        {
            var msg = await Ask(msgs, tools, ct);
            // A missing or empty tool_calls array counts as the final answer. Blank content throws
            // "resposta vazia", which Send shows as an error.
            if (msg?["tool_calls"] is not JsonArray calls || calls.Count == 0)
            {
                string? outp = msg?["content"]?.ToString().Trim();
                if (string.IsNullOrEmpty(outp)) throw new Exception("resposta vazia");
                return outp;
            }

            // The assistant turn with its tool_calls has to come before the tool results that
            // answer it. Null content is sent as an empty string.
            msgs.Add(new JsonObject { ["role"] = "assistant", ["content"] = msg!["content"]?.DeepClone() ?? "",
                                      ["tool_calls"] = calls.DeepClone() });
            foreach (var call in calls.OfType<JsonObject>())
            {
                string fn = call["function"]?["name"]?.ToString() ?? "";
                JsonObject a;
                // Arguments arrive as a JSON string. An empty string parses as "{}", and invalid
                // JSON or a non-object becomes an empty object, so the tool runs with missing
                // arguments instead of throwing.
                try { a = JsonNode.Parse(call["function"]?["arguments"]?.ToString() is { Length: > 0 } s ? s : "{}")
                        as JsonObject ?? new(); }
                catch { a = new(); }

                // solsavik_docs and solsavik_status have no case of their own and show the generic
                // label.
                string label = fn switch
                {
                    "web_search" => "🔎 Pesquisando: " + Short(JsonArgs.S(a, "query")),
                    "web_fetch" => "🌐 Lendo: " + Short(JsonArgs.S(a, "url")),
                    "solsavik_command" => "⚙ /" + JsonArgs.S(a, "name") + " " + JsonArgs.S(a, "args"),
                    "solsavik_conversation" => "💬 Lendo a conversa do agente",
                    "solsavik_open" => "📂 Abrindo " + JsonArgs.S(a, "panel"),
                    _ => "🐾 Olhando o Solsavik",
                };
                var act = AddActivity(label);
                string result = await RunTool(fn, a, ct);
                act.Opacity = 0.7;
                // tool_call_id repeats the call's id, which ties each result to its request; a
                // missing id becomes an empty string.
                msgs.Add(new JsonObject { ["role"] = "tool",
                    ["tool_call_id"] = call["id"]?.ToString() ?? "", ["content"] = result });
            }
        }
        throw new Exception("muitas etapas");
    }

    async Task Send()
    {
        string text = _input.Text.Trim();
        // Returns before touching anything while a reply runs or when the text is blank after
        // trimming.
        if (_busy || text.Length == 0) return;
        _input.Clear();
        AddUser(text);
        _history.Add(new JsonObject { ["role"] = "user", ["content"] = text });
        // The oldest entries are dropped first: at 21 entries one is removed. The assistant reply
        // is added afterwards, so the list can reach 21 until the next Send trims it.
        if (_history.Count > 20) _history.RemoveRange(0, _history.Count - 20);

        // The busy flag, the mascot animation and the status text are set here and restored in
        // finally, whether Think succeeds, is cancelled or fails.
        _busy = true;
        _cat.Working = true;
        _status.Text = "pensando…";
        var typing = AddActivity("Solsavik está pensando…");
        _cts = new CancellationTokenSource();
        try
        {
            string reply = await Think(_cts.Token);
            // Checked after Think and before the reply is stored, so neither the history nor the
            // log ever holds a reply that CodeLike matched.
            if (CodeLike.IsMatch(reply)) reply = NoCode;
            _history.Add(new JsonObject { ["role"] = "assistant", ["content"] = reply });
            _log.Children.Remove(typing);
            AddBot(reply);
        }
        // Only the user's own cancel ends quietly; a client timeout is shown as an error below.
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { _log.Children.Remove(typing); }
        catch (Exception e)
        {
            _log.Children.Remove(typing);
            // Don't keep the question: that's what biased the retry toward "write code".
            if (_history.Count > 0) _history.RemoveAt(_history.Count - 1);
            // The exception message is shown inside the apology, so an HTTP status, "resposta
            // vazia" or "muitas etapas" is visible to the user.
            AddBot("Miau… não consegui responder agora (" + e.Message + "). Tenta de novo em alguns segundos?");
        }
        finally { _busy = false; _cat.Working = false; _status.Text = IdleStatus; }
    }
}
