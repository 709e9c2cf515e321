/*
 * Builds and runs the main window. The constructor loads the saved settings and applies language,
 * theme, fonts and window sizes from them. It hooks the runner's output and finish events and the
 * journal's record event, wires the fixed buttons and builds the section row. Once the window has
 * opened, StartUp checks the file engine, keeps its self-description in _told and then loads
 * components. Language and theme changes are saved at once, and whatever was built from the old
 * values is rebuilt or recoloured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FendeLix.Core;
using Application = Avalonia.Application;
using Button = Avalonia.Controls.Button;
using Key = Avalonia.Input.Key;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using TextBox = Avalonia.Controls.TextBox;
using ToolTip = Avalonia.Controls.ToolTip;
using WasapiOut = NAudio.Wave.WasapiOut;
using WaveFileReader = NAudio.Wave.WaveFileReader;

namespace FendeLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor; SetLanguage and SetTheme save it again right after each
    /// change.
    /// </summary>
    private readonly Settings _settings;
    private readonly Runner _runner = new();
    private readonly Dictation? _dictation;
    /// <summary>
    /// Id of the section on show, starting at "dictations"; only the section buttons change it.
    /// </summary>
    private string _section = "dictations";
    /// <summary>
    /// Answer from Door.Describe; stays null if the engine is not ready or gave no answer.
    /// </summary>
    private JsonElement? _told;

    private readonly StringBuilder _logAll = new();
    private const int LogAllLimit = 16_000_000;
    private const int LogLimit = 5_000;
    private const int PageLines = 100;
    private readonly List<int> _pageLines = new();
    private readonly List<int> _pageRuns = new();
    private readonly List<(Run Run, Hue Hue)> _logRuns = new();
    private int _logShown;
    private bool _scrollPosted;
    private readonly Ansi _ansi = new();
    private bool _wide;
    private double _journalWidth = 560;
    private string _runName = "";
    private DateTime _started;
    /// <summary>
    /// Ticks once a second, and each tick calls ShowClock.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private DoorEvent? _finish;
    private bool _stopAsked;
    private bool _stopAgain;
    private const int StopWaitSeconds = 60;
    private DispatcherTimer? _killTimer;
    private DispatcherTimer? _againTimer;

    private string _activity = "";

    /// <summary>
    /// Names in this set are compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _listsAsked = new(StringComparer.OrdinalIgnoreCase);
    private Border? _choicesCard;
    private string _choicesOf = "";

    private ScrollViewer? _capped;
    private string _installThenUse = "";

    private List<DictationRecord> _dictations = null!;
    private StackPanel _dictationList = null!;
    private TextBox _dictationFind = null!;
    private readonly DispatcherTimer _findWait = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private int _dictationAsk;
    private WasapiOut? _player;
    private WaveFileReader? _playing;
    private string _playingId = "";
    private Button? _playButton;

    private List<WordRow> _words = new();
    private StackPanel _wordList = null!;
    private TextBlock _wordCount = null!;
    private TextBox _wordFind = null!;
    private ScrollViewer _wordScroll = null!;
    private readonly DispatcherTimer _wordsWait = new() { Interval = TimeSpan.FromMilliseconds(900) };
    private bool _wordsWired;

    private readonly List<string> _inputs = new();

    private readonly Dictionary<string, string> _sets = new();
    /// <summary>
    /// Keys are matched without regard to case, and each holds a state text with a score.
    /// </summary>
    private readonly Dictionary<string, (string state, double score)> _fileStates = new(StringComparer.OrdinalIgnoreCase);
    private StackPanel _fileList = null!;
    private StackPanel _fileStatesList = null!;
    private Button? _runFiles;

    private JsonElement? _keys;
    private string _keyEditing = "";
    private readonly Dictionary<string, string> _keyChecks = new();
    private readonly HashSet<string> _keyBusy = new();

    private float _micLevel;
    private string _micResult = "";
    private bool _micRunning;
    private ProgressBar? _micBar;

    private string _logChosen = "";
    private bool _logErrorsOnly;
    private TextBox _logFind = null!;
    private SelectableTextBlock _logText = null!;
    private readonly DispatcherTimer _logFindWait = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private List<string> _logLines = new();

    private List<Library.Item> _recordings = null!;
    private StackPanel _recordingList = null!;

    private StackPanel _recordBar = null!;
    private TextBlock _recordTime = null!;
    private readonly DispatcherTimer _recordClock = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly Queue<string> _transcribeQueue = new();
    private readonly HashSet<string> _minutesMaking = new(StringComparer.OrdinalIgnoreCase);

    private JsonElement? _components;
    private bool _setupAsked;
    private readonly Queue<string> _setupQueue = new();
    private int _setupTotal;
    private int _setupAt;
    private string _setupModule = "";

    private DoorEvent? _course;
    private (ProgressBar Bar, TextBlock Step)? _courseRow;

    private bool _asking;
    private string _sheet = "";      // the open sheet: setup, settings or about; "" when none
    private Panel _into = null!;

    public MainWindow() : this(null) {
    }

    /// <summary>
    /// Settings are read first because the language, theme, fonts and sizes below all come from
    /// them; Lang.Set runs before InitializeComponent and Lang.Walk so both see the chosen
    /// language.
    /// </summary>
    public MainWindow(Dictation? dictation) {
        _dictation = dictation;
        _settings = Settings.Load();
        Lang.Set(_settings.LanguageInUse);
        if (Application.Current is { } current) {
            current.RequestedThemeVariant = App.Variant(_settings.Look);
        }
        InitializeComponent();
        // The saved size is used only when both sides reach the minimum; otherwise the size from
        // the markup stays.
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight) {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        // The journal column is capped so that the left zone plus 60 pixels still fit, but it
        // never goes below its own minimum. With a saved width of 700, a window width of 1000 and
        // a left minimum of 300, the cap is 1000 - 300 - 60 = 640, so the column gets 640.
        if (_settings.JournalWidth >= RightZone.MinWidth) {
            Zones.ColumnDefinitions[2].Width = new GridLength(Math.Min(_settings.JournalWidth,
                Math.Max(RightZone.MinWidth, Width - LeftZone.MinWidth - 60)));
        }
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        string? version = Paths.Version;
        // A known version goes into both the title and the footer; otherwise the footer reads
        // "version unknown".
        Title = version == null ? "FendeLix" : "FendeLix v" + version;
        VersionText.Text = (version == null ? "version unknown" : "v" + version) + " • " + DateTime.Now.Year.ToString();
        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        // Window errors are written into the log view with a "[GUI ERROR]" prefix and reported in
        // the status line.
        Guard.Told = message => {
            AppendLines(new[] { "[GUI ERROR] " + message }, false);
            SetStatus("Ошибка окна записана в logs.");
        };
        // The handler only posts to the UI thread, so Recorded always runs there, whichever thread
        // raised the event.
        Journal.Recorded += record => Dispatcher.UIThread.Post(() => Recorded(record));
        Wire();
        // StateRight follows the right zone's width, clamped at zero.
        RightZone.SizeChanged += (_, e) => StateRight.Width = Math.Max(0, e.NewSize.Width);
        // In walk or stand mode the window stays out of the taskbar, does not take focus and is
        // placed at OffScreen; the position is set once more after opening.
        bool offScreen = Program.Walk || Program.Run.Stand;
        if (offScreen) {
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = OffScreen;
        }
        MarkTheme();
        MarkLanguage();
        BuildSections();
        Lang.Walk(this);
        Closing += OnClosing;
        Opened += async (_, _) => {
            if (offScreen) {
                Position = OffScreen;
            }
            // The engine check starts only after the window has opened.
            await StartUp();
        };
    }

    /// <summary>
    /// Connects every fixed control; the Wire* helpers and LoadFileSets add the handlers for each
    /// area.
    /// </summary>
    private void Wire() {
        LangRu.Click += (_, _) => SetLanguage("ru");
        LangEn.Click += (_, _) => SetLanguage("en");
        ThemeVault.Click += (_, _) => SetTheme("vault");
        ThemeDark.Click += (_, _) => SetTheme("dark");
        ThemeCode.Click += (_, _) => SetTheme("codedark");
        ThemeLight.Click += (_, _) => SetTheme("light");
        StopButton.Click += (_, _) => StopRun();
        CopyLogButton.Click += (_, _) => CopyLog();
        ClearLogButton.Click += (_, _) => ClearLog();
        WideLogButton.Click += (_, _) => ToggleWide();
        LogsButton.Click += (_, _) => OpenFolder(Paths.ProgramLogs);
        ConfigButton.Click += (_, _) => OpenFolder(Paths.Config);
        _clock.Tick += (_, _) => ShowClock();
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        WireSetup();
        WireDictations();
        WireRecordings();
        WireChoices();
        LoadFileSets();
        // Toggling the name of the sheet already open closes it.
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);
        KeyDown += (object? _, KeyEventArgs e) => {
            // Escape is handled only while a sheet is open; otherwise the key passes on untouched.
            if (e.Key != Key.Escape || _sheet.Length == 0) {
                return;
            }
            ToggleSheet(_sheet);
            e.Handled = true;
        };
    }

    private void MarkLanguage() {
        // Exactly one of the two is checked, and any code other than "ru" shows as English.
        LangRu.IsChecked = Lang.Code == "ru";
        LangEn.IsChecked = Lang.Code != "ru";
    }

    /// <summary>
    /// Section labels and the sheet take their text when they are built, so a real change has to
    /// rebuild them. MarkLanguage runs in every case, so a click on the language already in use
    /// still leaves its toggle checked.
    /// </summary>
    private void SetLanguage(string code) {
        if (Lang.Code != code) {
            Lang.Set(code);
            _settings.Lang = code;
            _settings.Save();
            BuildSections();
            Lang.Walk(this);
            FillSheet();
        }
        MarkLanguage();
    }

    /// <summary>
    /// Saves and applies the look even when it is unchanged. Recolour is queued at background
    /// priority, so it runs after this handler and after any work queued at higher priority.
    /// </summary>
    private void SetTheme(string look) {
        _settings.Look = look;
        _settings.Save();
        if (Application.Current is { } current) {
            current.RequestedThemeVariant = App.Variant(look);
        }
        Classes.Set("vault", look == "vault");
        MarkTheme();
        Dispatcher.UIThread.Post(Recolour, DispatcherPriority.Background);
        FillSheet();
    }

    private void MarkTheme() {
        ThemeVault.IsChecked = _settings.Look == "vault";
        ThemeDark.IsChecked = _settings.Look == "dark";
        ThemeCode.IsChecked = _settings.Look == "codedark";
        ThemeLight.IsChecked = _settings.Look == "light";
        // The theme menu button is unchecked on every call.
        ThemeButton.IsChecked = false;
    }

    /// <summary>
    /// Upper-cases by the current culture's rules.
    /// </summary>
    private static string Upper(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    private void SetStatus(string text) {
        // The given phrase goes through Lang.T, so callers pass the source phrase, not the shown
        // text.
        StatusText.Text = Lang.T(text);
    }

    /// <summary>
    /// If the engine is not ready, its trouble is logged and the method returns before components
    /// are loaded. Otherwise it waits for Describe, logs the reason if no answer came, and then
    /// loads components in either case.
    /// </summary>
    private async Task StartUp() {
        if (!Door.Ready) {
            AppendLines(new[] { "[ERR] " + Door.Trouble }, false);
            SetStatus("Движок файлов недоступен: файлы не обработать, диктовка работает.");
            ApplyBusy();
            return;
        }
        SetStatus("Читаю состав программы…");
        (JsonElement? told, string why) = await Door.Describe();
        _told = told;
        if (!told.HasValue) {
            AppendLines(new[] { "[ERR] " + Lang.F("консольная команда не ответила: {0}", why) }, false);
            SetStatus("Движок файлов не ответил: причина в журнале.");
        }
        else {
            SetStatus("Готово.");
        }
        // The files section may have been drawn before _told arrived, so it is drawn again.
        if (_section == "files") {
            ShowSection();
        }
        ApplyBusy();
        await LoadComponents(false);
    }

    /// <summary>
    /// Rebuilds the whole row from Sections, so it can run again after a language change. Each
    /// section gets a star column, with a 6-pixel gap column before every one but the first. Three
    /// sections give star, 6, star, 6, star, with buttons in columns 0, 2 and 4.
    /// </summary>
    private void BuildSections() {
        SectionRow.Children.Clear();
        SectionRow.ColumnDefinitions.Clear();
        foreach ((string id, string icon, string name, string hint) in Sections) {
            StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
            // The icon is added only when Icons.Glyph knows the name.
            if (Icons.Glyph(icon) != null) {
                head.Children.Add(Icons.Sign(icon));
            }
            head.Children.Add(new TextBlock { Classes = { "sectionname" }, Text = Upper(Lang.T(name)) });
            StackPanel content = new() { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(head);
            content.Children.Add(new TextBlock { Classes = { "hint" }, Text = Lang.T(hint), TextTrimming = TextTrimming.CharacterEllipsis });
            ToggleButton button = new() {
                Classes = { "switch", "section" },
                Tag = id,
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 46
            };
            // Each button gets the automation id "section_" plus the section id.
            AutomationProperties.SetAutomationId(button, "section_" + id);
            ToolTip.SetTip(button, Lang.T(name) + "\n" + Lang.T(hint));
            button.Click += (_, _) => {
                _section = id;
                ShowSection();
            };
            if (SectionRow.ColumnDefinitions.Count > 0) {
                SectionRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6)));
            }
            SectionRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The star column just added is the last one, so the button goes into column Count -
            // 1.
            Grid.SetColumn(button, SectionRow.ColumnDefinitions.Count - 1);
            SectionRow.Children.Add(button);
        }
        // The rebuilt buttons are new, so ShowSection runs again to show the current section.
        ShowSection();
    }
}
