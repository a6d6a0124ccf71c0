#pragma warning disable 1591

namespace Solsavik {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Style", "IDE1006:Naming Styles", Justification="Generated code.")]
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line 2 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.ScaleTransform RootScale;
        
        #line default
        #line hidden
        
        
        #line 3 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid RootGrid;
        
        #line default
        #line hidden
        
        
        #line 14 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border BgImage;
        
        #line default
        #line hidden
        
        
        #line 19 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border BgDim;
        
        #line default
        #line hidden
        
        
        #line 31 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button SidebarToggle;
        
        #line default
        #line hidden
        
        
        #line 37 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock SessionTitle;
        
        #line default
        #line hidden
        
        
        #line 49 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button UpdateBtn;
        
        #line default
        #line hidden
        
        
        #line 60 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border UpdatePill;
        
        #line default
        #line hidden
        
        
        #line 63 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Shapes.Ellipse UpdateRing;
        
        #line default
        #line hidden
        
        
        #line 64 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.ScaleTransform UpdateRingScale;
        
        #line default
        #line hidden
        
        
        #line 67 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock UpdateText;
        
        #line default
        #line hidden
        
        
        #line 73 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button HelpTab;
        
        #line default
        #line hidden
        
        
        #line 191 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button MaxButton;
        
        #line default
        #line hidden
        
        
        #line 244 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border Sidebar;
        
        #line default
        #line hidden
        
        
        #line 103 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox HistorySearch;
        
        #line default
        #line hidden
        
        
        #line 122 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock HistorySearchHint;
        
        #line default
        #line hidden
        
        
        #line 134 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ListBox HistoryList;
        
        #line default
        #line hidden
        
        
        #line 201 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button SettingsBtn;
        
        #line default
        #line hidden
        
        
        #line 222 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock SideSettingsText;
        
        #line default
        #line hidden
        
        
        #line 225 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Shapes.Ellipse SideMcpDot;
        
        #line default
        #line hidden
        
        
        #line 256 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ScrollViewer ChatScroll;
        
        #line default
        #line hidden
        
        
        #line 26 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border RootBorder;
        
        #line default
        #line hidden
        
        
        #line 282 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel Chat;
        
        #line default
        #line hidden
        
        
        #line 284 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ScrollViewer EmptyState;
        
        #line default
        #line hidden
        
        
        #line 287 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock EmptyHint;
        
        #line default
        #line hidden
        
        
        #line 294 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button ConnectCta;
        
        #line default
        #line hidden
        
        
        #line 302 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border HeroSlot;
        
        #line default
        #line hidden
        
        
        #line 305 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel Suggestions;
        
        #line default
        #line hidden
        
        
        #line 346 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button ScrollDownBtn;
        
        #line default
        #line hidden
        
        
        #line 359 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border Toast;
        
        #line default
        #line hidden
        
        
        #line 363 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock ToastText;
        
        #line default
        #line hidden
        
        
        #line 369 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel ComposerDock;
        
        #line default
        #line hidden
        
        
        #line 371 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border TodoPanel;
        
        #line default
        #line hidden
        
        
        #line 372 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid TodoHeader;
        
        #line default
        #line hidden
        
        
        #line 374 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock TodoIcon;
        
        #line default
        #line hidden
        
        
        #line 375 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock TodoTitle;
        
        #line default
        #line hidden
        
        
        #line 376 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock TodoCount;
        
        #line default
        #line hidden
        
        
        #line 378 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock TodoCurrent;
        
        #line default
        #line hidden
        
        
        #line 383 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock TodoChevron;
        
        #line default
        #line hidden
        
        
        #line 387 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border TodoBar;
        
        #line default
        #line hidden
        
        
        #line 391 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel TodoList;
        
        #line default
        #line hidden
        
        
        #line 405 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel ComposerArea;
        
        #line default
        #line hidden
        
        
        #line 412 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border ComposerBorder;
        
        #line default
        #line hidden
        
        
        #line 414 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.WrapPanel AttachStrip;
        
        #line default
        #line hidden
        
        
        #line 421 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox Input;
        
        #line default
        #line hidden
        
        
        #line 428 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock Placeholder;
        
        #line default
        #line hidden
        
        
        #line 438 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid RecordingPanel;
        
        #line default
        #line hidden
        
        
        #line 445 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Shapes.Ellipse RecDot;
        
        #line default
        #line hidden
        
        
        #line 446 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock RecLabel;
        
        #line default
        #line hidden
        
        
        #line 447 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock RecTime;
        
        #line default
        #line hidden
        
        
        #line 451 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel RecBars;
        
        #line default
        #line hidden
        
        
        #line 459 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button AttachBtn;
        
        #line default
        #line hidden
        
        
        #line 465 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button ModeChip;
        
        #line default
        #line hidden
        
        
        #line 467 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock ModeIcon;
        
        #line default
        #line hidden
        
        
        #line 468 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock ModeText;
        
        #line default
        #line hidden
        
        
        #line 474 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button ModelChip;
        
        #line default
        #line hidden
        
        
        #line 476 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Shapes.Ellipse ModelDot;
        
        #line default
        #line hidden
        
        
        #line 477 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock ModelText;
        
        #line default
        #line hidden
        
        
        #line 483 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button EffortChip;
        
        #line default
        #line hidden
        
        
        #line 485 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ContentControl EffortIcon;
        
        #line default
        #line hidden
        
        
        #line 486 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock EffortText;
        
        #line default
        #line hidden
        
        
        #line 493 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button MicBtn;
        
        #line default
        #line hidden
        
        
        #line 503 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button CtxBtn;
        
        #line default
        #line hidden
        
        
        #line 506 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.StackPanel CtxRing;
        
        #line default
        #line hidden
        
        
        #line 507 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Shapes.Path CtxArc;
        
        #line default
        #line hidden
        
        
        #line 508 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock CtxText;
        
        #line default
        #line hidden
        
        
        #line 513 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button SendBtn;
        
        #line default
        #line hidden
        
        
        #line 521 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid FolderRow;
        
        #line default
        #line hidden
        
        
        #line 530 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button FolderChip;
        
        #line default
        #line hidden
        
        
        #line 531 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock FolderInitial;
        
        #line default
        #line hidden
        
        
        #line 532 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock FolderText;
        
        #line default
        #line hidden
        
        
        #line 533 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock FolderPath;
        
        #line default
        #line hidden
        
        
        #line 542 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Primitives.Popup SlashPopup;
        
        #line default
        #line hidden
        
        
        #line 544 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ListBox SlashList;
        
        #line default
        #line hidden
        
        
        #line 570 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Primitives.Popup ModelPopup;
        
        #line default
        #line hidden
        
        
        #line 571 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border ModelPopupRoot;
        
        #line default
        #line hidden
        
        
        #line 579 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox ModelSearch;
        
        #line default
        #line hidden
        
        
        #line 585 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock ModelSearchHint;
        
        #line default
        #line hidden
        
        
        #line 593 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ListBox ModelList;
        
        #line default
        #line hidden
        
        
        #line 612 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal Solsavik.Ui.MascotPanel MascotPane;
        
        #line default
        #line hidden
        
        
        #line 621 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid UpdateOverlay;
        
        #line default
        #line hidden
        
        
        #line 623 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border UpdateCard;
        
        #line default
        #line hidden
        
        
        #line 624 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.ScaleTransform UpdateCardScale;
        
        #line default
        #line hidden
        
        
        #line 625 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Shapes.Ellipse UpdateGlow;
        
        #line default
        #line hidden
        
        
        #line 626 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal Solsavik.Ui.SolsavikMascot UpdateCat;
        
        #line default
        #line hidden
        
        
        #line 628 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.TranslateTransform UpdateCatJump;
        
        #line default
        #line hidden
        
        
        #line 634 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock UpdateTitle;
        
        #line default
        #line hidden
        
        
        #line 635 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock UpdateVersions;
        
        #line default
        #line hidden
        
        
        #line 637 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border UpdateBar;
        
        #line default
        #line hidden
        
        
        #line 640 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border UpdateShine;
        
        #line default
        #line hidden
        
        
        #line 641 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.TranslateTransform UpdateShineMove;
        
        #line default
        #line hidden
        
        
        #line 643 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock UpdateStatus;
        
        #line default
        #line hidden
        
        
        #line 644 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock UpdatePct;
        
        #line default
        #line hidden
        
        
        #line 646 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border UpdateNotesBox;
        
        #line default
        #line hidden
        
        
        #line 647 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock UpdateNotes;
        
        #line default
        #line hidden
        
        
        #line 651 "..\..\..\MainWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button UpdateCancel;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Solsavik;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                
                #line 1 "..\..\..\MainWindow.xaml"
                ((Solsavik.MainWindow)(target)).StateChanged += new System.EventHandler(this.Window_StateChanged);
                
                #line default
                #line hidden
                
                #line 1 "..\..\..\MainWindow.xaml"
                ((Solsavik.MainWindow)(target)).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown);
                
                #line default
                #line hidden
                
                #line 1 "..\..\..\MainWindow.xaml"
                ((Solsavik.MainWindow)(target)).Drop += new System.Windows.DragEventHandler(this.Window_Drop);
                
                #line default
                #line hidden
                
                #line 1 "..\..\..\MainWindow.xaml"
                ((Solsavik.MainWindow)(target)).DragOver += new System.Windows.DragEventHandler(this.Window_DragOver);
                
                #line default
                #line hidden
                
                #line 1 "..\..\..\MainWindow.xaml"
                ((Solsavik.MainWindow)(target)).Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
                
                #line default
                #line hidden
                return;
            case 2:
            this.RootBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 3:
            this.RootScale = ((System.Windows.Media.ScaleTransform)(target));
            return;
            case 4:
            this.RootGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 5:
            this.BgImage = ((System.Windows.Controls.Border)(target));
            return;
            case 6:
            this.BgDim = ((System.Windows.Controls.Border)(target));
            return;
            case 7:
            this.SidebarToggle = ((System.Windows.Controls.Button)(target));
            
            #line 31 "..\..\..\MainWindow.xaml"
            this.SidebarToggle.Click += new System.Windows.RoutedEventHandler(this.SidebarToggle_Click);
            
            #line default
            #line hidden
            return;
            case 8:
            this.SessionTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 9:
            this.UpdateBtn = ((System.Windows.Controls.Button)(target));
            
            #line 49 "..\..\..\MainWindow.xaml"
            this.UpdateBtn.Click += new System.Windows.RoutedEventHandler(this.Update_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            this.UpdatePill = ((System.Windows.Controls.Border)(target));
            return;
            case 11:
            this.UpdateRing = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 12:
            this.UpdateRingScale = ((System.Windows.Media.ScaleTransform)(target));
            return;
            case 13:
            this.UpdateText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 14:
            this.HelpTab = ((System.Windows.Controls.Button)(target));
            
            #line 73 "..\..\..\MainWindow.xaml"
            this.HelpTab.Click += new System.Windows.RoutedEventHandler(this.Mascot_Click);
            
            #line default
            #line hidden
            return;
            case 15:
            
            #line 79 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.NewChat_Click);
            
            #line default
            #line hidden
            return;
            case 16:
            
            #line 85 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Settings_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 190 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Minimize_Click);
            
            #line default
            #line hidden
            return;
            case 18:
            this.MaxButton = ((System.Windows.Controls.Button)(target));
            
            #line 191 "..\..\..\MainWindow.xaml"
            this.MaxButton.Click += new System.Windows.RoutedEventHandler(this.Maximize_Click);
            
            #line default
            #line hidden
            return;
            case 19:
            
            #line 192 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Close_Click);
            
            #line default
            #line hidden
            return;
            case 20:
            this.Sidebar = ((System.Windows.Controls.Border)(target));
            return;
            case 21:
            
            #line 219 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.NewChat_Click);
            
            #line default
            #line hidden
            return;
            case 22:
            this.HistorySearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 103 "..\..\..\MainWindow.xaml"
            this.HistorySearch.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.HistorySearch_TextChanged);
            
            #line default
            #line hidden
            
            #line 113 "..\..\..\MainWindow.xaml"
            this.HistorySearch.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.HistorySearch_KeyDown);
            
            #line default
            #line hidden
            return;
            case 23:
            this.HistorySearchHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 24:
            this.HistoryList = ((System.Windows.Controls.ListBox)(target));
            return;
            case 25:
            this.SettingsBtn = ((System.Windows.Controls.Button)(target));
            
            #line 203 "..\..\..\MainWindow.xaml"
            this.SettingsBtn.Click += new System.Windows.RoutedEventHandler(this.Settings_Click);
            
            #line default
            #line hidden
            return;
            case 26:
            this.SideSettingsText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 27:
            this.SideMcpDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 28:
            this.ChatScroll = ((System.Windows.Controls.ScrollViewer)(target));
            
            #line 256 "..\..\..\MainWindow.xaml"
            this.ChatScroll.ScrollChanged += new System.Windows.Controls.ScrollChangedEventHandler(this.ChatScroll_ScrollChanged);
            
            #line default
            #line hidden
            return;
            case 29:
            this.Chat = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 30:
            this.EmptyState = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 31:
            this.EmptyHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 32:
            this.ConnectCta = ((System.Windows.Controls.Button)(target));
            
            #line 299 "..\..\..\MainWindow.xaml"
            this.ConnectCta.Click += new System.Windows.RoutedEventHandler(this.Providers_Click);
            
            #line default
            #line hidden
            return;
            case 33:
            this.HeroSlot = ((System.Windows.Controls.Border)(target));
            return;
            case 34:
            this.Suggestions = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 35:
            this.ScrollDownBtn = ((System.Windows.Controls.Button)(target));
            
            #line 350 "..\..\..\MainWindow.xaml"
            this.ScrollDownBtn.Click += new System.Windows.RoutedEventHandler(this.ScrollDown_Click);
            
            #line default
            #line hidden
            return;
            case 36:
            this.Toast = ((System.Windows.Controls.Border)(target));
            return;
            case 37:
            this.ToastText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 38:
            this.ComposerDock = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 39:
            this.TodoPanel = ((System.Windows.Controls.Border)(target));
            return;
            case 40:
            this.TodoHeader = ((System.Windows.Controls.Grid)(target));
            
            #line 372 "..\..\..\MainWindow.xaml"
            this.TodoHeader.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.TodoHeader_MouseUp);
            
            #line default
            #line hidden
            return;
            case 41:
            this.TodoIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 42:
            this.TodoTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 43:
            this.TodoCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 44:
            this.TodoCurrent = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 45:
            this.TodoChevron = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 46:
            this.TodoBar = ((System.Windows.Controls.Border)(target));
            return;
            case 47:
            this.TodoList = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 48:
            this.ComposerArea = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 49:
            this.ComposerBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 50:
            this.AttachStrip = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 51:
            this.Input = ((System.Windows.Controls.TextBox)(target));
            
            #line 421 "..\..\..\MainWindow.xaml"
            this.Input.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.Input_TextChanged);
            
            #line default
            #line hidden
            
            #line 421 "..\..\..\MainWindow.xaml"
            this.Input.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Input_PreviewKeyDown);
            
            #line default
            #line hidden
            
            #line 421 "..\..\..\MainWindow.xaml"
            this.Input.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.Input_Focus);
            
            #line default
            #line hidden
            
            #line 421 "..\..\..\MainWindow.xaml"
            this.Input.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.Input_Focus);
            
            #line default
            #line hidden
            return;
            case 52:
            this.Placeholder = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 53:
            this.RecordingPanel = ((System.Windows.Controls.Grid)(target));
            return;
            case 54:
            this.RecDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 55:
            this.RecLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 56:
            this.RecTime = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 57:
            this.RecBars = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 58:
            this.AttachBtn = ((System.Windows.Controls.Button)(target));
            
            #line 461 "..\..\..\MainWindow.xaml"
            this.AttachBtn.Click += new System.Windows.RoutedEventHandler(this.Attach_Click);
            
            #line default
            #line hidden
            return;
            case 59:
            this.ModeChip = ((System.Windows.Controls.Button)(target));
            
            #line 467 "..\..\..\MainWindow.xaml"
            this.ModeChip.Click += new System.Windows.RoutedEventHandler(this.ModeChip_Click);
            
            #line default
            #line hidden
            return;
            case 60:
            this.ModeIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 61:
            this.ModeText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 62:
            this.ModelChip = ((System.Windows.Controls.Button)(target));
            
            #line 476 "..\..\..\MainWindow.xaml"
            this.ModelChip.Click += new System.Windows.RoutedEventHandler(this.ModelChip_Click);
            
            #line default
            #line hidden
            return;
            case 63:
            this.ModelDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 64:
            this.ModelText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 65:
            this.EffortChip = ((System.Windows.Controls.Button)(target));
            
            #line 486 "..\..\..\MainWindow.xaml"
            this.EffortChip.Click += new System.Windows.RoutedEventHandler(this.EffortChip_Click);
            
            #line default
            #line hidden
            return;
            case 66:
            this.EffortIcon = ((System.Windows.Controls.ContentControl)(target));
            return;
            case 67:
            this.EffortText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 68:
            this.MicBtn = ((System.Windows.Controls.Button)(target));
            
            #line 496 "..\..\..\MainWindow.xaml"
            this.MicBtn.Click += new System.Windows.RoutedEventHandler(this.Mic_Click);
            
            #line default
            #line hidden
            return;
            case 69:
            this.CtxBtn = ((System.Windows.Controls.Button)(target));
            
            #line 506 "..\..\..\MainWindow.xaml"
            this.CtxBtn.Click += new System.Windows.RoutedEventHandler(this.Ctx_Click);
            
            #line default
            #line hidden
            return;
            case 70:
            this.CtxRing = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 71:
            this.CtxArc = ((System.Windows.Shapes.Path)(target));
            return;
            case 72:
            this.CtxText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 73:
            this.SendBtn = ((System.Windows.Controls.Button)(target));
            
            #line 516 "..\..\..\MainWindow.xaml"
            this.SendBtn.Click += new System.Windows.RoutedEventHandler(this.Send_Click);
            
            #line default
            #line hidden
            return;
            case 74:
            this.FolderRow = ((System.Windows.Controls.Grid)(target));
            
            #line 521 "..\..\..\MainWindow.xaml"
            this.FolderRow.SizeChanged += new System.Windows.SizeChangedEventHandler(this.FolderRow_SizeChanged);
            
            #line default
            #line hidden
            return;
            case 75:
            this.FolderChip = ((System.Windows.Controls.Button)(target));
            
            #line 530 "..\..\..\MainWindow.xaml"
            this.FolderChip.Click += new System.Windows.RoutedEventHandler(this.FolderChip_Click);
            
            #line default
            #line hidden
            
            #line 530 "..\..\..\MainWindow.xaml"
            this.FolderChip.SizeChanged += new System.Windows.SizeChangedEventHandler(this.FolderRow_SizeChanged);
            
            #line default
            #line hidden
            return;
            case 76:
            this.FolderInitial = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 77:
            this.FolderText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 78:
            this.FolderPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 79:
            this.SlashPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 80:
            this.SlashList = ((System.Windows.Controls.ListBox)(target));
            
            #line 566 "..\..\..\MainWindow.xaml"
            this.SlashList.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SlashList_Click);
            
            #line default
            #line hidden
            return;
            case 81:
            this.ModelPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            
            #line 570 "..\..\..\MainWindow.xaml"
            this.ModelPopup.Opened += new System.EventHandler(this.ModelPopup_Opened);
            
            #line default
            #line hidden
            
            #line 570 "..\..\..\MainWindow.xaml"
            this.ModelPopup.Closed += new System.EventHandler(this.ModelPopup_Closed);
            
            #line default
            #line hidden
            return;
            case 82:
            this.ModelPopupRoot = ((System.Windows.Controls.Border)(target));
            return;
            case 83:
            this.ModelSearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 579 "..\..\..\MainWindow.xaml"
            this.ModelSearch.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ModelSearch_TextChanged);
            
            #line default
            #line hidden
            
            #line 589 "..\..\..\MainWindow.xaml"
            this.ModelSearch.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.ModelSearch_KeyDown);
            
            #line default
            #line hidden
            return;
            case 84:
            this.ModelSearchHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 85:
            this.ModelList = ((System.Windows.Controls.ListBox)(target));
            
            #line 593 "..\..\..\MainWindow.xaml"
            this.ModelList.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.ModelList_Click);
            
            #line default
            #line hidden
            return;
            case 86:
            
            #line 599 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ModelRefresh_Click);
            
            #line default
            #line hidden
            return;
            case 87:
            
            #line 609 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ModelProviders_Click);
            
            #line default
            #line hidden
            return;
            case 88:
            this.MascotPane = ((Solsavik.Ui.MascotPanel)(target));
            return;
            case 89:
            this.UpdateOverlay = ((System.Windows.Controls.Grid)(target));
            return;
            case 90:
            this.UpdateCard = ((System.Windows.Controls.Border)(target));
            return;
            case 91:
            this.UpdateCardScale = ((System.Windows.Media.ScaleTransform)(target));
            return;
            case 92:
            this.UpdateGlow = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 93:
            this.UpdateCat = ((Solsavik.Ui.SolsavikMascot)(target));
            return;
            case 94:
            this.UpdateCatJump = ((System.Windows.Media.TranslateTransform)(target));
            return;
            case 95:
            this.UpdateTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 96:
            this.UpdateVersions = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 97:
            this.UpdateBar = ((System.Windows.Controls.Border)(target));
            return;
            case 98:
            this.UpdateShine = ((System.Windows.Controls.Border)(target));
            return;
            case 99:
            this.UpdateShineMove = ((System.Windows.Media.TranslateTransform)(target));
            return;
            case 100:
            this.UpdateStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 101:
            this.UpdatePct = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 102:
            this.UpdateNotesBox = ((System.Windows.Controls.Border)(target));
            return;
            case 103:
            this.UpdateNotes = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 104:
            this.UpdateCancel = ((System.Windows.Controls.Button)(target));
            
            #line 651 "..\..\..\MainWindow.xaml"
            this.UpdateCancel.Click += new System.Windows.RoutedEventHandler(this.UpdateCancel_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
