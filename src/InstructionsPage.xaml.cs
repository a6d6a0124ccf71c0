using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

/// <summary>
/// "Instruções" page: the global settings (setup + appearance) and a
/// per-project instructions file edited in place.
/// </summary>
public partial class InstructionsPage : UserControl
{
    /// Candidate instructions files — AGENTS.md is the open
    /// AGENTS.md standard the other agents (Claude Code/Codex/opencode) read too.
    private static readonly string[] ProjectFiles = ["SOLSAVIK.md", "AGENTS.md", "CLAUDE.md", "GEMINI.md"];

    /// Behaviour suggestions rendered as chips under the "How to respond" box.
    /// First value is the chip label; second is the text inserted.
    private static readonly (string Label, string Text)[] StylePresets =
    [
        ("Direto ao ponto", "Seja direto e conciso; evite rodeios e repetições."),
        ("Explicar passo a passo", "Explique o raciocínio passo a passo, de forma didática."),
        ("Sempre em português", "Responda sempre em português do Brasil."),
        ("Perguntar antes de agir", "Antes de mudar arquivos ou rodar comandos importantes, diga o que vai fazer."),
        ("Comentar o código", "Comente o código que escrever explicando as partes importantes."),
        ("Preferir PowerShell", "Prefira comandos PowerShell no Windows."),
    ];

    private bool _loading;        // suppress dirty-flag while populating fields
    private bool _dirty;          // unsaved changes pending (global fields)

    /// Raised whenever the page actually persists changes, so the host window
    /// can react to them (e.g. chat language/permission taking effect).
    public event Action? Changed;

    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    public InstructionsPage(bool openProjectTab = false)
    {
        InitializeComponent();

        // Quick-suggestion chips.
        foreach (var (label, text) in StylePresets)
        {
            var chip = new Button
            {
                Style = (Style)FindResource("Chip"),
                Content = "+ " + label,
                FontSize = 12,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = text,
                Background = Res("Surface3"),
            };
            chip.Click += (_, _) =>
            {
                // A chip whose text is already present is a no-op, so repeated clicks do not
                // duplicate lines.
                if (StyleBox.Text.Contains(text)) return;
                // With an empty box, "" + "\n" + text trims to just text, so no leading blank line
                // appears.
                StyleBox.Text = (StyleBox.Text.TrimEnd() + "\n" + text).Trim();
                StyleBox.CaretIndex = StyleBox.Text.Length;
            };
            StyleChips.Children.Add(chip);
        }

        LoadAll();

        // This runs after LoadAll so the project tab opens with its file already loaded.
        if (openProjectTab) TabProject.IsChecked = true;
    }

    private void LoadAll()
    {
        _loading = true;
        var s = Config.Settings;
        AboutBox.Text = s.AboutUser;
        StyleBox.Text = s.ResponseStyle;
        EnabledToggle.IsChecked = s.InstructionsEnabled;

        LoadProject();

        _loading = false;
        _dirty = false;
        UpdateCounts();
        UpdateEnabledState();
    }

    /// Switch to the project tab.
    public void ShowProjectTab() => TabProject.IsChecked = true;

    /// Unsaved changes in either pane (the project file has its own snapshot).
    private bool HasChanges => _dirty || ProjectBox.Text != _projectOriginal;

    /// Call this before leaving. Returns false
    /// to cancel navigation because the user chose to keep editing.
    public bool ConfirmLeave()
    {
        // Nothing is pending, so navigation proceeds without asking.
        if (!HasChanges) return true;
        var answer = MessageBox.Show(Window.GetWindow(this), "Salvar as alterações nas instruções?",
            "Instruções", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // A failed project file write returns false, which keeps the user on the page.
        if (answer == MessageBoxResult.Yes) return Save();
        // "No" reverts both panes to the saved state before leaving.
        LoadAll(); // discard
        return true;
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S is caught in the preview phase so it also works while a TextBox has focus.
        if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Save();
            e.Handled = true;
        }
    }

    // ---------------------------------------------------------------- tabs / dirty

    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // Checked fires from XAML's IsChecked="True" during InitializeComponent, before GlobalPane
        // is assigned.
        if (GlobalPane is null) return; // initializing
        bool global = TabGlobal.IsChecked == true;
        GlobalPane.Visibility = global ? Visibility.Visible : Visibility.Collapsed;
        ProjectPane.Visibility = global ? Visibility.Collapsed : Visibility.Visible;
        Anim.Enter(global ? GlobalPane : ProjectPane, 6, 200);
    }

    private void Text_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _dirty = true;
        UpdateCounts();
    }

    private void UpdateCounts()
    {
        // Text and toggle events can fire during InitializeComponent, before these named elements
        // exist.
        if (AboutCount is null || Status is null) return;
        AboutCount.Text = $"{AboutBox.Text.Length:N0} caracteres";
        StyleCount.Text = $"{StyleBox.Text.Length:N0} caracteres";
        // HasChanges also covers the project pane, so editing only the project file still shows
        // the warning.
        if (HasChanges)
        {
            Status.Text = "Alterações não salvas";
            Status.Foreground = Res("Warn");
        }
        else if (Status.Text == "Alterações não salvas")
        {
            Status.Text = "";
        }
        DiscardBtn.IsEnabled = HasChanges;
    }

    private void Toggle_Changed(object sender, RoutedEventArgs e)
    {
        // Toggling during LoadAll only updates the dimming and does not mark the page dirty.
        if (!_loading) { _dirty = true; UpdateCounts(); }
        UpdateEnabledState();
    }

    /// Everything stays editable but visually dims while instructions are off.
    private void UpdateEnabledState()
    {
        // This runs during InitializeComponent too, when GlobalFields may not exist yet.
        if (GlobalFields is null) return;
        GlobalFields.Opacity = EnabledToggle.IsChecked == true ? 1.0 : 0.45;
    }

    // ------------------------------------------------------- project instructions

    /// The configured working folder decides which project file we edit.
    private string Cwd => Config.Settings.Cwd;

    private string _projectFile = "SOLSAVIK.md";
    private string _projectOriginal = "";  // text last read/written (snapshot)

    private void LoadProject()
    {
        // Prefer a file that already exists; otherwise default to SOLSAVIK.md.
        var existing = ProjectFiles.Where(f => File.Exists(Path.Combine(Cwd, f))).ToList();
        _projectFile = existing.FirstOrDefault() ?? "SOLSAVIK.md";

        // The handler is detached while the combo is refilled, so clearing and reselecting items
        // does not trigger the discard prompt or a reload.
        FileBox.SelectionChanged -= FileBox_SelectionChanged;
        FileBox.Items.Clear();
        foreach (var f in ProjectFiles)
            FileBox.Items.Add(new ComboBoxItem
            {
                Content = f + (existing.Contains(f) ? "" : "  (novo)"),
                Tag = f
            });
        FileBox.SelectedIndex = Array.IndexOf(ProjectFiles, _projectFile);
        FileBox.SelectionChanged += FileBox_SelectionChanged;

        ProjectTabLabel.Text = "Deste projeto · " + Path.GetFileName(Cwd.TrimEnd('\\', '/'));
        ReadProjectFile();
    }

    private void ReadProjectFile()
    {
        string path = Path.Combine(Cwd, _projectFile);
        bool exists = File.Exists(path);

        // ReadProjectFile is also called from LoadAll while _loading is already true. Restoring
        // the previous value keeps LoadAll's suppression intact.
        bool wasLoading = _loading;
        _loading = true;
        try { ProjectBox.Text = exists ? File.ReadAllText(path) : ""; }
        catch (Exception ex)
        {
            ProjectBox.Text = "";
            Status.Text = "Não foi possível ler: " + ex.Message;
            Status.Foreground = Res("Err");
        }
        _loading = wasLoading;
        // The snapshot is taken after the read, including the empty text set on failure. An
        // unreadable file therefore does not count as an unsaved edit.
        _projectOriginal = ProjectBox.Text;

        ProjectPath.Text = path;
        ProjectHint.Text = exists
            ? "Lido em toda conversa nesta pasta. Também vale para Claude Code, Codex e opencode se usar AGENTS.md/CLAUDE.md."
            : "Arquivo ainda não existe — escreva abaixo (ou use um modelo) e salve para criar.";
        // The template offer appears only while the file content is blank.
        TemplateBtn.Visibility = ProjectBox.Text.Trim().Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Placeholder or non-item selections, such as during Items.Clear, are ignored.
        if (FileBox.SelectedItem is not ComboBoxItem { Tag: string name }) return;
        if (name == _projectFile) return;

        if (ProjectBox.Text != _projectOriginal &&
            MessageBox.Show(Window.GetWindow(this), "Descartar as alterações em " + _projectFile + "?",
                "Instruções", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // The selection is reverted without re-entering this handler. A nested call would
            // compare against the old file and prompt again.
            FileBox.SelectionChanged -= FileBox_SelectionChanged;
            FileBox.SelectedIndex = Array.IndexOf(ProjectFiles, _projectFile);
            FileBox.SelectionChanged += FileBox_SelectionChanged;
            return;
        }
        _projectFile = name;
        ReadProjectFile();
        UpdateCounts();
    }

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        // This goes through Text_Changed, so the inserted template counts as an unsaved change.
        ProjectBox.Text = ProjectTemplate;
        TemplateBtn.Visibility = Visibility.Collapsed;
        ProjectBox.Focus();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Failure to open the folder, such as a missing path, is silently ignored.
        try { Process.Start(new ProcessStartInfo(Cwd) { UseShellExecute = true }); } catch { }
    }

    /// Starting text for a brand-new project file (shown only while the file is blank).
    private const string ProjectTemplate =
        "# Instruções do projeto\n\n## Sobre o projeto\n- O que é e para que serve:\n- Tecnologias principais:\n\n" +
        "## Como rodar\n- Compilar:\n- Executar:\n- Testes:\n\n" +
        "## Regras para o agente\n- Siga o estilo de código existente.\n- Rode os testes depois de mudar o código.\n" +
        "- Não altere arquivos em `bin/`, `obj/` ou `node_modules/`.";

    // ---------------------------------------------------------------- save / discard

    private void Save_Click(object sender, RoutedEventArgs e) => Save();

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        // Reloads both panes from the last saved state.
        LoadAll();
        Status.Text = "Alterações descartadas";
        Status.Foreground = Res("Faint");
    }

    /// Persists both panes. Returns false if writing the project file failed.
    public bool Save()
    {
        var s = Config.Settings;
        s.AboutUser = AboutBox.Text.Trim();
        s.ResponseStyle = StyleBox.Text.Trim();
        s.InstructionsEnabled = EnabledToggle.IsChecked == true;
        // Global settings are persisted before the project file is touched, so they stay saved
        // even if the file write then fails and this returns false.
        Config.Save();

        // The project file is untouched unless its text differs from the last read or write.
        if (ProjectBox.Text != _projectOriginal)
        {
            string path = Path.Combine(Cwd, _projectFile);
            try
            {
                // Blank text never creates a file. An existing file is deleted only after the user
                // confirms. If they decline, the reload below shows the file's content again.
                if (ProjectBox.Text.Trim().Length == 0 && File.Exists(path))
                {
                    if (MessageBox.Show(Window.GetWindow(this), "O texto está vazio. Apagar " + _projectFile + "?",
                            "Instruções", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        File.Delete(path);
                }
                else if (ProjectBox.Text.Trim().Length > 0)
                {
                    // The file is written as UTF-8 without a byte order mark.
                    File.WriteAllText(path, ProjectBox.Text, new UTF8Encoding(false));
                }
                // The snapshot is taken first so HasChanges is false even when the reload below
                // leaves the same file in place.
                _projectOriginal = ProjectBox.Text;
                string current = _projectFile;
                // LoadProject re-picks the first existing file in ProjectFiles order, which may
                // differ from the file just saved. For example, saving SOLSAVIK.md while AGENTS.md
                // also exists would jump to AGENTS.md.
                LoadProject();
                // This puts the user back on the file they saved, if it still exists. A deleted
                // file is not restored; the default pick stands.
                if (current != _projectFile && File.Exists(Path.Combine(Cwd, current)))
                {
                    // _projectFile is set before SelectedIndex so the still-attached
                    // SelectionChanged handler sees name == _projectFile and returns without
                    // prompting.
                    _projectFile = current;
                    FileBox.SelectedIndex = Array.IndexOf(ProjectFiles, current);
                    ReadProjectFile();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Não foi possível salvar " + _projectFile + ": " + ex.Message,
                    "Instruções", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // The global dirty flag is cleared only once the project file step has succeeded.
        _dirty = false;
        UpdateCounts();
        Status.Text = "✓  Salvo";
        Status.Foreground = Res("Ok");
        Changed?.Invoke();
        return true;
    }
}
