/*
 * Window-level behaviour of the main chat window. The constructor wires timers, paste and size
 * handlers. On Loaded it restores the last session and draft, starts the MCP servers and begins
 * update checks. Persisted state (last session id, draft, window bounds) is written to
 * Config.Settings by SaveState, which does nothing while _restoring is set. The update flow goes
 * from RefreshUpdateButton to Update_Click, which downloads with progress shown in the overlay,
 * launches the installer and shuts down; a cancel or failure returns to the button. A
 * WM_GETMINMAXINFO hook keeps the maximized window inside the monitor's work area, and closing is
 * held back until state is saved and an exit animation has played.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Solsavik.Core;
using Solsavik.Ui;

namespace Solsavik;

public partial class MainWindow : Window
{
    /// <summary>
    /// These sequential layouts mirror the Win32 MINMAXINFO, POINT, RECT and MONITORINFO structures
    /// that WndProc reads and writes, so field order and types must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MINMAXINFO { public POINT Reserved, MaxSize, MaxPosition, MinTrack, MaxTrack; }
    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFO
    {
        /// <summary>
        /// Must hold the marshaled size of the struct before GetMonitorInfo is called, as WndProc
        /// does.
        /// </summary>
        public int Size;
        /// <summary>
        /// Monitor and Work are in virtual-screen coordinates; WndProc subtracts Monitor's origin
        /// to get a position relative to that monitor.
        /// </summary>
        public RECT Monitor;
        public RECT Work;
        public uint Flags;
    }

    // ---- atualização automática ----------------------------------------

    private void RefreshUpdateButton()
    {
        var upd = Updater.Available;
        // The button is hidden when no release is known, an update is already in progress, or
        // Updater.IsInstalled is false.
        if (upd is null || _updating || !Updater.IsInstalled) { UpdateBtn.Visibility = Visibility.Collapsed; return; }
        // The tooltip is rewritten on every call so a newer release shows its version, while the
        // entry animation below runs only on the hidden-to-visible transition.
        UpdateBtn.ToolTip = $"Solsavik {upd.Version} disponível (você está no {Updater.Current}).\nClique para atualizar: leva poucos segundos e suas conversas continuam aqui.";
        if (UpdateBtn.Visibility == Visibility.Visible) return; // já visível
        UpdateBtn.Visibility = Visibility.Visible;
        Solsavik.Ui.Anim.Enter(UpdateBtn, -6);
        // Anel que expande + some: chama a atenção sem ser barulhento.
        var grow = new DoubleAnimation(0.7, 1.8, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = Solsavik.Ui.Anim.EaseOut };
        // One animation object drives both axes so the ring grows evenly, and the opacity fade
        // spans the same 1.8 s so the ring vanishes as it reaches full size.
        UpdateRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        UpdateRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        UpdateRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Refused while the agent is running because success ends in shutdown. _updating blocks
    /// re-entry, and _updateCts lets UpdateCancel_Click abort the download.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        var upd = Updater.Available;
        if (upd is null || _updating) return;
        if (_running) { ShowToast("Espere o agente terminar (ou aperte Esc) antes de atualizar."); return; }
        _updating = true;
        _updateFailed = false;
        UpdateBtn.Visibility = Visibility.Collapsed;
        ShowUpdateOverlay(upd);
        _updateCts = new CancellationTokenSource();
        try
        {
            // Progress<T> created here captures the UI synchronization context, so
            // SetUpdateProgress runs on the dispatcher thread.
            var progress = new Progress<(long done, long total)>(p => SetUpdateProgress(p.done, p.total));
            var setup = await Updater.DownloadAsync(upd, progress, _updateCts.Token);
            SetUpdateInstalling();
            await Task.Delay(1200); // deixa o "instalando…" aparecer antes de fechar
            Updater.RunInstaller(setup);
            _session.Save();        // salva antes do Inno fechar o app na força
            SaveState();
            Mcp.StopAll();
            // Setting _allowClose first makes Window_Closing return at once instead of cancelling
            // the close to run its own save and animation.
            _allowClose = true;
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // On cancel the overlay fades out and _updating is cleared before RefreshUpdateButton,
            // so the button can reappear. Any other error keeps the overlay open through
            // UpdateFailed, and _updating stays true.
            HideUpdateOverlay();
            _updating = false;
            RefreshUpdateButton();
        }
        catch (Exception ex) { Log.Error("atualização", ex); UpdateFailed(ex.Message); }
    }

    /// <summary>
    /// One button with two roles. After a failure it closes the overlay and resets _updating.
    /// During a download it requests cancellation, which surfaces as OperationCanceledException in
    /// Update_Click.
    /// </summary>
    private void UpdateCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_updateFailed) { HideUpdateOverlay(); _updating = false; RefreshUpdateButton(); return; }
        _updateCts?.Cancel();
    }

    /// <summary>
    /// Resets everything an earlier attempt may have changed (title, the Err status colour, the
    /// Fechar label, bar width), so the overlay can be reopened after a cancel or failure.
    /// </summary>
    private void ShowUpdateOverlay(Updater.Release r)
    {
        UpdateTitle.Text = "Atualizando o Solsavik";
        UpdateVersions.Text = $"Versão {Updater.Current}   →   {r.Version}";
        UpdateNotes.Text = r.Notes;
        UpdateNotesBox.Visibility = r.Notes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatus.Text = "Baixando a versão nova…"; UpdateStatus.Foreground = Res("Muted");
        UpdatePct.Text = "";
        // Começa zerada e só enche quando o primeiro byte do download chega.
        UpdateBar.BeginAnimation(FrameworkElement.WidthProperty, null);
        // With the previous Width animation removed just above, this local 0 takes effect;
        // otherwise the last animated width from an earlier attempt would keep showing.
        UpdateBar.Width = 0;
        UpdateCancel.Content = "Cancelar"; UpdateCancel.Visibility = Visibility.Visible;
        UpdateCat.Working = true;
        UpdateOverlay.Visibility = Visibility.Visible;
        UpdateOverlay.Opacity = 0;
        Solsavik.Ui.Anim.Fade(UpdateOverlay, 1, 240);
        Solsavik.Ui.Anim.Scale(UpdateCard, UpdateCardScale, 0, 1, 0.9, 1, 360);
        // O gato pula devagar enquanto trabalha.
        var jump = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1.2) };
        // One 1.2 s cycle: rise 14 px over 0.3 s, drop back by 0.6 s, then rest until 1.2 s before
        // repeating.
        jump.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        jump.KeyFrames.Add(new EasingDoubleKeyFrame(-14, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        jump.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.6)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        jump.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2))));
        UpdateCatJump.BeginAnimation(TranslateTransform.YProperty, jump);
        // Brilho do card e a faixa de luz que passa na barra.
        UpdateGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(0.18, 0.5, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        // The shine sweeps between fixed offsets of -80 and 380 px, independent of the bar's
        // actual width.
        UpdateShineMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-80, 380, TimeSpan.FromSeconds(1.6))
        { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
    }

    private void SetUpdateProgress(long done, long total)
    {
        // A total of zero or less (unknown length) leaves the bar and text untouched. Example: 5
        // MB done of 20 MB gives frac 0.25; on a 400 px track the bar heads to 100 px and shows
        // 25%, with 5.0 and 20.0 MB at 1048576 bytes per MB.
        if (total <= 0) return;
        var frac = Math.Clamp((double)done / total, 0, 1);
        // The width is read from the parent track at call time, so the fill follows the track's
        // current size.
        var track = ((FrameworkElement)UpdateBar.Parent).ActualWidth;
        // Each call starts a new 180 ms animation from the bar's current animated width, so
        // frequent reports glide rather than jump.
        UpdateBar.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(frac * track, TimeSpan.FromMilliseconds(180)) { EasingFunction = Solsavik.Ui.Anim.EaseOut });
        UpdatePct.Text = $"{frac * 100:0}%";
        UpdateStatus.Text = $"Baixando… {done / 1048576.0:0.0} de {total / 1048576.0:0.0} MB";
    }

    /// <summary>
    /// Fills the whole track and hides the cancel button, because past this point the installer is
    /// launched and the token is no longer checked.
    /// </summary>
    private void SetUpdateInstalling()
    {
        var track = ((FrameworkElement)UpdateBar.Parent).ActualWidth;
        UpdateBar.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(track, TimeSpan.FromMilliseconds(250)));
        UpdatePct.Text = "100%";
        UpdateTitle.Text = "Quase lá!";
        UpdateStatus.Text = "Instalando… o Solsavik abre de novo sozinho em instantes";
        UpdateCancel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// _updateFailed switches UpdateCancel_Click into close mode. _updating is left true so the
    /// update button stays hidden until the user closes the overlay.
    /// </summary>
    private void UpdateFailed(string message)
    {
        _updateFailed = true;
        UpdateTitle.Text = "Não deu para atualizar";
        UpdateStatus.Text = message; UpdateStatus.Foreground = Res("Err");
        UpdatePct.Text = "";
        UpdateCat.Working = false;
        UpdateCatJump.BeginAnimation(TranslateTransform.YProperty, null);
        UpdateShineMove.BeginAnimation(TranslateTransform.XProperty, null);
        UpdateCancel.Content = "Fechar"; UpdateCancel.Visibility = Visibility.Visible;
    }

    private void HideUpdateOverlay()
    {
        UpdateCat.Working = false;
        // The looping animations are cleared only after the fade finishes, so they keep moving
        // while the overlay disappears.
        Solsavik.Ui.Anim.Fade(UpdateOverlay, 0, 200, () =>
        {
            UpdateOverlay.Visibility = Visibility.Collapsed;
            UpdateCatJump.BeginAnimation(TranslateTransform.YProperty, null);
            UpdateGlow.BeginAnimation(OpacityProperty, null);
            UpdateShineMove.BeginAnimation(TranslateTransform.XProperty, null);
        });
    }

    /// <summary>
    /// FindResource throws if the key is missing, so these keys must exist in the application
    /// resources.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    private static FontFamily Icons => (FontFamily)Application.Current.FindResource("Icons");
    private static FontFamily Mono => (FontFamily)Application.Current.FindResource("Mono");

    /// <summary>
    /// Current conversation. It is saved on close, on session ending and before an update installs.
    /// </summary>
    private Session _session = new();
    private bool _stick = true;
    private bool _todoOpen = true;
    private List<TodoItem> _todos = new();
    private List<Session> _historyAll = new();
    private readonly Dictionary<string, ToolCard> _cards = new();
    private bool _sidebarOpen = true;

    private readonly List<Attachment> _attachments = new();

    private readonly List<string> _history = new();
    private int _histIdx = -1;
    private List<Cmd> _cmdCache = new(); // cache do picker "/" por pasta
    private string _cmdCacheCwd = "";
    private string _modelFilter = ""; // filtro de texto do popup de modelos
    private readonly List<Rectangle> _bars = new();

    public MainWindow()
    {
        InitializeComponent();
        _session.Cwd = Config.Settings.Cwd;

        // Background priority lets input and layout go first; FlushRender runs on every 70 ms
        // tick.
        _renderTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(70) };
        _renderTimer.Tick += (_, _) => FlushRender();
        _renderTimer.Start();

        // The toast hides 2.8 s after the last ShowToast, which restarts this timer.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2800) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Solsavik.Ui.Anim.Fade(Toast, 0, 220, () => Toast.Visibility = Visibility.Collapsed);
        };

        DataObject.AddPastingHandler(Input, OnPaste);

        // rascunho salvo pouco depois de parar de digitar
        _draftTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // The timer stops itself, so it fires once per pause, then SaveState records the draft.
        _draftTimer.Tick += (_, _) => { _draftTimer.Stop(); SaveState(); };

        // Runs in the constructor before the window is shown, so the restored Left, Top, Width and
        // Height apply at startup.
        RestorePlacement();
        if (!Config.Settings.SidebarOpen) SetSidebar(false, false);
        SizeChanged += (_, _) => AdaptSidebar();
        ComposerBorder.SizeChanged += (_, _) => AdaptComposer();

        BuildSuggestions();
        RefreshChips();
        UpdateEmpty();
        UpdateSendState();

        // Mcp.Changed and Theme.Changed handlers are posted through Dispatcher.BeginInvoke, so the
        // UI is touched on the dispatcher thread whichever thread raises them.
        Loaded += (_, _) =>
        {
            Solsavik.Ui.Anim.Scale(RootBorder, RootScale, 0, 1, 0.96, 1, 280);
            RestoreLastSession();
            RefreshSidebar();
            Mcp.Changed += () => Dispatcher.BeginInvoke(new Action(RefreshMcpStatus));
            RefreshMcpStatus();
            RefreshInstructionsStatus();
            ApplyBackground();
            Theme.Changed += () => Dispatcher.BeginInvoke(new Action(ApplyBackground));
            // MCP servers start on a thread-pool thread so Loaded is not held up.
            Task.Run(Mcp.StartAll);
            try { File.Delete(System.IO.Path.Combine(Config.HomeDir, "jailbreaks.json")); } catch { }
            StartUpdateChecks();
            AdaptSidebar();
            Input.Focus();
        };

        // Saves the session and state when the Windows session ends through logoff or shutdown.
        Application.Current.SessionEnding += (_, _) =>
        {
            _session.Save();
            SaveState();
        };
    }

    private void RestorePlacement()
    {
        var w = Config.Settings.Window;
        // Saved placement is ignored if missing or smaller than MinWidth and MinHeight.
        if (w is null || w.Width < MinWidth || w.Height < MinHeight) return;
        // só restaura se uma parte razoável da janela ainda cai em algum monitor
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                              SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var visible = new Rect(w.Left, w.Top, w.Width, w.Height);
        visible.Intersect(screen);
        // Also ignored if its overlap with the virtual screen is under 200×120. Example: a
        // 1000×700 window saved at Left -950 on a now-missing left monitor overlaps only 50 px
        // wide, so it is skipped and the default location is used.
        if (visible.IsEmpty || visible.Width < 200 || visible.Height < 120) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = w.Left;
        Top = w.Top;
        Width = w.Width;
        Height = w.Height;
        // Bounds are set before maximizing, so restoring from maximized returns to them.
        if (w.Maximized) WindowState = WindowState.Maximized;
    }

    private void RestoreLastSession()
    {
        // _restoring makes any SaveState call during restore a no-op, so a half-restored session
        // or draft cannot overwrite LastSessionId or Draft.
        _restoring = true;
        try
        {
            var id = Config.Settings.LastSessionId;
            if (!string.IsNullOrEmpty(id))
            {
                var s = Session.Load(id);
                // Sessions that fail to load or have no messages are skipped, leaving the blank
                // one.
                if (s?.Messages is { Count: > 0 }) LoadSession(s, false);
            }
            if (Config.Settings.Draft.Length > 0)
            {
                Input.Text = Config.Settings.Draft;
                // Puts the caret after the restored draft so typing continues at its end.
                Input.CaretIndex = Input.Text.Length;
            }
        }
        catch (Exception ex) { Log.Error("restaurar sessão", ex); }
        finally { _restoring = false; }
    }

    private void SaveState()
    {
        if (_restoring) return;
        var s = Config.Settings;
        // An empty conversation stores no LastSessionId, so the next start opens blank.
        s.LastSessionId = _session.Messages.Count > 0 ? _session.Id : null;
        s.Draft = Input.Text;
        // When maximized or minimized, RestoreBounds gives the normal-size rectangle to return to;
        // the maximized flag is stored separately.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        if (!bounds.IsEmpty && bounds.Width > 0)
            s.Window = new WindowPlacement
            {
                Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height,
                Maximized = WindowState == WindowState.Maximized
            };
        // Save errors are logged, not thrown, so closing and updating still go ahead.
        try { Config.Save(); }
        catch (Exception ex) { Log.Error("salvar estado", ex); }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook can be added only here, once the HWND exists.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    // Maximizada, a janela não pode passar da área de trabalho: ficaria atrás da
    // barra de tarefas. Por isso pergunta ao monitor, toda vez, onde fica a área de
    // trabalho (a tela menos a barra de tarefas) e encosta nela — e se a janela
    // mudar de monitor ela se encaixa no novo.
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_GETMINMAXINFO = 0x0024;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        // Only WM_GETMINMAXINFO is changed, and handled stays false, so default processing still
        // runs for every message.
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // MaxPosition is relative to the monitor. Example: a monitor at (1920,0) with a 40 px
        // taskbar on top gives Work.Top 40 minus Monitor.Top 0, so Y is 40, and MaxSize is the
        // work area's width and height.
        mmi.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        mmi.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        mmi.MaxSize.X = info.Work.Right - info.Work.Left;
        mmi.MaxSize.Y = info.Work.Bottom - info.Work.Top;
        Marshal.StructureToPtr(mmi, lParam, true);
        return IntPtr.Zero;
    }

    private async void Minimize_Click(object sender, RoutedEventArgs e)
    {
        // The window is shrunk and faded first, then minimized; Window_StateChanged plays the
        // reverse on restore.
        await Solsavik.Ui.Anim.Scale(RootBorder, RootScale, RootBorder.Opacity, 0, 1, 0.94, 150, easeIn: true);
        WindowState = WindowState.Minimized;
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_StateChanged(object sender, EventArgs e)
    {
        bool max = WindowState == WindowState.Maximized;
        MaxButton.Content = max ? "\uE923" : "\uE922";
        MaxButton.ToolTip = max ? "Restaurar" : "Maximizar";
        // Corners are squared and the border removed when maximized, since the window then fills
        // the work area.
        RootBorder.CornerRadius = new CornerRadius(max ? 0 : 12);
        Sidebar.CornerRadius = new CornerRadius(0, 0, 0, max ? 0 : 12);
        BgImage.CornerRadius = BgDim.CornerRadius = new CornerRadius(max ? 0 : 11);
        RootBorder.BorderThickness = new Thickness(max ? 0 : 1);
        RootBorder.Margin = new Thickness(0);
        // minimiza/restaura animado
        if (WindowState != WindowState.Minimized)
        {
            // _prevState tells a return from minimized (fade from 0) apart from a maximize or
            // restore toggle (short fade from 0.55). Staying in the same state plays nothing.
            if (_prevState == WindowState.Minimized)
                Solsavik.Ui.Anim.Scale(RootBorder, RootScale, 0, 1, 0.94, 1, 240);
            else if (_prevState != WindowState)
                Solsavik.Ui.Anim.Scale(RootBorder, RootScale, 0.55, 1, 0.985, 1, 220);
        }
        _prevState = WindowState;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // The first close is cancelled: the run is cancelled, the recorder disposed, session and
        // state saved and MCP stopped. Close is then called again with _allowClose set, which
        // passes straight through.
        if (_allowClose) return;
        // salva tudo, para os servidores e fecha depois da animação
        e.Cancel = true;
        try { _cts?.Cancel(); } catch { }
        _rec?.Dispose();
        _rec = null;
        _session.Save();
        SaveState();
        Mcp.StopAll();
        // Posted with BeginInvoke so Close is re-entered after this Closing handler has returned.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            await Solsavik.Ui.Anim.Scale(RootBorder, RootScale, RootBorder.Opacity, 0, 1, 0.95, 170, easeIn: true);
            _allowClose = true;
            Close();
        }));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // While recording, Esc and Enter end the mic first (StopMic with false or true), taking
        // precedence over stopping the agent.
        if (_rec != null)
        {
            if (e.Key == Key.Escape) { StopMic(false); e.Handled = true; return; }
            if (e.Key == Key.Enter) { StopMic(true); e.Handled = true; return; }
        }
        // Esc stops a run only when neither popup is open, so an open popup gets Esc instead.
        if (e.Key == Key.Escape && _running && !SlashPopup.IsOpen && !ModelPopup.IsOpen)
        {
            Stop();
            e.Handled = true;
            return;
        }
        if (!ctrl) return;
        switch (e.Key)
        {
            case Key.N: NewSession(); e.Handled = true; break;
            case Key.M: ToggleMic(); e.Handled = true; break;
            case Key.K:
                // Ctrl+K only opens the model popup; it never closes it.
                if (!ModelPopup.IsOpen) OpenModelPopup();
                e.Handled = true;
                break;
            case Key.L: Input.Focus(); e.Handled = true; break;
            case Key.H: FocusHistorySearch(); e.Handled = true; break;
            case Key.B: ToggleSidebar(); e.Handled = true; break;
            case Key.J: ToggleHelp(); e.Handled = true; break;
            case Key.OemComma: OpenSettings("", false); e.Handled = true; break;
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, shown as a copy.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Each dropped path goes to AddFile one at a time; other data formats are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files) AddFile(f);
    }

    private void ShowToast(string text)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        Solsavik.Ui.Anim.Enter(Toast, 8, 220);
        // Stop then Start restarts the 2.8 s countdown, so a new toast replaces the text and gets
        // the full display time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }
}
