/*
 * Builds the WPF chat transcript's blocks and runs the composer around it. User bubbles (image
 * tiles, file chips, text), note cards, info rows, error cards, assistant views and collapsible
 * reasoning blocks are each built here and handed to AddToChat. Streaming assistant and reasoning
 * text builds up in the `_cur` and `_think` views. FlushRender re-renders them while Dirty, and
 * FinishThinking and FinishAssistant do the final render and clear the fields. The rest keeps the
 * scroll stuck to the bottom and shows the empty state and suggestions. It also moves the composer
 * between the hero slot and the dock, styles the send button, and filters slash commands as the
 * user types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class MainWindow : Window
{
    // ── Chat blocks ─────────────────────────────────────────────────────────
    void AddUser(string text, List<(byte[], string)>? images, List<(string, string?, int)>? files, bool animate = true)
    {
        // The 80-pixel left margin keeps user content on the right side. The panel gets up to
        // three rows, in this order: image strip, file strip, text bubble.
        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(80, 18, 0, 10) };

        if (images != null && images.Count > 0)
        {
            var strip = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 6) };
            foreach (var (bytes, mime) in images)
            {
                BitmapSource thumb;
                // A thumbnail that fails to decode is skipped, so the strip can hold fewer tiles
                // than images. If every image fails, an empty strip is still added.
                try { thumb = ImageUtil.Thumb(bytes, 360); }
                catch { continue; }

                // Height is capped at 160 and width follows the aspect ratio. For example, a
                // 360×240 thumb gives height 160 and width 160*360/240 = 240. The Math.Max(1, …)
                // guards against a zero pixel height.
                int height = Math.Min(160, thumb.PixelHeight);
                double width = (double)(height * thumb.PixelWidth) / Math.Max(1, thumb.PixelHeight);
                var tile = new Border
                {
                    Width = width,
                    Height = height,
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(6, 0, 0, 6),
                    Cursor = Cursors.Hand,
                    Background = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill },
                    BorderBrush = Res("Line"),
                    BorderThickness = new Thickness(1),
                    ToolTip = "Abrir imagem",
                };
                // The handler captures the original bytes and mime, not the thumbnail, so clicking
                // a tile opens the full image.
                tile.MouseLeftButtonUp += (_, _) => ImageUtil.OpenExternally(bytes, mime);
                strip.Children.Add(tile);
            }
            wrap.Children.Add(strip);
        }

        if (files != null && files.Count > 0)
        {
            var strip = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 6) };
            foreach (var (name, path, lines) in files)
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                line.Children.Add(new TextBlock { Text = "\uE8A5", FontFamily = Icons, Foreground = Res("Accent"), FontSize = 13, Margin = new Thickness(0, 1, 8, 0) });
                line.Children.Add(new TextBlock { Text = name, Foreground = Res("Text"), FontSize = 12.5 });
                // The line count appears only when positive. N0 adds the current culture's group
                // separators, so 12345 shows as "12,345" or "12.345".
                if (lines > 0)
                    line.Children.Add(new TextBlock { Text = $"  ·  {lines:N0} linhas", Foreground = Res("Faint"), FontSize = 12 });

                var chip = new Border
                {
                    Background = Res("Surface2"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 6, 12, 6),
                    Margin = new Thickness(6, 0, 0, 0),
                    Child = line,
                };
                // The file's existence is checked once, when the chip is built. A chip whose path
                // was missing or null stays a plain, unclickable label.
                if (path != null && File.Exists(path))
                {
                    chip.Cursor = Cursors.Hand;
                    chip.ToolTip = "Abrir arquivo";
                    chip.MouseLeftButtonUp += (_, _) =>
                    {
                        // UseShellExecute hands the path to the shell so the file's associated
                        // program opens it. Launch errors are swallowed.
                        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                        catch { }
                    };
                }
                strip.Children.Add(chip);
            }
            wrap.Children.Add(strip);
        }

        // Empty text adds no bubble and no context menu, so a message with only attachments has no
        // copy or edit actions.
        if (text.Length > 0)
        {
            FrameworkElement body;
            // Text with emoji goes through ColorEmoji into a TextBlock. Other text uses SelText.
            if (ColorEmoji.HasEmoji(text))
            {
                var tb = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Res("Text") };
                ColorEmoji.SetText(tb, text);
                body = tb;
            }
            else
            {
                body = new SelText { Text = text, FontSize = 14 };
            }

            var bubble = new Border
            {
                Background = Res("UserBubble"),
                BorderBrush = Res("LineSoft"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18, 18, 6, 18),
                Padding = new Thickness(15, 10, 15, 10),
                HorizontalAlignment = HorizontalAlignment.Right,
                MaxWidth = 620,
                Child = body,
            };

            // The same menu is set on both bubble and body, so a right-click on the padding or on
            // the text shows it.
            var menu = new ContextMenu { FontFamily = MenuFont };
            var copy = new MenuItem { FontFamily = MenuFont, Header = "Copiar mensagem" };
            copy.Click += (_, _) => ClipUtil.Set(text);
            menu.Items.Add(copy);
            var edit = new MenuItem { FontFamily = MenuFont, Header = "Editar e reenviar" };
            // Edit only puts the text back in the composer with the caret at the end. Nothing is
            // sent, and the existing bubble stays.
            edit.Click += (_, _) =>
            {
                Input.Text = text;
                Input.CaretIndex = text.Length;
                Input.Focus();
            };
            menu.Items.Add(edit);
            bubble.ContextMenu = menu;
            body.ContextMenu = menu;
            wrap.Children.Add(bubble);
        }

        // User messages never belong to a running turn's activity group.
        var turn = _turn;
        // `_turn` is restored right after the add, so the running turn keeps receiving the blocks
        // that follow.
        _turn = null;
        AddToChat(wrap, animate, null);
        _turn = turn;
    }

    void AddNote(string markdown, bool animate = true)
    {
        // The note renders Markdown at 13.5 and clears `_turn` around the add, like AddUser.
        var view = Markdown.View(markdown, 13.5);
        var turn = _turn;
        _turn = null;
        var card = new Border
        {
            Background = Res("Surface3"),
            BorderBrush = Res("LineSoft"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 4),
            Margin = new Thickness(38, 6, 0, 8),
            Child = view,
        };
        AddToChat(card, animate, null);
        _turn = turn;
    }

    void AddInfo(string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        row.Children.Add(new TextBlock { Text = text, Foreground = Res("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
        // Unlike AddUser and AddNote, `_turn` is left as is, so the row goes to AddToChat with
        // whatever turn is current.
        AddToChat(row, true, null);
    }

    void AddError(string text)
    {
        // An auto-width icon column plus a star column lets the error text wrap beside the icon.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = "\uE783", FontFamily = Icons, Foreground = Res("Err"), FontSize = 15, Margin = new Thickness(0, 1, 10, 0) });

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Algo deu errado", Foreground = Res("Err"), FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 0, 0, 3) });
        stack.Children.Add(new SelText { Text = text, FontSize = 13, Foreground = Res("Text") });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var card = new Border
        {
            Background = Res("ErrDim"),
            BorderBrush = Res("Err"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 11),
            Margin = new Thickness(0, 8, 0, 8),
            Child = grid,
        };
        AddToChat(card, true, null);
    }

    AssistantView NewAssistant(bool animate)
    {
        // FinishGroup runs before the new view is built or added.
        FinishGroup();
        var a = new AssistantView();
        a.View.Margin = new Thickness(0, 2, 0, 2);

        var menu = new ContextMenu { FontFamily = MenuFont };
        var copySel = new MenuItem { FontFamily = MenuFont, Header = "Copiar seleção", InputGestureText = "Ctrl+C" };
        // Copies only the current selection in the rendered view.
        copySel.Click += (_, _) => a.View.Copy();
        var copyMd = new MenuItem { FontFamily = MenuFont, Header = "Copiar resposta (Markdown)" };
        // Copies the raw accumulated Markdown source from Text, not the rendered document.
        copyMd.Click += (_, _) => ClipUtil.Set(a.Text.ToString());
        menu.Items.Add(copySel);
        menu.Items.Add(copyMd);
        a.View.ContextMenu = menu;

        AddToChat(a.View, animate, null);
        return a;
    }

    ThinkView NewThink()
    {
        // The reasoning block is a clickable header row (chevron plus label) over a body that
        // starts collapsed.
        var think = new ThinkView();
        var chevron = new TextBlock
        {
            Text = "\uE76C", FontFamily = Icons, FontSize = 9, Foreground = Res("Faint"),
            Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        think.Header = new TextBlock { Text = "Pensando…", Foreground = Res("Faint"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };

        var toggle = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand, Background = Brushes.Transparent };
        toggle.Children.Add(chevron);
        toggle.Children.Add(think.Header);

        think.Body = new SelText
        {
            Foreground = Res("Faint"), FontSize = 12.5, FontStyle = FontStyles.Italic,
            Margin = new Thickness(16, 6, 0, 2), Visibility = Visibility.Collapsed,
        };
        var body = think.Body;
        toggle.MouseLeftButtonUp += (_, _) =>
        {
            // The new state comes from the current visibility, so each click flips it. The chevron
            // turns to 90 when open and back to 0 when closed, and the body animates in only on
            // opening.
            bool open = body.Visibility != Visibility.Visible;
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            Anim.Rotate(chevron, open ? 90 : 0, 180);
            if (open) Anim.Enter(body, 4, 180);
        };

        var block = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
        block.Children.Add(toggle);
        block.Children.Add(think.Body);

        // The header pulses while reasoning streams. FinishThinking stops it with Anim.Stop at
        // opacity 1.0.
        Anim.Pulse(think.Header, 0.45, 800);
        // This is the only block here that passes ActivityPanel(true) to AddToChat; all the others
        // pass null.
        AddToChat(block, true, ActivityPanel(true));
        SetActivityLabel("Pensando…");
        var group = _turn?.Group;
        // Marks the current group as having had reasoning, but only when both a turn and a group
        // exist.
        if (group != null) group.Thought = true;
        return think;
    }

    void FinishThinking()
    {
        // Returns early when no reasoning block is open, so repeated calls do nothing.
        if (_think == null) return;
        // The final text is trimmed. During streaming, FlushRender sets the untrimmed text.
        _think.Body.Text = _think.Text.ToString().Trim();
        Anim.Stop(_think.Header, 1.0);
        // The elapsed time is rounded to whole seconds by the "0" format. For example, 12.6 s
        // becomes "Raciocínio · 13s".
        _think.Header.Text = $"Raciocínio · {(DateTime.Now - _think.Start).TotalSeconds:0}s";
        _think = null;
    }

    void FinishAssistant()
    {
        // Reasoning is closed first, so its header gets its final label even when no assistant
        // view is open.
        FinishThinking();
        if (_cur == null) return;
        string md = _cur.Text.ToString();
        // The full Markdown is rendered one last time and also recorded in the turn's Texts, if a
        // turn exists.
        _cur.View.Document = Markdown.ToDocument(md, 14);
        _turn?.Texts.Add(md);
        _cur = null;
    }

    void FlushRender()
    {
        // The fields are read into locals, and Dirty is cleared before the rebuild. Each flush
        // re-parses the whole accumulated Markdown, not only the new part.
        var cur = _cur;
        if (cur != null && cur.Dirty)
        {
            cur.Dirty = false;
            cur.View.Document = Markdown.ToDocument(cur.Text.ToString(), 14);
        }
        var think = _think;
        if (think != null && think.Dirty)
        {
            think.Dirty = false;
            think.Body.Text = think.Text.ToString();
        }
    }

    // ── Scrolling ───────────────────────────────────────────────────────────
    void ChatScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // No change in extent or viewport means the offset itself moved, so stickiness is
        // recomputed: within 30 px of the bottom counts as stuck. With ScrollableHeight 1000,
        // offset 975 sticks and offset 960 does not. When content or viewport changed and the view
        // is stuck, it follows to the end.
        if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
            _stick = ChatScroll.VerticalOffset >= ChatScroll.ScrollableHeight - 30;
        else if (_stick)
            ChatScroll.ScrollToEnd();

        // The down button shows only when not stuck and the content overflows. The enter animation
        // runs only on the transition to visible, then the method returns.
        bool showDown = !_stick && ChatScroll.ScrollableHeight > 0;
        if (showDown && ScrollDownBtn.Visibility != Visibility.Visible)
        {
            ScrollDownBtn.Visibility = Visibility.Visible;
            Anim.Enter(ScrollDownBtn, 6, 180);
            return;
        }
        if (!showDown) ScrollDownBtn.Visibility = Visibility.Collapsed;
    }

    void ScrollDown_Click(object sender, RoutedEventArgs e)
    {
        // Setting `_stick` first makes later content growth keep following, even before a scroll
        // event recomputes it.
        _stick = true;
        ChatScroll.ScrollToEnd();
    }

    // ── Empty state & composer ──────────────────────────────────────────────
    void BuildSuggestions()
    {
        // Each item is an icon glyph, a visible label and the prompt inserted on click. Prompts
        // ending in ": " are left for the user to finish.
        var items = new (string Icon, string Label, string Prompt)[]
        {
            ("\uE71D", "Analisar a arquitetura e as dependências deste projeto",
             "Analise a arquitetura deste projeto: estrutura de pastas, módulos principais, dependências e como as partes se conectam. Termine com um resumo e os pontos de atenção."),
            ("\uE81C", "Revisar as alterações pendentes no Git e apontar riscos",
             "Revise as alterações pendentes no Git (git status, git diff e git diff --staged). Aponte bugs, riscos e melhorias em ordem de gravidade, citando arquivo e linha. Não altere nada."),
            ("\uE70F", "Planejar ou implementar uma nova funcionalidade",
             "Quero implementar uma nova funcionalidade: "),
            ("\uEBE8", "Investigar e corrigir um bug ou erro recente",
             "Investigue e corrija este bug: "),
        };

        foreach (var (icon, text, prompt) in items)
        {
            var ico = new TextBlock
            {
                Text = icon, FontFamily = Icons, Foreground = Res("Faint"), FontSize = 13, Width = 18,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 12, 0),
            };
            var label = new TextBlock
            {
                Text = text, Foreground = Res("Muted"), FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(ico);
            line.Children.Add(label);

            var row = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
                Child = line,
                // Open-ended prompts end with ": " and are completed by the user.
                ToolTip = prompt.EndsWith(": ") ? "Clique e complete a descrição" : prompt,
            };
            // Hover brightens the row, label and icon, and MouseLeave restores the idle colors.
            row.MouseEnter += (_, _) =>
            {
                row.Background = Res("Surface");
                label.Foreground = Res("Text");
                ico.Foreground = Res("Accent");
            };
            row.MouseLeave += (_, _) =>
            {
                row.Background = Brushes.Transparent;
                label.Foreground = Res("Muted");
                ico.Foreground = Res("Faint");
            };
            // Clicking only fills the composer. The caret goes to the end so an open-ended prompt
            // can be continued; nothing is sent.
            row.MouseLeftButtonUp += (_, _) =>
            {
                Input.Text = prompt;
                Input.CaretIndex = prompt.Length;
                Input.Focus();
            };
            Suggestions.Children.Add(row);
        }
    }

    void UpdateEmpty()
    {
        // The empty state follows the Chat child count. It animates only when it changes from
        // hidden to visible.
        bool empty = Chat.Children.Count == 0;
        if (empty && EmptyState.Visibility != Visibility.Visible)
        {
            EmptyState.Visibility = Visibility.Visible;
            Anim.Enter(EmptyState, 12, 320);
        }
        else if (!empty)
        {
            EmptyState.Visibility = Visibility.Collapsed;
        }
        PlaceComposer(empty);
        // The default title "Nova conversa" is shown as blank.
        ColorEmoji.SetText(SessionTitle, _session.Title == "Nova conversa" ? "" : _session.Title);
    }

    void PlaceComposer(bool hero)
    {
        // Returns early only when the composer is already in the requested place and attached. A
        // null Parent forces placement, as on the first call.
        if (hero == _composerInHero && ComposerArea.Parent != null) return;

        bool hadFocus = Input.IsKeyboardFocusWithin;
        // The composer is detached from whichever Border or Panel holds it, because a WPF element
        // can have only one parent at a time.
        switch (ComposerArea.Parent)
        {
            case Border border: border.Child = null; break;
            case Panel panel: panel.Children.Remove(ComposerArea); break;
        }

        if (hero)
        {
            HeroSlot.Child = ComposerArea;
        }
        else
        {
            ComposerDock.Children.Add(ComposerArea);
            Anim.Enter(ComposerArea, 10, 260);
        }
        _composerInHero = hero;

        // Focus is lost when the element moves, so it is restored afterwards at Input priority,
        // but only if it had focus before.
        if (hadFocus)
            Dispatcher.BeginInvoke(new Action(() => Input.Focus()), DispatcherPriority.Input);
    }

    void AdaptComposer()
    {
        double w = ComposerBorder.ActualWidth;
        // Widths under 500 hide both chips and cap the model at 140. At 550 the effort chip hides,
        // the context text shows, and the cap is 210. At 650 both show with 210, and from 680 the
        // cap is 300.
        EffortChip.Visibility = w < 600 ? Visibility.Collapsed : Visibility.Visible;
        CtxText.Visibility = w < 500 ? Visibility.Collapsed : Visibility.Visible;
        ModelText.MaxWidth = w < 500 ? 140 : w < 680 ? 210 : 300;
    }

    void UpdateSendState()
    {
        // Clearing the local values reverts the button to its style colors while running or when
        // there is text or an attachment. Otherwise it is muted.
        if (_running || Input.Text.Trim().Length > 0 || _attachments.Count > 0)
        {
            SendBtn.ClearValue(Control.BackgroundProperty);
            SendBtn.ClearValue(Control.ForegroundProperty);
            return;
        }
        SendBtn.Background = Res("Surface2");
        SendBtn.Foreground = Res("Faint");
    }

    void Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is toggled only while `_rec` is null.
        if (_rec == null)
            Placeholder.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSendState();
        UpdateSlash();
        // Each edit restarts `_draftTimer`, so it fires only after typing pauses. While
        // `_restoring`, the timer is not restarted.
        if (!_restoring)
        {
            _draftTimer.Stop();
            _draftTimer.Start();
        }
    }

    void Input_Focus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The border uses the accent color only while the text box itself holds keyboard focus.
        ComposerBorder.BorderBrush = Input.IsKeyboardFocused ? Res("AccentDim2") : Res("Line");
    }

    // ── Slash commands ──────────────────────────────────────────────────────
    List<Cmd> Cmds()
    {
        string cwd = Config.Settings.Cwd;
        // The list is rebuilt when the working directory changes or the cache is empty. An empty
        // result is therefore re-queried on every call.
        if (cwd != _cmdCacheCwd || _cmdCache.Count == 0)
        {
            _cmdCache = Commands.AllFor(cwd);
            _cmdCacheCwd = cwd;
        }
        return _cmdCache;
    }

    void UpdateSlash()
    {
        string text = Input.Text;
        // The popup is only for a single token starting with '/' and containing no space or
        // newline, and never while running. The trailing space that CompleteSlash adds closes it
        // on the next change.
        if (_running || !text.StartsWith('/') || text.Contains(' ') || text.Contains('\n'))
        {
            SlashPopup.IsOpen = false;
            return;
        }

        string q = text.Substring(1);
        var all = Cmds();
        // Prefix matches first, then the remaining substring matches.
        var hits = all.Where(c => c.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .Concat(all.Where(c => !c.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                                && c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(14)
            .ToList();
        if (hits.Count == 0)
        {
            SlashPopup.IsOpen = false;
            return;
        }

        SlashList.Items.Clear();
        foreach (var cmd in hits)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(new TextBlock { Text = "/" + cmd.Name, Foreground = Res("Accent"), FontWeight = FontWeights.SemiBold, FontSize = 13, MinWidth = 110 });
            if (cmd.Args.Length > 0)
                line.Children.Add(new TextBlock { Text = cmd.Args, Foreground = Res("Faint"), FontSize = 12, Margin = new Thickness(0, 1, 10, 0) });
            line.Children.Add(new TextBlock { Text = cmd.Desc, Foreground = Res("Muted"), FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 380 });

            SlashList.Items.Add(new ListBoxItem
            {
                Content = line,
                Tag = cmd,
                Style = (Style)FindResource("PopItem"),
            });
        }
        // The first hit is preselected, so CompleteSlash has an item to use right away.
        SlashList.SelectedIndex = 0;
        SlashPopup.IsOpen = true;
    }

    void CompleteSlash()
    {
        if (SlashList.SelectedItem is ListBoxItem item && item.Tag is Cmd cmd)
        {
            Input.Text = "/" + cmd.Name + " ";
            Input.CaretIndex = Input.Text.Length;
            SlashPopup.IsOpen = false;
        }
    }

    void SlashList_Click(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element to its ListBoxItem. Clicks that land
        // outside any item do nothing.
        var node = e.OriginalSource as DependencyObject;
        while (node != null && node is not ListBoxItem)
            node = VisualTreeHelper.GetParent(node);

        if (node is ListBoxItem item)
        {
            SlashList.SelectedItem = item;
            CompleteSlash();
            Input.Focus();
        }
    }
}
