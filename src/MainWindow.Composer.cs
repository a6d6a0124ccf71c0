/*
 * Builds the main window's composer: the approval card posted to the chat when an action needs
 * permission, the attachment chips for picked files, clipboard images and large pasted text,
 * @-mentions typed into Input, and the status chips for model, effort, mode and folder. Every chip
 * goes through AddAttachment and RemoveAttachment so _attachments, AttachStrip and the send state
 * stay in step. The chip menus write Config.Settings, save, then call RefreshChips. RefreshChips
 * queues FitFolderPath at Loaded priority so the path is measured after layout.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class MainWindow
{
    /// <summary>
    /// Posts a card whose buttons complete tcs with the user's choice. A dangerous request uses the
    /// error colours and does not offer the session-wide option, so it can only be allowed once or
    /// denied. FinishAssistant runs before the card is added.
    /// </summary>
    private void ShowApproval(ApprovalRequest r, System.Threading.Tasks.TaskCompletionSource<ApprovalChoice> tcs, System.Threading.CancellationToken ct)
    {
        FinishAssistant();
        var accent = r.Dangerous ? Res("Err") : Res("Accent");
        var stack = new StackPanel();
        var head = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        head.Children.Add(new TextBlock
        {
            Text = r.Dangerous ? "\uE7BA" : "\uE72E",
            FontFamily = Icons,
            Foreground = accent,
            FontSize = 14,
            Margin = new Thickness(0, 1, 8, 0)
        });
        // The dangerous warning wins over the kind. After that, only Kind "exec" gets the command
        // wording, and every other kind is worded as a file change.
        head.Children.Add(new TextBlock
        {
            Text = r.Dangerous ? "Comando potencialmente perigoso — confirme" : r.Kind == "exec" ? "Permitir executar este comando?" : "Permitir esta alteração de arquivo?",
            Foreground = accent,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        });
        stack.Children.Add(head);
        stack.Children.Add(new Border
        {
            Background = Res("CodeBg"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new SelText { Text = r.Summary, FontFamily = Mono, FontSize = 12.5 }
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var done = new TextBlock { Foreground = Res("Muted"), FontSize = 12.5, Visibility = Visibility.Collapsed };
        // Hides the button row and shows the outcome text, so each card can be answered only once.
        // It sets _stick and scrolls the chat to the bottom.
        void Done(string msg) { row.Visibility = Visibility.Collapsed; done.Text = msg; done.Visibility = Visibility.Visible; _stick = true; ChatScroll.ScrollToEnd(); }
        // TrySetResult does not throw if tcs is already complete, so a click that loses a race
        // with another completion only updates the label.
        void Choose(ApprovalChoice c) { tcs.TrySetResult(c); Done(c == ApprovalChoice.Deny ? "❌ Negado" : c == ApprovalChoice.AllowSession ? "✅ Permitido nesta sessão" : "✅ Permitido"); }
        Button MkBtn(string text, ApprovalChoice c, string style)
        {
            var b = new Button { Style = (Style)FindResource(style), Content = text };
            b.Click += (_, _) => Choose(c);
            return b;
        }
        row.Children.Add(MkBtn("Permitir", ApprovalChoice.AllowOnce, "PrimaryAction"));
        // Only non-dangerous requests get the "always this session" button.
        if (!r.Dangerous) row.Children.Add(MkBtn("Sempre nesta sessão", ApprovalChoice.AllowSession, "ActionBtn"));
        row.Children.Add(MkBtn("Negar", ApprovalChoice.Deny, "DangerAction"));
        stack.Children.Add(row);
        stack.Children.Add(done);
        // The token callback can fire on a worker thread, so the update is marshalled to the
        // dispatcher. Cancelling only hides the buttons; it never completes tcs. Once the user has
        // chosen, the card keeps that outcome and the registration is released.
        var cancelled = ct.Register(() => Dispatcher.BeginInvoke(() => { if (!tcs.Task.IsCompleted) Done("Cancelado"); }));
        _ = tcs.Task.ContinueWith(_ => cancelled.Dispose());
        var card = new Border
        {
            Background = r.Dangerous ? Res("ErrDim") : Res("Surface3"),
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 4, 0, 8),
            Child = stack
        };
        AddToChat(card, true);
    }

    /// <summary>
    /// The dialog opens in the working folder. Each selected file is handled on its own by AddFile,
    /// and cancelling the dialog adds nothing.
    /// </summary>
    private void PickFiles()
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            InitialDirectory = Config.Settings.Cwd,
            Filter = "Todos os arquivos|*.*|Imagens|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"
        };
        if (dlg.ShowDialog(this) == true)
            foreach (var f in dlg.FileNames)
                AddFile(f);
    }

    /// <summary>
    /// Tries the cases in order: a folder becomes an @-mention, and an image becomes a thumbnail
    /// chip. A file of at most 400,000 bytes with no zero byte in its first 8000 bytes becomes a
    /// text chip decoded as UTF-8. Anything else, whether larger or binary-looking, falls through
    /// to a mention. For example, a 1 MB log becomes a mention and a 10 KB source file becomes a
    /// chip. Any exception, such as an unreadable file, becomes a toast naming the file.
    /// </summary>
    private void AddFile(string path)
    {
        try
        {
            if (Directory.Exists(path)) { InsertMention(path); return; }
            if (ImageUtil.IsImageFile(path)) { AddImage(ImageUtil.FromFile(path), Path.GetFileName(path)); return; }
            var fi = new FileInfo(path);
            if (fi.Length <= 400_000)
            {
                var bytes = File.ReadAllBytes(path);
                // A zero byte is taken as a sign of binary content. Math.Min keeps the search
                // inside short arrays, and an empty file finds nothing, so it is attached as empty
                // text.
                if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 8000)) < 0)
                {
                    // Passing the source path means AddTextAttachment links to this file instead
                    // of saving a copy.
                    AddTextAttachment(System.Text.Encoding.UTF8.GetString(bytes), fi.Name, path);
                    return;
                }
            }
            InsertMention(path);
        }
        catch (Exception ex) { ShowToast("Não foi possível anexar " + Path.GetFileName(path) + ": " + ex.Message); }
    }

    private void PasteClipboardImage()
    {
        try
        {
            var bmp = System.Windows.Clipboard.GetImage();
            if (bmp == null) { ShowToast("Nenhuma imagem na área de transferência."); return; }
            // The name carries the paste time to the second, so two pastes in the same second get
            // the same name.
            AddImage(ImageUtil.FromBitmap(bmp), $"imagem-{DateTime.Now:HHmmss}.png");
        }
        catch (Exception ex) { ShowToast("Falha ao colar imagem: " + ex.Message); }
    }

    /// <summary>
    /// Turns a large plain-text paste into a .txt attachment instead of inserting it. The line
    /// count is newlines plus one, so "a\nb" counts as 2.
    /// </summary>
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText)) return;
        var text = e.DataObject.GetData(System.Windows.DataFormats.UnicodeText) as string;
        if (text == null) return;
        int lines = text.Count(c => c == '\n') + 1;
        // Both limits must stay below their thresholds for a normal paste, so reaching either one
        // converts the paste. If PasteLargeAsFile is off, the paste is never converted.
        if (!Config.Settings.PasteLargeAsFile || (text.Length < LargePasteChars && lines < LargePasteLines)) return;
        // Cancelling the paste command keeps the text out of the input box. _pasteCount numbers
        // the files colado-1.txt, colado-2.txt and so on.
        e.CancelCommand();
        _pasteCount++;
        AddTextAttachment(text, $"colado-{_pasteCount}.txt", null);
        ShowToast("Texto grande virou anexo .txt — clique em “Como texto” se preferir colar normal.");
    }

    /// <summary>
    /// The chip is a 64×64 thumbnail that opens the image data externally when clicked. The remove
    /// button sits on its top-right corner through negative margins.
    /// </summary>
    private void AddImage(PreparedImage img, string name)
    {
        var att = new Attachment { Kind = "image", Name = name, Image = img };
        // The tooltip size uses integer division, so 1500 bytes shows as 1 KB.
        var thumb = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(10),
            BorderBrush = Res("Line"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Background = new ImageBrush(img.Thumb) { Stretch = Stretch.UniformToFill },
            ToolTip = $"{name} · {img.Width}×{img.Height} · {img.Data.Length / 1024} KB"
        };
        thumb.MouseLeftButtonUp += (_, _) => ImageUtil.OpenExternally(img.Data, img.Mime);
        var grid = new Grid { Margin = new Thickness(0, 0, 8, 0) };
        grid.Children.Add(thumb);
        var rm = RemoveButton(() => RemoveAttachment(att));
        rm.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        rm.VerticalAlignment = VerticalAlignment.Top;
        rm.Margin = new Thickness(0, -6, -6, 0);
        grid.Children.Add(rm);
        att.Chip = grid;
        AddAttachment(att);
    }

    /// <summary>
    /// Text with no source path, which is pasted text, is saved into AttachmentsDir under a
    /// timestamp prefix as UTF-8 without a BOM. If the save fails, FilePath stays null and the chip
    /// is still added, but it has no open action and no tooltip.
    /// </summary>
    private void AddTextAttachment(string text, string name, string? sourcePath)
    {
        var savedPath = sourcePath;
        if (savedPath == null)
        {
            try
            {
                Directory.CreateDirectory(Config.AttachmentsDir);
                savedPath = Path.Combine(Config.AttachmentsDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{name}");
                File.WriteAllText(savedPath, text, new System.Text.UTF8Encoding(false));
            }
            catch { savedPath = null; }
        }
        var att = new Attachment { Kind = "text", Name = name, Text = text, FilePath = savedPath };
        int lines = text.Count(c => c == '\n') + 1;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(8),
            Background = Res("AccentDim"),
            Margin = new Thickness(0, 0, 9, 0),
            Child = new TextBlock { Text = "\uE8A5", FontFamily = Icons, Foreground = Res("Accent"), FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = savedPath != null ? "Abrir arquivo" : null };
        info.Children.Add(new TextBlock { Text = name, Foreground = Res("Text"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis });
        // The size shows one optional decimal in the current culture's format, so 2560 bytes shows
        // as 2.5 KB and 3072 bytes as 3 KB.
        info.Children.Add(new TextBlock { Text = $"{lines:N0} linhas · {System.Text.Encoding.UTF8.GetByteCount(text) / 1024.0:0.#} KB", Foreground = Res("Faint"), FontSize = 11.5 });
        if (savedPath != null)
            info.MouseLeftButtonUp += (_, _) =>
            {
                // Opens the file with the shell's default handler. Any failure is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(savedPath) { UseShellExecute = true }); }
                catch { }
            };
        row.Children.Add(info);
        var asText = new Button
        {
            Style = (Style)FindResource("Chip"),
            Content = "Como texto",
            FontSize = 11.5,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(12, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Colar o conteúdo no campo de texto em vez de anexar"
        };
        // "Como texto" undoes the attachment. It removes the chip, inserts the full text at the
        // caret, and leaves the caret after the inserted text.
        asText.Click += (_, _) =>
        {
            RemoveAttachment(att);
            int caret = Input.CaretIndex;
            Input.Text = Input.Text.Insert(caret, text);
            Input.CaretIndex = caret + text.Length;
            Input.Focus();
        };
        row.Children.Add(asText);
        var rm = RemoveButton(() => RemoveAttachment(att));
        rm.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(rm);
        att.Chip = new Border
        {
            Background = Res("Surface2"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6, 6, 6),
            Margin = new Thickness(0, 0, 8, 6),
            Child = row
        };
        AddAttachment(att);
    }

    /// <summary>
    /// Builds the small round × button used by both chip kinds. The click runs the given action.
    /// </summary>
    private Button RemoveButton(Action onClick)
    {
        var b = new Button
        {
            Style = (Style)FindResource("RoundBtn"),
            Width = 20,
            Height = 20,
            FontSize = 8,
            Content = "\uE711",
            Background = Res("Surface"),
            Foreground = Res("Muted"),
            ToolTip = "Remover"
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// The order matters: the attachment is recorded, its chip is shown, and the strip is made
    /// visible before the entrance animation and the send-state update. Focus then returns to Input
    /// so typing can continue.
    /// </summary>
    private void AddAttachment(Attachment a)
    {
        _attachments.Add(a);
        AttachStrip.Children.Add(a.Chip);
        AttachStrip.Visibility = Visibility.Visible;
        Anim.Enter(a.Chip, 6);
        UpdateSendState();
        Input.Focus();
    }

    /// <summary>
    /// The strip collapses only when the last attachment goes. Removing an attachment that is not
    /// present changes nothing in either collection.
    /// </summary>
    private void RemoveAttachment(Attachment a)
    {
        _attachments.Remove(a);
        AttachStrip.Children.Remove(a.Chip);
        if (_attachments.Count == 0)
            AttachStrip.Visibility = Visibility.Collapsed;
        UpdateSendState();
    }

    private void ClearAttachments()
    {
        _attachments.Clear();
        AttachStrip.Children.Clear();
        AttachStrip.Visibility = Visibility.Collapsed;
        UpdateSendState();
    }

    /// <summary>
    /// Appends an @-token at the end of Input. It is separated by a space when needed and always
    /// followed by one. Paths under Cwd become relative, so with Cwd C:\proj the path
    /// C:\proj\src\My File.cs yields @"src\My File.cs", quoted because it contains a space.
    /// </summary>
    private void InsertMention(string path)
    {
        var rel = path;
        try
        {
            var r = Path.GetRelativePath(Config.Settings.Cwd, path);
            // A result starting with ".." lies outside Cwd, and a rooted result means another
            // drive. In both cases the absolute path is kept, as it is when GetRelativePath
            // throws.
            if (!r.StartsWith("..") && !Path.IsPathRooted(r)) rel = r;
        }
        catch { }
        var token = rel.Contains(' ') ? "@\"" + rel + "\"" : "@" + rel;
        Input.Text += (Input.Text.Length > 0 && !Input.Text.EndsWith(' ') ? " " : "") + token + " ";
        Input.CaretIndex = Input.Text.Length;
        Input.Focus();
    }

    /// <summary>
    /// Turns a model id into a display name. It drops any provider prefix up to the last '/',
    /// splits on '-', and uppercases tokens in UpperTokens or matching SizeToken, with X lowered to
    /// x, so "8X7B" becomes "8x7B". Other tokens get a capital first letter. RemoveEmptyEntries
    /// makes sure p[0] exists. The final regex rejoins "GPT 4o" as "GPT-4o".
    /// </summary>
    private static string PrettyModel(string id)
    {
        var last = id.Contains('/') ? id[(id.LastIndexOf('/') + 1)..] : id;
        var parts = last.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(p =>
            UpperTokens.Contains(p) || SizeToken.IsMatch(p)
                ? p.ToUpperInvariant().Replace("X", "x")
                : (char.IsLetter(p[0]) ? char.ToUpperInvariant(p[0]) + p[1..] : p));
        return System.Text.RegularExpressions.Regex.Replace(string.Join(' ', parts), @"^GPT (\d)", "GPT-$1");
    }

    /// <summary>
    /// Any mode other than ask, edits or plan, including auto, gets the default glyph.
    /// </summary>
    private static string ModeGlyph(string mode) => mode switch
    {
        "ask" => "\uE897",
        "edits" => "\uE70F",
        "plan" => "\uE9D5",
        _ => "\uE945"
    };

    private void RefreshChips()
    {
        var s = Config.Settings;
        string modelText = "Escolher modelo";
        // The model counts as configured only when a model is set and its provider reports being
        // configured. Otherwise the chip is highlighted as a call to action.
        bool configured = !string.IsNullOrEmpty(s.Model) && Providers.IsConfigured(s.Provider ?? "");
        if (!string.IsNullOrEmpty(s.Model))
        {
            var info = Config.Current.Providers.GetValueOrDefault(s.Provider ?? "")?.Models.FirstOrDefault(m => m.Id == s.Model);
            string name = info?.Name;
            // The catalog's display name is used unless it is empty or just repeats the id; in
            // those cases the id is prettified. info is non-null whenever name is non-empty.
            modelText = !string.IsNullOrEmpty(name) && name != info!.Id ? name : PrettyModel(s.Model!);
        }
        ModelText.Text = modelText;
        // Não configurado: tudo em destaque, o chip é um botão de "configure agora".
        if (configured) ModelText.ClearValue(TextBlock.ForegroundProperty);
        else ModelText.Foreground = Res("Accent");
        ModelDot.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;
        ModelChip.ToolTip = configured
            ? Providers.GetDef(s.Provider!).Name + " · " + s.Model + "  (Ctrl+K)"
            : "Escolher modelo (Ctrl+K)";
        EffortText.Text = Commands.EffortNames.GetValueOrDefault(s.Effort, "Padrão");
        // With zero bars, EffortBars returns a glyph and no brush is passed, so the glyph keeps
        // its inherited colour.
        int bars = EffortInfo.FirstOrDefault(x => x.Id == s.Effort).Bars;
        EffortIcon.Content = EffortBars(bars, bars == 0 ? null : Res("Accent"), 0.75);
        ModeText.Text = Commands.ModeNames.GetValueOrDefault(s.Mode, "Automático");
        ModeIcon.Text = ModeGlyph(s.Mode);
        // Plan mode colours both text and icon with the warning brush. Auto only gives the icon
        // the accent, and other modes reset both to the inherited colour.
        if (s.Mode == "plan")
        {
            ModeText.Foreground = Res("Warn");
            ModeIcon.Foreground = Res("Warn");
        }
        else
        {
            ModeText.ClearValue(TextBlock.ForegroundProperty);
            if (s.Mode == "auto") ModeIcon.Foreground = Res("Accent");
            else ModeIcon.ClearValue(TextBlock.ForegroundProperty);
        }
        // Só o nome da pasta cabe no chip — o caminho completo vai no tooltip.
        var folderName = Path.GetFileName(s.Cwd.TrimEnd('\\', '/'));
        // A drive root such as C:\ trims to "C:", which has no folder name, so the full Cwd is
        // shown instead.
        FolderText.Text = string.IsNullOrEmpty(folderName) ? s.Cwd : folderName;
        FolderInitial.Text = FolderText.Text.Length > 0 ? char.ToUpperInvariant(FolderText.Text[0]).ToString() : "P";
        FolderChip.ToolTip = $"Pasta de trabalho: {s.Cwd}\nComandos rodam no {(s.Shell == "cmd" ? "cmd.exe" : "PowerShell")}\nClique para trocar de pasta ou de shell";
        // Deferred to Loaded priority so FitFolderPath reads ActualWidth after the new folder text
        // has been laid out.
        Dispatcher.BeginInvoke(new Action(FitFolderPath), System.Windows.Threading.DispatcherPriority.Loaded);
        bool any = Providers.ConfiguredIds().Any();
        ConnectCta.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        // Enquanto nada está conectado, o foco do app é conseguir uma chave.
        EmptyHint.Text = any ? "Use / para comandos, @ para anexar arquivos e ! para rodar direto no terminal."
                             : "Conecte um provedor de IA para começar: é só colar a chave de API.";
        RefreshContext();
    }

    private void FolderRow_SizeChanged(object sender, SizeChangedEventArgs e) => FitFolderPath();

    /// <summary>
    /// Fits Cwd into the row space left beside the folder chip, measured in the path's own font at
    /// the window's DPI. Under 60 pixels the path is hidden. Otherwise the full path is used if it
    /// fits, or else the root plus as many trailing folders as fit.
    /// </summary>
    private void FitFolderPath()
    {
        var full = Config.Settings.Cwd;
        double avail = FolderRow.ActualWidth - FolderChip.ActualWidth - FolderPath.Margin.Left - 2;
        FolderPath.ToolTip = full;
        if (avail < 60) { FolderPath.Text = ""; return; }
        var typeface = new Typeface(FolderPath.FontFamily, FolderPath.FontStyle, FolderPath.FontWeight, FolderPath.FontStretch);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double TextWidth(string s) => new FormattedText(
            s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
            FolderPath.FontSize, Brushes.White, dpi).WidthIncludingTrailingWhitespace;
        if (TextWidth(full) <= avail) { FolderPath.Text = full; return; }
        // Mostra a raiz + o fim do caminho, cortando do meio o que não cabe.
        var parts = full.TrimEnd('\\').Split('\\');
        // keep starts at two fewer than the segment count, so at least one middle folder is always
        // dropped. For C:\a\b\c\d it tries C:\…\b\c\d, then C:\…\c\d, then C:\…\d, and falls back
        // to …\d.
        for (int keep = parts.Length - 2; keep >= 1; keep--)
        {
            var candidate = parts[0] + "\\…\\" + string.Join("\\", parts[^keep..]);
            if (TextWidth(candidate) <= avail) { FolderPath.Text = candidate; return; }
        }
        FolderPath.Text = "…\\" + parts[^1];
    }

    /// <summary>
    /// Saves the chosen shell, refreshes the folder chip tooltip that names it, and confirms with a
    /// toast. Any value other than "cmd" is reported as PowerShell.
    /// </summary>
    private void SetShell(string shell)
    {
        Config.Settings.Shell = shell;
        Config.Save();
        RefreshChips();
        ShowToast("Comandos agora rodam no " + (shell == "cmd" ? "Prompt de Comando (cmd)" : "PowerShell") + ".");
    }

    /// <summary>
    /// Lists every entry in ModeInfo with the current mode marked. Picking one saves it and
    /// refreshes the chips.
    /// </summary>
    private void ModeChip_Click(object sender, RoutedEventArgs e)
    {
        var m = new PopMenu(ModeChip, System.Windows.Controls.Primitives.PlacementMode.Top, 330, false).Header("Modo de permissão");
        foreach (var (id, name, desc) in ModeInfo)
        {
            m.Item(name, () => { Config.Settings.Mode = id; Config.Save(); RefreshChips(); }, desc,
                ModeGlyph(id), Config.Settings.Mode == id);
        }
        m.Show();
    }

    /// <summary>
    /// Like the mode menu, but each item also shows its bar icon, drawn in the accent colour for
    /// the current effort and in the text colour otherwise.
    /// </summary>
    private void EffortChip_Click(object sender, RoutedEventArgs e)
    {
        var m = new PopMenu(EffortChip, System.Windows.Controls.Primitives.PlacementMode.Top, 320, false).Header("Esforço de raciocínio");
        foreach (var (id, name, desc, bars) in EffortInfo)
        {
            bool on = Config.Settings.Effort == id;
            m.Item(name, () => { Config.Settings.Effort = id; Config.Save(); RefreshChips(); }, desc,
                null, on,
                EffortBars(bars, on ? Res("Accent") : Res("Text"), 1.0));
        }
        m.Show();
    }

    /// <summary>
    /// Zero bars draws a single glyph. Otherwise it draws three bottom-aligned bars of rising
    /// height (6.5, 10 and 13.5 at scale 1), lighting the first `bars` of them. Counts above 3
    /// light all three, and a null brush lights them in the muted colour.
    /// </summary>
    private static FrameworkElement EffortBars(int bars, Brush? on, double scale)
    {
        if (bars == 0)
        {
            var glyph = new TextBlock
            {
                Text = "\uE9D9",
                FontFamily = Icons,
                FontSize = 13 * scale,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (on != null) glyph.Foreground = on;
            return glyph;
        }
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        for (int b = 1; b <= 3; b++)
            panel.Children.Add(new Border
            {
                Width = 3.5 * scale,
                Height = (3 + b * 3.5) * scale,
                CornerRadius = new CornerRadius(1.5 * scale),
                Margin = new Thickness(1.1 * scale, 0, 1.1 * scale, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = b <= bars ? (on ?? Res("Muted")) : Res("Line")
            });
        return panel;
    }
}
