using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Solsavik.Core;
using Brushes = System.Windows.Media.Brushes;

namespace Solsavik
{
    /// Sobre o Solsavik: versão, atalhos, pasta de dados — usa as mesmas
    /// fontes/temas que o resto da interface.
    public partial class AboutPage : UserControl
    {
        /// <summary>
        /// Casts a theme resource to a Brush; FindResource throws if the key is not defined.
        /// </summary>
        private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        /// Versão de verdade, lida do próprio assembly.
        public static string AppVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // Build is -1 when the version has only two parts, so it is clamped to 0: version
                // 2.3 shows as "2.3.0". The revision part is never shown.
                return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
            }
        }

        // Atalhos que já existem; esta página só mostra.
        private static readonly (string keys, string desc)[] ShortcutList =
        {
            ("Ctrl+N", "Nova conversa"),
            ("Ctrl+K", "Escolher modelo"),
            ("Ctrl+H", "Buscar conversas"),
            ("Ctrl+B", "Mostrar/ocultar conversas"),
            ("Ctrl+,", "Configurações"),
            ("Ctrl+J", "Solsavik Ajuda"),
            ("Ctrl+M", "Falar (microfone)"),
            ("Ctrl+L", "Ir para o campo de mensagem"),
            ("Enter", "Enviar"),
            ("Shift+Enter", "Quebrar linha"),
            ("↑", "Repetir um pedido anterior"),
            ("Esc", "Interromper o agente"),
        };

        /// <summary>
        /// Recomputed on each read, so it always follows the current Config.HomeDir.
        /// </summary>
        private string LogFile => Path.Combine(Config.HomeDir, "solsavik.log");

        public AboutPage()
        {
            InitializeComponent();

            VersionText.Text = "Versão " + AppVersion;
            DataPath.Text = Config.HomeDir;
            DataPath.ToolTip = Config.HomeDir;
            var copyright = Assembly.GetExecutingAssembly()
                                    .GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "© Welsario";
            CopyrightText.Text = copyright + ". Todos os direitos reservados.";

            BuildShortcuts();
            // Loaded can fire again if the page is re-added; each Loaded subscribe is paired with
            // the Unloaded unsubscribe below.
            Loaded += (_, _) =>
            {
                RefreshLog();
                RefreshUpdate();
                Updater.Changed += OnUpdaterChanged;
            };
            Unloaded += (_, _) => Updater.Changed -= OnUpdaterChanged;
        }

        /// <summary>
        /// Queues the refresh on the page's dispatcher, because the UI elements must be updated on
        /// its thread.
        /// </summary>
        private void OnUpdaterChanged() => Dispatcher.BeginInvoke(RefreshUpdate);

        private void RefreshUpdate()
        {
            // The states are checked in order: not installed, then update available, then last
            // error, then up to date. An available update therefore hides any earlier error.
            if (!Updater.IsInstalled)
            {
                UpdateState.Text = "Atualização automática desligada";
                UpdateHint.Text = "Este Solsavik está rodando direto do projeto. A do instalado funciona normalmente.";
                UpdateDot.Fill = Res("Faint");
                UpdateCheckBtn.IsEnabled = false;
                return;
            }
            var r = Updater.Available;
            if (r != null)
            {
                UpdateState.Text = $"Solsavik {r.Version} disponível";
                UpdateHint.Text = "Clique em Atualizar, no topo da janela. Suas conversas continuam aqui.";
                UpdateDot.Fill = Res("Accent");
            }
            else if (Updater.LastError != null)
            {
                UpdateState.Text = "Não deu para verificar";
                UpdateHint.Text = Updater.LastError + ". Tente de novo daqui a pouco.";
                UpdateDot.Fill = Res("Warn");
            }
            else
            {
                UpdateState.Text = "Você está na versão mais nova";
                // A LastCheck still equal to default(DateTime) means no check has happened yet.
                UpdateHint.Text = Updater.LastCheck == default ? "Ainda não verificou nesta sessão." : $"Verificado às {Updater.LastCheck:HH:mm}.";
                UpdateDot.Fill = Res("Ok");
            }
        }

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the check runs, so a second click cannot start a
            // concurrent check.
            UpdateCheckBtn.IsEnabled = false;
            UpdateCheckLabel.Text = "Procurando…";
            await Updater.CheckAsync();                     // Changed dispara o refresh
            UpdateCheckLabel.Text = "Procurar agora";
            UpdateCheckBtn.IsEnabled = true;
            // Refreshes directly as well, so the text is current even if Changed did not fire.
            RefreshUpdate();
        }

        private void RefreshLog()
        {
            var fi = new FileInfo(LogFile);
            if (!fi.Exists) { LogState.Text = "Nenhum erro registrado até agora."; LogBtn.IsEnabled = false; return; }

            // Integer division rounds down, and Math.Max keeps small files from showing 0: 300
            // bytes shows "1 KB", 5000 bytes shows "4 KB".
            LogState.Text = $"solsavik.log · {Math.Max(1, fi.Length / 1024):N0} KB · atualizado em {fi.LastWriteTime:dd/MM 'às' HH:mm}";
            LogBtn.IsEnabled = true;
        }

        private void BuildShortcuts()
        {
            // 2 colunas: a primeira metade dos atalhos à esquerda, o resto à direita.
            int rows = (ShortcutList.Length + 1) / 2;
            // With 12 shortcuts, rows = (12 + 1) / 2 = 6. An odd count puts the extra item in the
            // left column.
            for (int r = 0; r < rows; r++) Shortcuts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < ShortcutList.Length; i++)
            {
                var (keys, desc) = ShortcutList[i];
                var card = new Grid { Margin = new Thickness(0, 6, 0, 6) };

                // The right margin keeps the description clear of the key badge, which shares the
                // same cell.
                var descBlock = new TextBlock { Text = desc, FontSize = 12.5, Foreground = Res("Muted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 90, 0) };
                card.Children.Add(descBlock);

                var comboBlock = new TextBlock { Text = keys, FontSize = 11.5, Foreground = Res("Text") };
                var comboBorder = new Border();
                comboBorder.Style = (Style)FindResource("Kbd");
                comboBorder.Child = comboBlock;
                card.Children.Add(comboBorder);

                // Item i goes to row i % rows. With 6 rows, items 0–5 fill column 0 and items 6–11
                // wrap back to rows 0–5 in column 2.
                Grid.SetRow(card, i % rows);
                Grid.SetColumn(card, i < rows ? 0 : 2);
                Shortcuts.Children.Add(card);
            }
        }

        private void OpenData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Creates the folder first so Explorer can open it even before anything has been
                // saved. The call does nothing if the folder already exists.
                Directory.CreateDirectory(Config.HomeDir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Config.HomeDir}\"") { UseShellExecute = true });
            }
            catch { }
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            // O .log costuma não ter programa associado no Windows — cair no
            // Bloco de Notas é melhor que engolir o clique sem feedback.
            try { Process.Start(new ProcessStartInfo(LogFile) { UseShellExecute = true }); }
            catch
            {
                // Runs only when opening the log through its file association fails.
                try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{LogFile}\"") { UseShellExecute = true }); }
                catch { }
            }
        }
    }
}
