using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Solsavik.Ui;

/// <summary>Renderizador de Markdown propio sobre FlowDocument (GitHub dark).
/// No es WebBrowser/WebView2: contenido enriquecido nativo, cero dependencias.</summary>
public static class Markdown
{
    // Pinceles congelados y precalculados para tablas y bloques de código.
    private static readonly Brush TableBg = Frozen(20, 20, 20);
    private static readonly Brush TableHeadBg = Frozen(28, 28, 28);
    private static readonly Brush TableRowHover = Frozen(33, 33, 33);
    private static readonly Brush TableLine = Frozen(42, 42, 42);
    private static readonly Brush CodeBorder = Frozen(38, 38, 38);
    private static readonly Brush CodeBack = Frozen(15, 15, 15);

    /// <summary>Etiqueta bonita para las fences de código; si no está, se muestra tal cual.</summary>
    private static readonly Dictionary<string, string> LangNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs"] = "C#", ["csharp"] = "C#", ["c#"] = "C#", ["js"] = "JavaScript", ["javascript"] = "JavaScript",
        ["jsx"] = "JSX", ["ts"] = "TypeScript", ["typescript"] = "TypeScript", ["tsx"] = "TSX",
        ["py"] = "Python", ["python"] = "Python", ["ps1"] = "PowerShell", ["powershell"] = "PowerShell",
        ["pwsh"] = "PowerShell", ["ps"] = "PowerShell", ["sh"] = "Bash", ["bash"] = "Bash",
        ["zsh"] = "Zsh", ["shell"] = "Shell", ["cmd"] = "Batch", ["bat"] = "Batch", ["batch"] = "Batch",
        ["json"] = "JSON", ["html"] = "HTML", ["css"] = "CSS", ["scss"] = "SCSS", ["sql"] = "SQL",
        ["xml"] = "XML", ["xaml"] = "XAML", ["yaml"] = "YAML", ["yml"] = "YAML", ["toml"] = "TOML",
        ["md"] = "Markdown", ["markdown"] = "Markdown", ["java"] = "Java", ["kt"] = "Kotlin",
        ["kotlin"] = "Kotlin", ["go"] = "Go", ["rs"] = "Rust", ["rust"] = "Rust", ["cpp"] = "C++",
        ["c++"] = "C++", ["c"] = "C", ["php"] = "PHP", ["rb"] = "Ruby", ["ruby"] = "Ruby",
        ["swift"] = "Swift", ["lua"] = "Lua", ["dart"] = "Dart", ["diff"] = "Diff",
        ["dockerfile"] = "Dockerfile", ["ini"] = "INI", ["txt"] = "Texto", ["text"] = "Texto",
    };

    private static readonly Regex InlineRe = new(
        @"(`[^`\n]+`)" +                 // 1 code
        @"|(\*\*[^*\n]+?\*\*)" +         // 2 bold
        @"|(__[^_\n]+?__)" +             // 3 bold alt
        @"|(\*[^*\s][^*\n]*?\*)" +       // 4 italic
        @"|(~~[^~\n]+?~~)" +             // 5 strike
        @"|(\[[^\]\n]+\]\([^)\s]+\))" +  // 6 link
        @"|(https?://[^\s<>)\]]+)",      // 7 bare url
        RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the indentation, group 2 the marker (bullet, or digits followed by "." or ")"),
    /// and group 3 the item text. At least one whitespace character must follow the marker, so "-x"
    /// or "1.5" is not a list item.
    /// </summary>
    private static readonly Regex ListRe = new(@"^(\s*)([-*+]|\d+[.)])\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex FenceRe = new(@"^\s*(```+|~~~+)\s*([\w+#.-]*)", RegexOptions.Compiled);

    /// <summary>
    /// Joined into a case-sensitive \b(?:...)\b alternation by HighlightRegex, which is why the
    /// upper-case SQL words and the True/False/None spellings are listed separately.
    /// </summary>
    private const string Keywords =
        "if|else|elif|for|foreach|while|do|switch|case|default|break|continue|return|function|func|fn|def|class|" +
        "struct|interface|enum|record|public|private|protected|internal|static|readonly|const|let|var|val|new|this|" +
        "self|super|import|from|export|async|await|try|catch|except|finally|throw|throws|raise|using|namespace|" +
        "package|in|of|is|as|null|nil|None|true|false|True|False|void|int|string|bool|float|double|char|long|" +
        "object|dynamic|yield|lambda|pass|with|not|and|or|echo|fi|then|esac|local|param|begin|process|end|where|" +
        "select|get|set|override|virtual|abstract|sealed|impl|mut|pub|use|mod|match|loop|type|extends|implements|" +
        "typeof|sizeof|delete|goto|unsafe|fixed|lock|out|ref|params|operator|implicit|explicit|event|delegate|base|" +
        "global|when|and|or|xor|declare|" +
        "SELECT|FROM|WHERE|INSERT|UPDATE|DELETE|JOIN|ON|GROUP|BY|ORDER|CREATE|TABLE|INTO|VALUES";

    /// <summary>
    /// Looks the key up on every call; FindResource throws when the key is missing, so every
    /// resource named in this class must exist in the application.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    private static FontFamily Mono => (FontFamily)Application.Current.FindResource("Mono");

    public static RichView View(string md, double fontSize = 14)
        => new() { Document = ToDocument(md, fontSize) };

    public static FlowDocument ToDocument(string md, double fontSize = 14)
    {
        // Line height scales with the base size: 14 gives 22.68.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = fontSize,
            LineHeight = fontSize * 1.62,
            Foreground = Res("Text"),
            TextAlignment = TextAlignment.Left,
        };
        // CRLF is normalised first so no line keeps a trailing "\r". Split keeps empty entries,
        // and they are skipped as blank lines; an empty string therefore yields an empty document.
        var lines = md.Replace("\r\n", "\n").Split('\n');
        int i = 0;
        // Each branch below must advance i before continuing, or the loop never ends; the order of
        // the checks sets precedence, e.g. a "# x" line inside a fence stays code.
        while (i < lines.Length)
        {
            string line = lines[i];

            // --- fenced code ---
            var fence = FenceRe.Match(line);
            if (fence.Success)
            {
                string fenceTag = fence.Groups[2].Value;
                var code = new List<string>();
                // Skips the opening fence; the second i++ after the loop skips the closing one.
                // With no closing fence the loop runs to the end and i passes lines.Length, which
                // still ends the outer loop.
                i++;
                while (i < lines.Length && !Regex.IsMatch(lines[i], @"^\s*(```+|~~~+)\s*$")) code.Add(lines[i++]);
                i++;
                doc.Blocks.Add(new BlockUIContainer(CodeBlock(string.Join("\n", code), fenceTag))
                    { Margin = new Thickness(0, 4, 0, 12) });
                continue;
            }

            // --- blank ---
            if (string.IsNullOrWhiteSpace(line)) { i++; continue; }

            // --- heading ---
            var h = Regex.Match(line, @"^(#{1,6})\s+(.*)$");
            // "#" must be followed by whitespace, so "#tag" falls through to a paragraph. With
            // fontSize 14 the levels get 21, 18, 16, then 14.5 for levels 4 to 6.
            if (h.Success)
            {
                int level = h.Groups[1].Length;
                var p = new Paragraph
                {
                    FontWeight = FontWeights.SemiBold,
                    FontSize = level switch { 1 => fontSize + 7, 2 => fontSize + 4, 3 => fontSize + 2, _ => fontSize + 0.5 },
                    Margin = new Thickness(0, level <= 2 ? 16 : 12, 0, 6),
                };
                AddInlines(p.Inlines, h.Groups[2].Value);
                doc.Blocks.Add(p);
                i++;
                continue;
            }

            // --- hr ---
            if (Regex.IsMatch(line, @"^\s*([-*_])(\s*\1){2,}\s*$"))
            {
                // An empty paragraph with a 2-unit font and a bottom border draws the rule as a
                // thin line.
                doc.Blocks.Add(new Paragraph
                {
                    BorderBrush = Res("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
                    FontSize = 2, LineHeight = 2, Margin = new Thickness(0, 10, 0, 14),
                });
                i++;
                continue;
            }

            // --- table ---
            if (line.TrimStart().StartsWith('|') && i + 1 < lines.Length &&
                Regex.IsMatch(lines[i + 1], @"^\s*\|?[\s:|-]+\|[\s:|-]*$"))
            {
                var rows = new List<string[]> { SplitRow(line) };
                i += 2;
                while (i < lines.Length && lines[i].TrimStart().StartsWith('|'))
                    rows.Add(SplitRow(lines[i++]));
                doc.Blocks.Add(Table(rows, fontSize));
                continue;
            }

            // --- blockquote ---  (acumula bloque completo: inlines se parsean con multi-línea)
            if (line.TrimStart().StartsWith('>'))
            {
                var bq = new List<string>();
                while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                    bq.Add(Regex.Replace(lines[i++], @"^\s*>\s?", ""));
                var p = new Paragraph
                {
                    Foreground = Res("Muted"),
                    BorderBrush = Res("AccentDim2"), BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(12, 2, 0, 2), Margin = new Thickness(0, 2, 0, 10),
                };
                AddInlines(p.Inlines, string.Join("\n", bq));
                doc.Blocks.Add(p);
                continue;
            }

            // --- list ---
            if (ListRe.IsMatch(line))
            {
                i = ParseList(doc, lines, i);
                continue;
            }

            // --- paragraph: hasta línea vacía u otro tipo de bloque ---
            var para = new List<string>();
            // The stop conditions mirror the block starts above, so a paragraph ends where a
            // heading, fence, quote, list item or pipe line begins.
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) &&
                !Regex.IsMatch(lines[i], @"^\s*(```|~~~|#{1,6}\s|>|[-*+]\s|\d+[.)]\s)") &&
                !lines[i].TrimStart().StartsWith('|'))
                para.Add(lines[i++]);
            // Needed when the first line matches a stop condition that no earlier branch took,
            // such as "| a | b |" without a separator row below it; without this the loop would
            // never advance i.
            if (para.Count == 0) para.Add(lines[i++]);
            var p2 = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
            AddInlines(p2.Inlines, string.Join("\n", para));
            doc.Blocks.Add(p2);
        }
        return doc;
    }

    private static int ParseList(FlowDocument doc, string[] lines, int i)
    {
        // stack of (indent, List) for nesting; ordered or unordered. Top level uses a disc,
        // nested levels a circle.
        var stack = new List<(int indent, System.Windows.Documents.List list)>();
        while (i < lines.Length)
        {
            var m = ListRe.Match(lines[i]);
            if (!m.Success)
            {
                // paragraph continues in the last item if it starts with at least 2 spaces
                if (stack.Count > 0 && lines[i].StartsWith("  ") && !string.IsNullOrWhiteSpace(lines[i]))
                {
                    var last = stack[^1].list.ListItems.LastListItem?.Blocks.LastBlock as Paragraph;
                    if (last == null) break;
                    last.Inlines.Add(new LineBreak());
                    AddInlines(last.Inlines, lines[i].Trim());
                    i++;
                    continue;
                }
                break;
            }
            // A tab counts as four spaces, so "\t- x" and "    - x" nest alike.
            int indent = m.Groups[1].Value.Replace("\t", "    ").Length;
            bool ordered = char.IsDigit(m.Groups[2].Value[0]);
            while (stack.Count > 0 && indent < stack[^1].indent) stack.RemoveAt(stack.Count - 1);
            // An item at the same indent as the top list joins it, keeping that list's marker
            // style even if it switches between numbers and bullets.
            if (stack.Count == 0 || indent > stack[^1].indent)
            {
                // El padding izquierdo deja sitio al marcador.
                var list = new System.Windows.Documents.List
                {
                    MarkerStyle = ordered ? TextMarkerStyle.Decimal
                        : stack.Count == 0 ? TextMarkerStyle.Disc : TextMarkerStyle.Circle,
                    Margin = new Thickness(0, stack.Count == 0 ? 0 : 2, 0, stack.Count == 0 ? 10 : 2),
                    Padding = new Thickness(22, 0, 0, 0),
                };
                // Keeps the source numbering, so "3." opens a list counting from 3. A list can't
                // count from 0, so "0." keeps the default start of 1.
                if (ordered && int.TryParse(Regex.Match(m.Groups[2].Value, @"\d+").Value, out int start) && start > 0)
                    list.StartIndex = start;
                // Only the outermost list goes directly into the document; deeper ones hang inside
                // a ListItem below.
                if (stack.Count == 0) doc.Blocks.Add(list);
                else
                {
                    // sub-list hangs from the parent's last item, or from a new empty item.
                    var holder = stack[^1].list.ListItems.LastListItem;
                    if (holder != null) holder.Blocks.Add(list);
                    else { var li = new System.Windows.Documents.ListItem(); li.Blocks.Add(list); stack[^1].list.ListItems.Add(li); }
                }
                stack.Add((indent, list));
            }
            string text = m.Groups[3].Value;
            var cb = Regex.Match(text, @"^\[( |x|X)\]\s+(.*)$");
            if (cb.Success) text = (cb.Groups[1].Value == " " ? "☐  " : "☑  ") + cb.Groups[2].Value;
            var item = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
            AddInlines(item.Inlines, text);
            stack[^1].list.ListItems.Add(new System.Windows.Documents.ListItem(item));
            i++;
        }
        return i;
    }

    /// <summary>
    /// "| a | b |" gives ["a", "b"]; Trim('|') removes every leading and trailing pipe. Rows may
    /// differ in length, and Table pads short ones.
    /// </summary>
    private static string[] SplitRow(string row) =>
        row.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();

    /// <summary>Redondea esquinas con un Clip que se recalcula en SizeChanged.</summary>
    private static void RoundClip(FrameworkElement el, double radius)
    {
        // The clip is rebuilt on every SizeChanged with the same radius as the Border's
        // CornerRadius, so children such as the header band do not paint over the rounded corners.
        void Set() => el.Clip = new RectangleGeometry(new Rect(0, 0, el.ActualWidth, el.ActualHeight), radius, radius);
        el.SizeChanged += (_, _) => Set();
    }

    /// <summary>Tabla = <see cref="Grid"/> embebida en un BlockUIContainer.</summary>
    private static Block Table(List<string[]> rows, double fontSize)
    {
        // The widest row fixes the column count; missing cells in shorter rows render as empty
        // text.
        int cols = rows.Max(r => r.Length);
        var grid = new Grid();
        // Columnas auto-ajuste si caben en ~70 chars; si no, reparto '*' según el ancho natural.
        var natural = Enumerable.Range(0, cols)
            .Select(c => rows.Max(r => c < r.Length ? r[c].Length : 0)).ToArray();
        // Natural width is the longest cell text per column, in characters. Up to 70 in total,
        // columns size to content; above that, star weights are sqrt(max(n,3)) clamped to 2..9, so
        // 4 chars give 2, 25 give 5 and 100 give 9, keeping one long column from squeezing the
        // rest.
        bool auto = natural.Sum() <= 70;
        foreach (int n in natural)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = auto ? GridLength.Auto : new GridLength(Math.Clamp(Math.Sqrt(Math.Max(n, 3)), 2, 9), GridUnitType.Star),
                MinWidth = 60,
            });

        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bool head = r == 0;
            // fondo + separadores: un Border por fila que abarca todas las columnas.
            var band = new Border
            {
                Background = head ? TableHeadBg : Brushes.Transparent,
                BorderBrush = TableLine, BorderThickness = new Thickness(0, r == 0 ? 0 : 1, 0, 0),
            };
            // The band is added before the cells of its row, so the cells draw on top of it.
            Grid.SetRow(band, r); Grid.SetColumnSpan(band, cols);
            grid.Children.Add(band);
            // Only the header band stays hit-testable; header cells get no hover handlers.
            if (!head) band.IsHitTestVisible = false;  // el hover lo gestionan las celdas
            for (int c = 0; c < cols; c++)
            {
                var text = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = head ? fontSize - 1.5 : fontSize - 0.5,
                    Foreground = head ? Res("Muted") : Res("Text"),
                    FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                    LineHeight = (fontSize - 0.5) * 1.5,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                // Cell text goes through AddInlines, so code spans, emphasis and links work inside
                // cells.
                AddInlines(text.Inlines, c < rows[r].Length ? rows[r][c] : "");
                var cell = new Border
                {
                    Child = text,
                    Padding = new Thickness(c == 0 ? 16 : 12, head ? 9 : 10, c == cols - 1 ? 16 : 12, head ? 9 : 10),
                    Background = Brushes.Transparent,
                };
                Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                if (!head)
                {
                    // hover por celda: cualquier celda de la fila tiñe el fondo de toda la fila.
                    cell.MouseEnter += (_, _) => band.Background = TableRowHover;
                    cell.MouseLeave += (_, _) => band.Background = Brushes.Transparent;
                }
                grid.Children.Add(cell);
            }
        }
        var card = new Border
        {
            Background = TableBg, BorderBrush = TableLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Child = grid,
            HorizontalAlignment = auto ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
            SnapsToDevicePixels = true,
        };
        RoundClip(card, 12);
        return new BlockUIContainer(card) { Margin = new Thickness(0, 6, 0, 16) };
    }

    /// <summary>Bloque de código con barra (lenguaje + copiar al portapapeles) y
    /// resaltado por tipo (keywords/strings/etc.).</summary>
    public static FrameworkElement CodeBlock(string code, string lang)
    {
        var icons = (FontFamily)Application.Current.FindResource("Icons");

        var bar = new Grid { Margin = new Thickness(16, 10, 8, 0) };
        // An empty tag shows "Código", a known tag its pretty name ("py" becomes "Python"), and
        // any other tag its raw text, e.g. "zig".
        string lname = string.IsNullOrWhiteSpace(lang) ? "Código" : LangNames.TryGetValue(lang, out var pretty) ? pretty : lang;
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = "\uE943", FontFamily = icons, FontSize = 11, Foreground = Res("Accent"),
            Opacity = 0.75, Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        left.Children.Add(new TextBlock { Text = lname, Foreground = Res("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(left);

        var copyLabel = new TextBlock { Text = "Copiar" };
        var cp = new StackPanel { Orientation = Orientation.Horizontal };
        cp.Children.Add(new TextBlock { Text = "\uE8C8", FontFamily = icons, FontSize = 11, Margin = new Thickness(0, 1, 6, 0) });
        cp.Children.Add(copyLabel);
        var copy = new Button
        {
            Style = (Style)Application.Current.FindResource("Chip"), FontSize = 12,
            Padding = new Thickness(9, 3, 9, 3), HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Hand, Content = cp,
            Opacity = 0.55, ToolTip = "Copiar código",
        };
        // Copies the code string as received; the "Copiado ✓" label shows only when ClipUtil.Set
        // returns true.
        copy.Click += (_, _) => { if (ClipUtil.Set(code)) ClipUtil.Flash(copyLabel, "Copiado ✓", "Copiar", 1600); };
        bar.Children.Add(copy);

        // El código es una RichView directa, sin Border ni ScrollViewer extra.
        var tv = new RichView
        {
            FontFamily = Mono, FontSize = 13, Margin = new Thickness(16, 8, 16, 16),
        };
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = Mono, FontSize = 13, LineHeight = 21,
            Foreground = Res("Text"),
        };
        var text = new Paragraph { Margin = new Thickness(0) };
        // Trailing newlines are trimmed so the block does not end with an empty line.
        Highlight(text.Inlines, code.TrimEnd('\n', '\r'), lang);
        doc.Blocks.Add(text);
        tv.Document = doc;

        var stack = new StackPanel();
        stack.Children.Add(bar); stack.Children.Add(tv);
        var panel = new Border
        {
            Background = CodeBack, BorderBrush = CodeBorder, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Child = stack, SnapsToDevicePixels = true,
        };
        // The copy button stays dimmed at 0.55 until the pointer is over the whole panel.
        panel.MouseEnter += (_, _) => Anim.Fade(copy, 1, 140);
        panel.MouseLeave += (_, _) => Anim.Fade(copy, 0.55, 220);
        RoundClip(panel, 12);
        return panel;
    }

    /// <summary>
    /// Keyed by "hash|shell" flags, e.g. "True|False", so at most four regexes are ever built,
    /// however many languages appear.
    /// </summary>
    private static readonly Dictionary<string, Regex> HiCache = new();
    private static readonly HashSet<string> HashCommentLangs = new(StringComparer.OrdinalIgnoreCase)
    {
        "python", "py", "sh", "bash", "zsh", "shell", "ps1", "powershell", "pwsh", "ps",
        "yaml", "yml", "toml", "ruby", "rb", "r", "dockerfile", "makefile", "ini", "conf", "perl", "pl",
    };
    private static readonly HashSet<string> ShellLangs = new(StringComparer.OrdinalIgnoreCase)
    {
        "ps1", "powershell", "pwsh", "ps", "sh", "bash", "zsh", "shell", "cmd", "bat", "batch",
    };

    /// <summary>Regex de resaltado, cacheada por combinación de rasgos del lenguaje:
    /// comentarios con '#' y, en <see cref="ShellLangs"/>, cmdlets con guion y parámetros -Param.</summary>
    private static Regex HighlightRegex(string lang)
    {
        bool h = HashCommentLangs.Contains(lang), sh = ShellLangs.Contains(lang);
        string key = h + "|" + sh;
        if (!HiCache.TryGetValue(key, out var re))
        {
            // "--" counts as a comment only when followed by whitespace. "#" line comments are
            // added only for HashCommentLangs, so a C# "#region" line is not coloured as a
            // comment.
            string comment = @"//[^\n]*|/\*[\s\S]*?\*/|<!--[\s\S]*?-->|<#[\s\S]*?#>|--(?=\s)[^\n]*"
                + (h ? @"|#[^\n]*" : "");
            // Shell languages also colour hyphenated names like Get-ChildItem as functions, and
            // "-Path" or "--force" after whitespace as keywords; both reuse the group names f and
            // k, so Highlight colours them like those groups.
            string shellish = sh ? @"|(?<f>\b[A-Za-z]+-[A-Za-z][A-Za-z0-9]*\b)|(?<k>(?<=\s)--?[A-Za-z][\w-]*)" : "";
            // Order matters because the earliest alternative wins at each position: comments and
            // strings swallow keywords inside them, and "if(" is coloured as a keyword before the
            // function-call rule is tried. "$env:PATH" matches the variable group.
            re = new Regex($@"(?<c>{comment})" +
                @"|(?<s>@?""(?:\\.|[^""\\\n])*""|'(?:\\.|[^'\\\n])*'|`(?:\\.|[^`\\])*`)" +
                $@"|(?<v>\$[\w:]+){shellish}" +
                @"|(?<n>\b0x[0-9a-fA-F]+\b|\b\d+(?:\.\d+)?\b)" +
                $@"|(?<k>\b(?:{Keywords})\b)" +
                @"|(?<f>\b[A-Za-z_]\w*(?=\s*\())" +
                @"|(?<t>\b[A-Z][A-Za-z0-9_]+\b)", RegexOptions.Compiled);
            HiCache[key] = re;
        }
        return re;
    }

    /// <summary>
    /// A frozen brush is immutable, so one instance can be shared by every element using it.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // Pinceles pre-congelados por tipo de highlight, compartidos por todos los tokens.
    private static readonly Dictionary<string, Brush> HiBrushes = new()
    {
        ["c"] = Frozen(116, 116, 116), ["s"] = Frozen(157, 217, 167), ["v"] = Frozen(242, 166, 138),
        ["n"] = Frozen(242, 200, 121), ["k"] = Frozen(231, 166, 204), ["f"] = Frozen(143, 184, 255),
        ["t"] = Frozen(127, 209, 199),
    };

    private static void Highlight(InlineCollection inlines, string code, string lang)
    {
        // código enorme: sin colores, mucho más barato que la regex
        if (code.Length > 60_000) { inlines.Add(new Run(code)); return; }
        var re = HighlightRegex(lang);
        int pos = 0;
        // Text between matches is added as plain Runs. For "x = 42;" the result is "x = " plain,
        // "42" as a number and ";" plain.
        foreach (Match m in re.Matches(code))
        {
            if (m.Index > pos) inlines.Add(new Run(code[pos..m.Index]));
            // Exactly one named group succeeds per match, and this order maps it to its brush key.
            string kind = new[] { "c", "s", "v", "n", "k", "f", "t" }.First(n => m.Groups[n].Success);
            var run = new Run(m.Value) { Foreground = HiBrushes[kind] };
            if (kind == "c") run.FontStyle = FontStyles.Italic;
            inlines.Add(run);
            pos = m.Index + m.Length;
        }
        if (pos < code.Length) inlines.Add(new Run(code[pos..]));
    }

    /// <summary>
    /// Recursive: bold, italic and strike contents are parsed again, so "**a `b`**" yields a Bold
    /// holding a code Run, while code spans and link text are never parsed further.
    /// </summary>
    public static void AddInlines(InlineCollection inlines, string text)
    {
        int pos = 0;
        foreach (Match m in InlineRe.Matches(text))
        {
            if (m.Index > pos) AddPlain(inlines, text[pos..m.Index]);
            string t = m.Value;
            if (m.Groups[1].Success)
            {
                // Inline code as a Run so it flows with the text; a THIN SPACE (U+2009)
                // on each side works as padding.
                inlines.Add(new Run("\u2009" + t[1..^1] + "\u2009")
                {
                    FontFamily = Mono, FontSize = 12.8, Background = Res("InlineCode"), Foreground = Res("Accent"),
                });
            }
            else if (m.Groups[2].Success || m.Groups[3].Success)
            {
                var b = new Bold();
                // t[2..^2] drops the "**" or "__" on each side.
                AddInlines(b.Inlines, t[2..^2]);
                inlines.Add(b);
            }
            else if (m.Groups[4].Success)
            {
                var it = new Italic();
                AddInlines(it.Inlines, t[1..^1]);
                inlines.Add(it);
            }
            else if (m.Groups[5].Success)
            {
                var s = new Span { TextDecorations = TextDecorations.Strikethrough };
                AddInlines(s.Inlines, t[2..^2]);
                inlines.Add(s);
            }
            else if (m.Groups[6].Success)
            {
                // Re-matches the link token to split it into text (group 1) and URL (group 2).
                var lm = Regex.Match(t, @"^\[([^\]]+)\]\(([^)\s]+)\)$");
                inlines.Add(Link(lm.Groups[1].Value, lm.Groups[2].Value));
            }
            else inlines.Add(Link(t, t));
            pos = m.Index + m.Length;
        }
        if (pos < text.Length) AddPlain(inlines, text[pos..]);
    }

    /// <summary>
    /// Each "\n" becomes a LineBreak, so multi-line paragraphs and quotes keep their line breaks;
    /// empty pieces add no text but still keep their break.
    /// </summary>
    private static void AddPlain(InlineCollection inlines, string s)
    {
        // split on newlines: inline Runs collapse into a single line
        var parts = s.Split('\n');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) inlines.Add(new LineBreak());
            if (parts[i].Length > 0) ColorEmoji.AddText(inlines, parts[i]);
        }
    }

    private static Inline Link(string text, string url)
    {
        // TextDecorations = null removes the Hyperlink's default underline; it comes back only on
        // hover.
        var link = new Hyperlink(new Run(text))
        {
            Foreground = Res("Accent"), Cursor = System.Windows.Input.Cursors.Hand,
            TextDecorations = null,
        };
        // Only absolute http or https URLs get a tooltip, a click handler and the hover underline;
        // others, such as "docs/a.md", render in the accent colour but do nothing when clicked.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
        {
            link.ToolTip = url;
            // Opens the URL through the shell's default handler; any exception from Process.Start
            // is swallowed, so a failed launch leaves the UI unchanged.
            link.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { } };
            link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
            link.MouseLeave += (_, _) => link.TextDecorations = null;
        }
        return link;
    }

}
