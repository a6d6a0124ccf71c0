using System;
using System.Text;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Solsavik.Ui;

namespace Solsavik;

public partial class MainWindow : Window
{
    // ─── compose-chip label formatting ─────────────────────────────────────

    /// <summary>Name tokens that read better upper-cased (“Gpt-4o” → “GPT-4o”).</summary>
    static readonly HashSet<string> UpperTokens = new(StringComparer.OrdinalIgnoreCase)
        { "gpt", "glm", "oss", "vl", "ai", "it", "r1", "v3", "qwq" };

    /// <summary>
    /// Matches a whole token that is a size with a b, k, m or t suffix, in any case: "7b", "0.5B",
    /// "a3b" and "8x7b" match, but "7" and "gpt" do not.
    /// </summary>
    static readonly Regex SizeToken = new(@"^(?:[ae]?\d+(?:\.\d+)?|\d+x\d+(?:\.\d+)?)[bkmt]$",
                                          RegexOptions.IgnoreCase);

    static readonly (string Id, string Name, string Desc)[] ModeInfo =
    [
        ("ask",   "Perguntar", "Pede aprovação para editar arquivos e rodar comandos"),
        ("edits", "Editar automático", "Edita sozinho; pede aprovação para comandos"),
        ("auto",  "Automático", "Faz tudo sozinho (comandos perigosos ainda perguntam)"),
        ("plan",  "Plano", "Só leitura: investiga e propõe um plano"),
    ];

    // Effort levels, low→high; “Padrão” is always first.
    static readonly (string Id, string Name, string Desc, int Bars)[] EffortInfo =
    [
        ("default", "Padrão", "O provedor decide quanto raciocinar", 0),
        ("low",     "Baixo",  "Respostas mais rápidas e baratas",   1),
        ("medium",  "Médio",  "Equilíbrio entre velocidade e qualidade", 2),
        ("high",    "Alto",   "Pensa mais antes de agir — tarefas difíceis", 3),
    ];

    static readonly FontFamily MenuFont = new("Segoe UI");

    // The mascot avatar, decoded once for the chat rows.
    static readonly Lazy<ImageSource> Avatar = new(() =>
    {
        var i = new BitmapImage();
        i.BeginInit();
        i.UriSource = new Uri("pack://application:,,,/Assets/Brand/solsavik.ico");
        // Decodes at 48 pixels wide, with the height scaled to keep the aspect ratio, so the full
        // icon is never held in memory.
        i.DecodePixelWidth = 48;
        i.EndInit();
        // Frozen, the bitmap is read-only and can be shared by every chat row and across threads.
        i.Freeze();
        return i;
    });

    private sealed class TurnView
    {
        public Grid Root = null!;
        public StackPanel Content = null!;
        public FrameworkElement Footer = null!;         // ⧉ regenerar · info
        public TextBlock Info = null!;
        public FrameworkElement Typing = null!;
        public readonly List<string> Texts = new();     // every assistant text, for copy
        public ActivityGroup? Group;                    // the turn's one activity block
        /// <summary>
        /// Taken when the object is built, so any elapsed time counts from creation, not from the
        /// first streamed token.
        /// </summary>
        public DateTime Start = DateTime.Now;
        public long In, Out;                            // tokens, for the info line
        public string Model = "";
        public JsonObject? Prompt;                      // the send, so “regenerate” can redo it
    }

    private sealed class AssistantView
    {
        public Solsavik.Ui.RichView View = new();
        public StringBuilder Text = new();
        /// <summary>
        /// Set when text arrives so several chunks share one re-render instead of re-parsing on
        /// every chunk.
        /// </summary>
        public bool Dirty;                              // batched markdown re-parse pending
    }

    // The model's reasoning, folded.
    private sealed class ThinkView
    {
        public TextBlock Header = null!;
        public SelText Body = null!;
        public StringBuilder Text = new();
        public DateTime Start = DateTime.Now;
        public bool Dirty;
    }

    // A tool call shown as a card. `Running` marks it as still in progress.
    private sealed class ToolCard
    {
        public Border? Root;
        public ActivityGroup Group = null!;             // tool steps collapse into the turn
        public string Name = "";
        public TextBlock? Status;
        public SelText? Output;
        public Border? Body;
        public TextBlock? Chevron;
        /// <summary>
        /// A new card counts as in progress until it is explicitly marked finished.
        /// </summary>
        public bool Running = true;
        public StringBuilder Live = new();      // streamed output
    }

    /// <summary>
    /// A Claude-Code-style “work so far” block: one row at a time showing what the
    /// assistant is doing now, which turns into a single collapsed summary row once
    /// the turn ends.
    /// </summary>
    private sealed class ActivityGroup
    {
        public Border Root = null!;
        public StackPanel Details = null!;      // every step, oldest first
        public Border DetailsBox = null!;
        public TextBlock Icon = null!;
        public TextBlock Label = null!;
        public TextBlock Chevron = null!;
        public int Steps, Fails;
        public bool Thought, Live, Open;
        public DateTime Start = DateTime.Now;
    }

    private sealed class Attachment
    {
        public string Kind = "";                       // "image" | "text" | "file"
        public string Name = "";
        public PreparedImage? Image;                   // Kind == "image"
        public string? Text;                           // Kind == "text"
        public string? FilePath;
        public FrameworkElement? Chip;
    }

    /// <summary>
    /// As a record, two rows with the same provider and model compare equal.
    /// </summary>
    private sealed record ModelRow(string ProviderId, string ModelId);
}
