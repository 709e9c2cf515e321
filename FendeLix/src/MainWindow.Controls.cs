/*
 * Builds the main window's control tree in code: a header of switches, a left section host and a
 * right journal split by a draggable column, a sheet overlay and a status row. Each named control
 * is kept in a field and registered in one NameScope. That scope is attached to the window and
 * completed only after every control is built. Colours and fonts come through dynamic resource
 * bindings, and icons are empty Paths carrying only a name tag and an icon class.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using FendeLix.Views;

namespace FendeLix;

/// <summary>
/// Главное окно: шапка (название, версия, строка компонентов, переключатели SETUP,
/// языка, темы и листов), слева зона разделов, справа журнал со строкой активности,
/// внизу строка состояния. Настройки и «О программе» открываются листом поверх зон,
/// не двигая каркас.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// These fields stay null until InitializeComponent has run, so handlers must not touch them
    /// earlier.
    /// </summary>
    internal TextBlock VersionText;
    internal FitRow ComponentRow;
    internal ToggleButton SetupButton;
    internal Ellipse SetupDot;
    internal ToggleButton LangRu;
    internal ToggleButton LangEn;
    internal ToggleButton ThemeButton;
    internal MenuItem ThemeCode;
    internal MenuItem ThemeVault;
    internal MenuItem ThemeDark;
    internal MenuItem ThemeLight;
    internal ToggleButton SheetSettings;
    internal ToggleButton SheetAbout;
    internal Grid Shell;
    internal Grid SectionRow;
    internal Grid Zones;
    internal Border LeftZone;
    internal Panel SectionHost;
    internal Border RightZone;
    internal Button LogsButton;
    internal Button ConfigButton;
    internal Button CopyLogButton;
    internal Button ClearLogButton;
    internal Button WideLogButton;
    internal ScrollViewer LogScroll;
    internal StackPanel LogPages;
    internal Grid ActivityRow;
    internal Ellipse ActivityDot;
    internal TextBlock ActivityText;
    internal Border SheetHost;
    internal ScrollViewer SheetScroll;
    internal StackPanel SheetBody;
    internal Button SheetClose;
    internal Grid StateRow;
    internal TextBlock StatusText;
    internal Grid StateRight;
    internal ProgressBar ProgressBar;
    internal TextBlock ClockText;
    internal Button StopButton;

    /// <summary>
    /// SheetHost is added to Shell after SectionRow and Zones and spans rows 0 and 1, so it draws
    /// over both while the status row in row 2 stays visible.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "FendeLix";
        Width = 1400;
        Height = 860;
        MinWidth = 1100;
        MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BindResource(this, BackgroundProperty, "AppBg");
        BindResource(this, ForegroundProperty, "TextMain");
        BindResource(this, FontFamilyProperty, "FontUi");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FendeLix/Assets/app.ico")));
        BindResource(this, FontSizeProperty, "FontBase");

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        // Шапка
        var headband = new Border();
        headband.Classes.Add("headband");
        Grid.SetRow(headband, 0);
        root.Children.Add(headband);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        headband.Child = header;

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 0);
        header.Children.Add(titlePanel);
        titlePanel.Children.Add(new TextBlock
        {
            Text = "FENDELIX",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        VersionText = Register(scope, "VersionText", new TextBlock());
        VersionText.Classes.Add("caption");
        titlePanel.Children.Add(VersionText);

        ComponentRow = Register(scope, "ComponentRow", new FitRow
        {
            Spacing = 6,
            Margin = new Thickness(16, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(ComponentRow, 1);
        header.Children.Add(ComponentRow);

        var switches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(switches, 2);
        header.Children.Add(switches);

        SetupButton = Register(scope, "SetupButton", new ToggleButton
        {
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        SetupButton.Classes.Add("switch");
        AutomationProperties.SetAutomationId(SetupButton, "setup");
        ToolTip.SetTip(SetupButton, "SETUP: движки и модели, с которыми работает программа - движок диктовки, FFmpeg, распознавание файлов, говорящие. Что стоит, что советуется этой машине, есть ли новее, установка и её ход.\nУ каждого своя лицензия; они ставятся отдельно, с сайтов авторов, в папку программы - в Windows ничего не пишется. Что советуется этой машине, программа решает по видеокарте: тяжёлое для NVIDIA предлагается только при ней.");
        var setupContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        setupContent.Children.Add(MakeIcon("package"));
        setupContent.Children.Add(new TextBlock { Text = "SETUP", VerticalAlignment = VerticalAlignment.Center });
        SetupDot = Register(scope, "SetupDot", new Ellipse { IsVisible = false });
        SetupDot.Classes.Add("dot");
        SetupDot.Classes.Add("bad");
        AutomationProperties.SetAutomationId(SetupDot, "setup_missing");
        setupContent.Children.Add(SetupDot);
        SetupButton.Content = setupContent;
        switches.Children.Add(SetupButton);

        LangRu = Register(scope, "LangRu", new ToggleButton { Content = "RU", Margin = new Thickness(0, 0, 4, 0) });
        LangRu.Classes.Add("switch");
        ToolTip.SetTip(LangRu, "Язык окна: русский.");
        switches.Children.Add(LangRu);

        LangEn = Register(scope, "LangEn", new ToggleButton { Content = "EN", Margin = new Thickness(0, 0, 8, 0) });
        LangEn.Classes.Add("switch");
        ToolTip.SetTip(LangEn, "Язык окна: английский.");
        switches.Children.Add(LangEn);

        ThemeButton = Register(scope, "ThemeButton", new ToggleButton { Margin = new Thickness(0) });
        ThemeButton.Classes.Add("switch");
        ThemeButton.Classes.Add("icon");
        ToolTip.SetTip(ThemeButton, "Тема: Briterel Code Dark (по умолчанию), Briterel Vault Dark, Briterel Dark или Briterel Light.");
        var themeMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        ThemeCode = Register(scope, "ThemeCode", new MenuItem { Header = "Briterel Code Dark", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeCode);
        ThemeVault = Register(scope, "ThemeVault", new MenuItem { Header = "Briterel Vault Dark", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeVault);
        ThemeDark = Register(scope, "ThemeDark", new MenuItem { Header = "Briterel Dark", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeDark);
        ThemeLight = Register(scope, "ThemeLight", new MenuItem { Header = "Briterel Light", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeLight);
        ThemeButton.Flyout = themeMenu;
        ThemeButton.Content = MakeIcon("sun");
        switches.Children.Add(ThemeButton);

        SheetSettings = Register(scope, "SheetSettings", new ToggleButton { Content = "SETTINGS", Margin = new Thickness(8, 0, 4, 0) });
        SheetSettings.Classes.Add("switch");
        AutomationProperties.SetAutomationId(SheetSettings, "sheet_settings");
        ToolTip.SetTip(SheetSettings, "Настройки: хоткеи, хранение звука, цвета, шрифты.");
        switches.Children.Add(SheetSettings);

        SheetAbout = Register(scope, "SheetAbout", new ToggleButton { Content = "ABOUT", Margin = new Thickness(0) });
        SheetAbout.Classes.Add("switch");
        AutomationProperties.SetAutomationId(SheetAbout, "sheet_about");
        ToolTip.SetTip(SheetAbout, "О программе: версия, папки, состав, автор.");
        switches.Children.Add(SheetAbout);

        // Каркас
        Shell = Register(scope, "Shell", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10, 8, 10, 10),
            Focusable = true
        });
        Grid.SetRow(Shell, 1);
        root.Children.Add(Shell);

        SectionRow = Register(scope, "SectionRow", new Grid { Margin = new Thickness(0, 0, 0, 6) });
        Grid.SetRow(SectionRow, 0);
        Shell.Children.Add(SectionRow);

        Zones = Register(scope, "Zones", new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,560") });
        Grid.SetRow(Zones, 1);
        Shell.Children.Add(Zones);

        LeftZone = Register(scope, "LeftZone", new Border { MinWidth = 520 });
        LeftZone.Classes.Add("frame");
        Grid.SetColumn(LeftZone, 0);
        SectionHost = Register(scope, "SectionHost", new Panel());
        LeftZone.Child = SectionHost;
        Zones.Children.Add(LeftZone);

        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        Zones.Children.Add(splitter);

        RightZone = Register(scope, "RightZone", new Border
        {
            Padding = new Thickness(9, 7, 8, 8),
            MinWidth = 420
        });
        RightZone.Classes.Add("card");
        Grid.SetColumn(RightZone, 2);
        Zones.Children.Add(RightZone);

        var journal = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        RightZone.Child = journal;

        var journalHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(journalHeader, 0);
        journal.Children.Add(journalHeader);

        var journalTitle = new TextBlock { Text = "ЖУРНАЛ", VerticalAlignment = VerticalAlignment.Center };
        journalTitle.Classes.Add("cardtitle");
        Grid.SetColumn(journalTitle, 0);
        journalHeader.Children.Add(journalTitle);

        var journalTools = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(journalTools, 2);
        journalHeader.Children.Add(journalTools);

        LogsButton = Register(scope, "LogsButton", new Button { Margin = new Thickness(0, 0, 4, 0) });
        LogsButton.Classes.Add("small");
        AutomationProperties.SetAutomationId(LogsButton, "journal_logs");
        ToolTip.SetTip(LogsButton, "Открыть папку logs: журналы программы и прогонов.");
        LogsButton.Content = IconWithText("file-text", "LOGS");
        journalTools.Children.Add(LogsButton);

        ConfigButton = Register(scope, "ConfigButton", new Button { Margin = new Thickness(0, 0, 4, 0) });
        ConfigButton.Classes.Add("small");
        AutomationProperties.SetAutomationId(ConfigButton, "journal_config");
        ToolTip.SetTip(ConfigButton, "Открыть папку config: настройки программы и окна.");
        ConfigButton.Content = IconWithText("settings", "CONFIG");
        journalTools.Children.Add(ConfigButton);

        CopyLogButton = Register(scope, "CopyLogButton", new Button { Margin = new Thickness(0, 0, 4, 0) });
        CopyLogButton.Classes.Add("tool");
        ToolTip.SetTip(CopyLogButton, "Весь текст журнала - в буфер обмена.");
        CopyLogButton.Content = MakeIcon("copy");
        journalTools.Children.Add(CopyLogButton);

        ClearLogButton = Register(scope, "ClearLogButton", new Button { Margin = new Thickness(0, 0, 4, 0) });
        ClearLogButton.Classes.Add("tool");
        ToolTip.SetTip(ClearLogButton, "Очистить журнал. Файлы журналов в logs остаются.");
        ClearLogButton.Content = MakeIcon("eraser");
        journalTools.Children.Add(ClearLogButton);

        WideLogButton = Register(scope, "WideLogButton", new Button { Margin = new Thickness(0) });
        WideLogButton.Classes.Add("tool");
        ToolTip.SetTip(WideLogButton, "Развернуть журнал на всё окно и вернуть обратно.");
        WideLogButton.Content = MakeIcon("maximize-2");
        journalTools.Children.Add(WideLogButton);

        var listBackground = new Border { CornerRadius = new CornerRadius(5) };
        listBackground.Classes.Add("listbg");
        Grid.SetRow(listBackground, 1);
        Grid.SetRowSpan(listBackground, 2);
        journal.Children.Add(listBackground);

        LogScroll = Register(scope, "LogScroll", new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Grid.SetRow(LogScroll, 1);
        LogPages = Register(scope, "LogPages", new StackPanel { Margin = new Thickness(8, 6, 8, 6) });
        BindResource(LogPages, TextElement.FontFamilyProperty, "FontGrid");
        BindResource(LogPages, TextElement.FontSizeProperty, "FontLog");
        BindResource(LogPages, TextElement.ForegroundProperty, "LogPlain");
        LogScroll.Content = LogPages;
        journal.Children.Add(LogScroll);

        ActivityRow = Register(scope, "ActivityRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(9, 0, 8, 7),
            IsVisible = false
        });
        Grid.SetRow(ActivityRow, 2);
        journal.Children.Add(ActivityRow);

        ActivityDot = Register(scope, "ActivityDot", new Ellipse { Margin = new Thickness(0, 1, 8, 0) });
        ActivityDot.Classes.Add("livedot");
        Grid.SetColumn(ActivityDot, 0);
        ActivityRow.Children.Add(ActivityDot);

        ActivityText = Register(scope, "ActivityText", new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        BindResource(ActivityText, TextBlock.FontFamilyProperty, "FontGrid");
        BindResource(ActivityText, TextBlock.FontSizeProperty, "FontLog");
        BindResource(ActivityText, TextBlock.ForegroundProperty, "LogPlain");
        Grid.SetColumn(ActivityText, 1);
        ActivityRow.Children.Add(ActivityText);

        // Лист поверх зон
        SheetHost = Register(scope, "SheetHost", new Border { IsVisible = false });
        SheetHost.Classes.Add("frame");
        Grid.SetRow(SheetHost, 0);
        Grid.SetRowSpan(SheetHost, 2);
        Shell.Children.Add(SheetHost);

        var sheetPanel = new Panel();
        SheetHost.Child = sheetPanel;

        SheetScroll = Register(scope, "SheetScroll", new ScrollViewer
        {
            Margin = new Thickness(22, 18, 22, 18),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        SheetBody = Register(scope, "SheetBody", new StackPanel
        {
            Spacing = 6,
            MaxWidth = 1120,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 24, 0)
        });
        SheetScroll.Content = SheetBody;
        sheetPanel.Children.Add(SheetScroll);

        SheetClose = Register(scope, "SheetClose", new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 12, 0)
        });
        SheetClose.Classes.Add("tool");
        ToolTip.SetTip(SheetClose, "Закрыть и вернуться к разделам (Esc).");
        SheetClose.Content = MakeIcon("x");
        sheetPanel.Children.Add(SheetClose);

        // Строка состояния
        StateRow = Register(scope, "StateRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 7, 0, 0),
            MinHeight = 26
        });
        Grid.SetRow(StateRow, 2);
        Shell.Children.Add(StateRow);

        StatusText = Register(scope, "StatusText", new TextBlock
        {
            Text = "Готово.",
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        });
        StatusText.Classes.Add("status");
        Grid.SetColumn(StatusText, 0);
        StateRow.Children.Add(StatusText);

        StateRight = Register(scope, "StateRight", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Width = 560
        });
        Grid.SetColumn(StateRight, 1);
        StateRow.Children.Add(StateRight);

        ProgressBar = Register(scope, "ProgressBar", new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 6,
            Margin = new Thickness(10, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false
        });
        Grid.SetColumn(ProgressBar, 0);
        StateRight.Children.Add(ProgressBar);

        ClockText = Register(scope, "ClockText", new TextBlock
        {
            Text = "",
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        ClockText.Classes.Add("num");
        ClockText.Classes.Add("fact");
        ClockText.Classes.Add("idle");
        Grid.SetColumn(ClockText, 1);
        StateRight.Children.Add(ClockText);

        StopButton = Register(scope, "StopButton", new Button { IsVisible = false });
        StopButton.Classes.Add("small");
        StopButton.Classes.Add("burn");
        AutomationProperties.SetAutomationId(StopButton, "run_stop");
        ToolTip.SetTip(StopButton, "Остановить идущий прогон. Файл, который распознаётся сейчас, не пропадёт: следующий прогон продолжит его с готовых кусков.");
        StopButton.Content = IconWithText("square", "СТОП");
        Grid.SetColumn(StopButton, 2);
        StateRight.Children.Add(StopButton);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private static T Register<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        // Name and the scope key use the same string, so a lookup by name returns the element held
        // in the field.
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A dynamic resource re-reads the key when resources change, so a theme switch restyles
        // the control without rebuilding it.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static Path MakeIcon(string name)
    {
        // The path has no geometry of its own; the name in Tag is all that tells which glyph it
        // is.
        var icon = new Path { Tag = name };
        icon.Classes.Add("icon");
        return icon;
    }

    private static StackPanel IconWithText(string icon, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(MakeIcon(icon));
        panel.Children.Add(new TextBlock { Text = text });
        return panel;
    }
}
