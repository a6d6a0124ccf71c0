/*
 * Builds a floating card menu anchored to an element: the constructor creates the card and the
 * closed Popup around an empty StackPanel, then each Header, Separator, Custom and Item call
 * appends one child to that panel, so rows appear in call order. Header, Separator and Custom
 * return the menu so they can be chained, but Item returns void and so ends a chain. Show opens
 * the popup, and clicking any item row closes it before running that row's action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Solsavik.Ui;

/// <summary>Menu em cartão ancorado num botão: títulos, itens (ícone, descrição, marcado, atalho),
/// separadores e conteúdo livre. Clicar num item fecha o menu e roda a ação.</summary>
public sealed class PopMenu
{
    readonly Popup _pop;
    readonly StackPanel _list = new() { Margin = new Thickness(6) };

    /// <summary>
    /// Reads the application-level dictionary directly, so every key used here must be defined
    /// there.
    /// </summary>
    static Brush R(string key) => (Brush)Application.Current.Resources[key];

    public PopMenu(FrameworkElement anchor, PlacementMode placement, double width, bool scroll = false)
    {
        // With scroll set, the list sits in a ScrollViewer capped at 460 DIPs. Otherwise the card
        // grows to fit every row. The 6-DIP top and bottom margin keeps the card clear of the
        // anchor.
        var card = new Border
        {
            Width = width, Margin = new Thickness(0, 6, 0, 6), CornerRadius = new CornerRadius(12),
            Background = R("Surface"), BorderBrush = R("Line"), BorderThickness = new Thickness(1),
            Child = scroll ? new ScrollViewer { Content = _list, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : _list,
        };
        // The popup is outside the window's tree, so it sets its own font and text colour.
        TextElement.SetFontFamily(card, new FontFamily("Segoe UI"));
        TextElement.SetForeground(card, R("Text"));
        // StaysOpen false lets a click outside the menu close it. AllowsTransparency is needed for
        // the Fade animation to play and for the rounded corners to show without a square
        // backdrop.
        _pop = new Popup
        {
            PlacementTarget = anchor, Placement = placement, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade, Child = card,
        };
    }

    public PopMenu Header(string title)
    {
        _list.Children.Add(new TextBlock
        {
            Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = R("Faint"),
            Margin = new Thickness(10, 6, 10, 4),
        });
        return this;
    }

    public PopMenu Separator()
    {
        _list.Children.Add(new Border { Height = 1, Background = R("LineSoft"), Margin = new Thickness(4, 5, 4, 5) });
        return this;
    }

    public PopMenu Custom(FrameworkElement content)
    {
        _list.Children.Add(content);
        return this;
    }

    /// <summary>
    /// Each row is a three-column grid: a fixed 28-DIP lead column, a star column for the text that
    /// trims with an ellipsis, and an auto column for the hint and check mark.
    /// </summary>
    public void Item(string text, Action onClick, string? desc = null, string? icon = null, bool selected = false,
        FrameworkElement? iconContent = null, string? hint = null)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Caller-supplied iconContent takes priority over the glyph. With neither given, an empty
        // TextBlock still fills the 28-DIP column, so the labels of all rows line up.
        var lead = iconContent ?? new TextBlock
        {
            Text = icon ?? "", FontFamily = (FontFamily)Application.Current.Resources["Icons"], FontSize = 13,
            Foreground = selected ? R("Accent") : R("Muted"), Margin = new Thickness(2, 2, 0, 0),
        };
        // These alignments are also forced onto a caller's iconContent, overriding whatever it
        // set.
        lead.VerticalAlignment = VerticalAlignment.Top;
        lead.HorizontalAlignment = HorizontalAlignment.Left;
        g.Children.Add(lead);

        var texts = new StackPanel();
        texts.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = selected ? R("Accent") : R("Text"),
        });
        // The second line is added only for a non-empty description, so rows without one stay a
        // single line high.
        if (!string.IsNullOrEmpty(desc))
            texts.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 11.5, Foreground = R("Faint"), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0),
            });
        Grid.SetColumn(texts, 1);
        g.Children.Add(texts);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        if (hint != null) right.Children.Add(new TextBlock { Text = hint, FontSize = 11.5, Foreground = R("Faint") });
        // A selected row gets both the accent colour on its icon and label and a trailing check
        // glyph after any hint.
        if (selected)
            right.Children.Add(new TextBlock
            {
                Text = "\uE73E", FontFamily = (FontFamily)Application.Current.Resources["Icons"], FontSize = 12,
                Foreground = R("Accent"), Margin = new Thickness(8, 0, 0, 0),
            });
        Grid.SetColumn(right, 2);
        g.Children.Add(right);

        // A Transparent background, rather than none, makes the whole padded row hit-testable, so
        // hover and clicks register in the gaps between its texts too.
        var row = new Border
        {
            Child = g, Padding = new Thickness(8, 7, 10, 7), CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
        };
        row.MouseEnter += (_, _) => row.Background = R("Surface2");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        // Closed first, so an action that opens a dialog doesn't have the menu over it.
        row.MouseLeftButtonUp += (_, _) => { _pop.IsOpen = false; onClick(); };
        _list.Children.Add(row);
    }

    public void Show() => _pop.IsOpen = true;
}
