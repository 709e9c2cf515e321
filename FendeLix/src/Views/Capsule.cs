/*
 * Builds and drives a topmost, borderless window that never takes focus. The window shows one of
 * three surfaces stacked in a single grid: a small pill at rest, two start buttons once the
 * pointer reaches the pill, or the full capsule while dictation or recording runs. Other threads
 * push state through Post, PostRecording, Level and RecordLevel, which queue their work on the UI
 * thread. Show then picks the surface from the last dictation snapshot and the last recording
 * snapshot; the recording takes over only when no dictation is active. After each choice the
 * native window region is cut to the visible surface so clicks elsewhere fall through. Two
 * dispatcher timers run beside this: one folds the start buttons back after the pointer leaves,
 * the other refreshes the elapsed time.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Rendering.Composition.Animations;
using Avalonia.Styling;
using Avalonia.Threading;
using FendeLix.Core;

namespace FendeLix.Views;

// The dictation panel. At rest it is a small pill; hovering it shows the two
// ways to start. While dictating or recording it expands into the full
// capsule with the state and its controls, and stopping folds it back.
public sealed class Capsule : Window
{
    // At scale 1 the window is 680x52; everything below scales by the factor
    // passed in.
    private const double BaseWidth = 680;
    private const double BaseHeight = 52;
    private const double BodyWidth = 540;
    /// <summary>
    /// PillWidth and PillHeight size the resting pill. PillHeight is also reused as a padding and
    /// margin unit in the capsule row and as the size of the recorder's red dot.
    /// </summary>
    private const double PillWidth = 120;
    private const double PillHeight = 12;
    /// <summary>
    /// _offScreen makes Place park the window outside the desktop, and ShowReady refuses to open
    /// the start buttons while it is set.
    /// </summary>
    private readonly double _scale;
    private readonly bool _offScreen;

    private readonly Border _pill;
    private readonly Border _body;
    /// <summary>
    /// _fold delays folding the start buttons by 400 ms after the pointer leaves them; entering
    /// them again, or clicking one, stops it before it fires.
    /// </summary>
    private readonly DispatcherTimer _fold;
    private bool _readyShown;             // someone just asked what it is
    private readonly Border _ready;       // the two ways to start, resting state
    private readonly Button _dictate;

    private readonly Ellipse _dot;
    private readonly Rectangle[] _bars = new Rectangle[7];
    /// <summary>
    /// _text holds the phrase, _timer the elapsed time, and _engine either the short engine name
    /// from Short or the recording's destination label.
    /// </summary>
    private readonly TextBlock _text, _timer, _engine;
    private readonly Border _textBox;
    /// <summary>
    /// _raw keeps the last full text given to Tail and _fitted what Fit returned for it. Keeping
    /// both lets a resize of the text box redo the fit, but only while the visible text is still
    /// that fitted result.
    /// </summary>
    private string _raw = "", _fitted = "";
    private readonly Button _stop, _cancel, _pause, _again, _more;
    private readonly Rectangle _apart;

    private readonly DispatcherTimer _clock;
    /// <summary>
    /// _last starts as an Off snapshot so Show, Tick and the level handlers have a state before the
    /// first Post arrives.
    /// </summary>
    private Snapshot _last = new Snapshot(State.Off, "", "", 0, "", false, "");
    private bool _pulsing;
    /// <summary>
    /// _rec starts Idle; PostRecording replaces it and redraws with the current dictation snapshot.
    /// </summary>
    private RecSnapshot _rec = new RecSnapshot(RecState.Idle, "", TimeSpan.Zero, "");

    // Wired by the Dictation that owns the panel.
    public Session? Session { get; set; }
    public Dictation? Host { get; set; }

    /// <summary>
    /// Error counts as dictating, so an error keeps the full capsule open and sends the stop and
    /// cancel buttons to the session rather than the recorder.
    /// </summary>
    private bool Dictating => _last.State is State.Listening or State.Finalizing
        or State.Pasting or State.Error;
    /// <summary>
    /// Saving counts as recording, so the capsule stays open while the recording is written.
    /// </summary>
    private bool Recording => _rec.State is RecState.Recording or RecState.Paused
        or RecState.Saving;

    public Capsule(double scale, bool offScreen)
    {
        _scale = scale;
        _offScreen = offScreen;
        _fold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };

        WindowDecorations = WindowDecorations.None;  // a borderless rounded surface
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;         // dictation fills this field; never steal it
        Topmost = true;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Width = BaseWidth * _scale;
        Height = BaseHeight * _scale;
        Title = "FendeLix capsule";

        // The dot. Nothing else shows until the pointer comes near.
        _pill = new Border
        {
            Width = PillWidth * _scale,
            Height = PillHeight * _scale,
            CornerRadius = new CornerRadius(PillHeight * _scale / 2),
            Background = Ground,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Hovering alone opens the start buttons, and a left press does the same. A right press
        // opens the panel's menu instead.
        _pill.PointerEntered += (_, _) => ShowReady();
        _pill.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(_pill).Properties;
            if (point.IsLeftButtonPressed) ShowReady();
            else if (point.IsRightButtonPressed) CapsuleMenu.Open(this, MenuItems());
        };
        // These three styles flatten every button in this window: a transparent, rounded presenter
        // at rest, and the Hover and Pressed tints on pointer-over and press.
        Styles.Add(new Style(_ => ContentPart(""))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.CornerRadiusProperty,
                    new CornerRadius(20 * _scale)),
            },
        });
        Styles.Add(new Style(_ => ContentPart(":pointerover"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Hover),
            },
        });
        Styles.Add(new Style(_ => ContentPart(":pressed"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Pressed),
            },
        });

        _dot = new Ellipse
        {
            Width = 11 * _scale,
            Height = 11 * _scale,
            Fill = Green,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3 * _scale,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // All seven bars start at their 4-unit floor; Bars raises them with the level.
        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new Rectangle
            {
                Width = 5 * _scale,
                Height = 4 * _scale,
                Fill = Green,
                RadiusX = 2 * _scale,
                RadiusY = 2 * _scale,
                VerticalAlignment = VerticalAlignment.Center,
            };
            bars.Children.Add(_bars[i]);
        }
        var textSize = 18 * _scale;
        _text = new TextBlock
        {
            Foreground = Ink,
            FontSize = textSize,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,   // one quiet line - never its own scrollbar
        };
        _timer = new TextBlock
        {
            Foreground = Quiet,
            FontSize = textSize,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas"),
        };
        _engine = new TextBlock
        {
            Foreground = Quiet,
            FontSize = 14 * _scale,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Stop: a red square on a flat button.
        _stop = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(9 * _scale, 0),
            Height = 40 * _scale,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new Border
            {
                Width = 22 * _scale,
                Height = 22 * _scale,
                CornerRadius = new CornerRadius(5 * _scale),
                Background = Stop,
            },
        };
        // Stop keeps the result. During dictation it goes to Session.StopClicked; otherwise it
        // stops the recorder with keep set to true.
        _stop.Click += (_, _) =>
        {
            if (Dictating) Session?.StopClicked();
            else Host?.StopRecording(keep: true);
        };
        // The cross discards the result: Session.Cancel during dictation, otherwise the recorder
        // stops with keep set to false.
        _cancel = Glyph("\u00D7", Quiet, () =>
        {
            if (Dictating) Session?.Cancel();
            else Host?.StopRecording(keep: false);
        });

        // The recording's pause, the dictation's again and the panel's menu.
        _pause = Signed("pause", 17, () => Host?.PauseRecording());
        // Pause starts hidden. Only ShowRecording shows it, and every other path through Show
        // hides it again.
        _pause.IsVisible = false;
        _again = Signed("rotate-ccw", 17, () => Session?.Again());
        _more = Signed("chevron-down", 17, () => CapsuleMenu.Open(this, MenuItems()));

        // The well groups the status dot, meter, timer and the again and pause buttons on a darker
        // rounded inset, 36 units high.
        var well = new Border
        {
            Background = Well,
            CornerRadius = new CornerRadius(18 * _scale),
            Height = 36 * _scale,
            Padding = new Thickness(PillHeight * _scale, 0, 2 * _scale, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9 * _scale,
                Children = { _dot, bars, _timer, _again, _pause },
            },
        };
        foreach (var item in new Control[] { _dot, bars, _timer })
            item.VerticalAlignment = VerticalAlignment.Center;
        // The chained assignment gives both mark buttons 32 units, a little under the well's 36.
        _again.Height = _pause.Height = 32 * _scale;
        // Seven columns: cancel, well, text, engine, stop, hairline, menu. Text is the only star
        // column, so it takes whatever width the others leave.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(6 * _scale, 0, 8 * _scale, 0),
        };
        // Add puts a control in a column and turns the unscaled right margin into a scaled one.
        void Add(Control item, int column, double right = 10)
        {
            item.Margin = new Thickness(0, 0, right * _scale, 0);
            Grid.SetColumn(item, column);
            row.Children.Add(item);
        }
        Add(_cancel, 0, 4);
        Add(well, 1, PillHeight);
        // The text sits in a clipping border, so Fit measures against the box's width rather than
        // the text's own.
        _textBox = new Border { Child = _text, ClipToBounds = true };
        // On resize, the phrase is refitted from _raw only if the shown text is still the last
        // fitted result and there is something to fit. Text set directly, such as the
        // placeholders, is left alone.
        _textBox.SizeChanged += (_, _) =>
        {
            if (_text.Text == _fitted && _raw.Length > 0) _text.Text = Tail(_raw);
        };
        Add(_textBox, 2, 10);
        Add(_engine, 3, 6);
        Add(_stop, 4);
        // A hairline setting the menu apart from the dictation's controls.
        _apart = new Rectangle
        {
            Width = 1,
            Height = 24 * _scale,
            Fill = Quiet,
            Opacity = 0.35,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Add(_apart, 5, 8);
        Add(_more, 6, 0);

        _body = new Border
        {
            Width = BodyWidth * _scale,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Ground,
            CornerRadius = new CornerRadius(BaseHeight * _scale / 2),
            // Inside a window the decorations are off, so this edge is the
            // panel's own - quiet, because the window behind it is in use.
            Child = row,
            IsVisible = false,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 139, 152, 165)),
            BorderThickness = new Thickness(1),
        };

        // The microphone uses the same size-over-12.6 ratio as Mark, here for a size of 22 units.
        var microphone = Icons.Sign("sm7b");
        microphone.Stroke = Ink;
        var size = 22 * _scale / 12.6;
        // The dictate button passes the current Stopwatch timestamp and the foreground window
        // handle, both taken at click time. Because the panel never activates, that handle is
        // still the window the user was working in.
        _dictate = Start(new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(size, size),
            Child = microphone,
            VerticalAlignment = VerticalAlignment.Center,
        }, Lang.T("ДИКТОВКА"), "Right Alt + F12",
            () => Session?.Chord(System.Diagnostics.Stopwatch.GetTimestamp(),
                Native.GetForegroundWindow()));
        // The recorder button toggles recording through Host, whatever state the recorder is in.
        var recorder = Start(new Ellipse
        {
            Width = PillHeight * _scale,
            Height = PillHeight * _scale,
            Fill = Red,
            VerticalAlignment = VerticalAlignment.Center,
        }, Lang.T("ЗАПИСЬ"), "Right Alt + F11", () => Host?.ToggleRecording());
        var pair = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6 * _scale,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _dictate, recorder },
        };
        // The start buttons share the capsule's width, ground, rounding and edge, so switching
        // between them does not change the outline.
        _ready = new Border
        {
            Width = BodyWidth * _scale,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Ground,
            CornerRadius = new CornerRadius(BaseHeight * _scale / 2),
            Child = pair,
            IsVisible = false,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 139, 152, 165)),
            BorderThickness = new Thickness(1),
        };
        // Hovering keeps the start buttons; leaving them folds back to the dot.
        _ready.PointerEntered += (_, _) => _fold.Stop();
        _ready.PointerExited += (_, _) => _fold.Start();

        // A right click anywhere on the start buttons opens the panel's menu;
        // it is caught on the tunnel so the buttons inside do not swallow it.
        _ready.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(_ready).Properties.IsRightButtonPressed) return;
            e.Handled = true;
            CapsuleMenu.Open(this, MenuItems());
        }, RoutingStrategies.Tunnel);
        // The fold fires only once: it stops itself, drops the start-button request and redraws
        // the last snapshot, which then falls back to the pill.
        _fold.Tick += (_, _) =>
        {
            _fold.Stop();
            _readyShown = false;
            Show(_last);
        };

        // Later children paint on top, so the pill lies over the start buttons, which lie over the
        // capsule. Show keeps at most one of the three visible.
        var stack = new Grid();
        stack.Children.Add(_body);
        stack.Children.Add(_ready);
        stack.Children.Add(_pill);
        Content = stack;

        // Every 250 ms, Tick redraws the timer while the clock runs.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _clock.Tick += (_, _) => Tick();
        // Placing and restyling wait for Opened: Place needs the screens and the handle, and
        // QuietStyle needs the native handle. The placeholder text and 00:00 fill the body before
        // the first real snapshot.
        Opened += (_, _) =>
        {
            Place();
            QuietStyle();
            // Start transparent, then fade in on the next rendered frame.
            _body.IsVisible = true;
            _body.Opacity = 0;
            _text.Text = Lang.T("Слушаю…") + " " + Lang.T("Распознаю…");
            _timer.Text = "00:00";
            // Show(_last) runs in the frame callback, so the first surface choice and region cut
            // happen after the transparent body has been rendered once.
            RequestAnimationFrame(_ =>
            {
                _body.Opacity = 1;
                Show(_last);
            });
        };
    }

    // A text glyph in a flat button, tinted with the given brush.
    private Button Glyph(string glyph, IBrush brush, Action click)
    {
        var button = new Button
        {
            Content = glyph,
            Foreground = brush,
            Background = Brushes.Transparent,  // the panel carries the colour
            BorderThickness = new Thickness(0),
            FontSize = 21 * _scale,
            Padding = new Thickness(9 * _scale, 0),
            Height = 40 * _scale,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,  // align with the well
            VerticalContentAlignment = VerticalAlignment.Center,  // glyph centered in the 40
            Focusable = false,
        };
        button.Click += (_, _) => click();
        return button;
    }

    // A mark from the icon set in the quiet colour, scaled to the given size.
    private Control Mark(string name, double size)
    {
        // Every call builds a new icon. ShowRecording relies on this to swap pause and play by
        // replacing the button's content.
        var sign = Icons.Sign(name);
        sign.Stroke = Quiet;
        var scale = size * _scale / 12.6;
        return new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(scale, scale),
            Child = sign,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // A mark in a flat button.
    private Button Signed(string name, double size, Action click)
    {
        var button = new Button
        {
            Content = Mark(name, size),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8 * _scale, 0),
            Height = 34 * _scale,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false,
        };
        button.Click += (_, _) => click();
        return button;
    }

    // A short name of the dictation engine for the panel's row.
    private static string Short(string engine, bool cloud)
    {
        // Only the part before the first " · " counts. Cloud engines keep their name behind a
        // cloud sign. Local names are folded by prefix, so "ggml-base" becomes Whisper and
        // "parakeet-tdt" becomes Parakeet; anything else is shown as it is. An empty engine string
        // gives an empty label.
        var name = engine.Split(" · ")[0];
        if (name.Length == 0) return "";
        if (cloud) return "☁ " + name;
        if (name.StartsWith("gigaam", StringComparison.OrdinalIgnoreCase)) return "GigaAM";
        if (name.StartsWith("parakeet", StringComparison.OrdinalIgnoreCase)) return "Parakeet";
        if (name.Contains("whisper", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("ggml", StringComparison.OrdinalIgnoreCase))
            return "Whisper";
        return name;
    }

    // One of the panel's two ways to start: the sign, the word and the chord
    // side by side on the control's own ground.
    private Button Start(Control mark, string word, string keys, Action click)
    {
        // Inside the button, the mark, the word and the key chord sit in one row, with the chord
        // smaller and in the quiet colour.
        var inside = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9 * _scale,
            Children =
            {
                mark,
                new TextBlock
                {
                    Text = word,
                    Foreground = Ink,
                    FontSize = 17 * _scale,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = keys,
                    Foreground = Quiet,
                    FontSize = 12.5 * _scale,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        var button = new Button
        {
            Background = Brushes.Transparent,  // the panel carries the colour
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14 * _scale, 0),
            Height = 40 * _scale,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = inside,
        };
        // A click cancels any pending fold and clears _readyShown before running the action. This
        // way the next Show, whatever state it brings, falls back to the pill rather than the
        // start buttons.
        button.Click += (_, _) =>
        {
            _readyShown = false;
            _fold.Stop();
            click();
        };
        return button;
    }

    // The start buttons, shown only while the panel is idle.
    private void ShowReady()
    {
        // The fold is stopped first in every case, even when the call returns early.
        _fold.Stop();
        // Off screen, while dictating or while recording, the start buttons never open.
        if (_offScreen || Dictating || Recording) return;
        _readyShown = true;
        Show(_last);
    }

    private void Place()
    {
        if (_offScreen)
        {
            // Parked far outside the visible desktop.
            Position = new PixelPoint(-30000, -30000);
            return;
        }
        // Only the primary screen is used; with none, the window stays where it is.
        var screen = Screens.Primary;
        if (screen is null) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // Width and Height are in device-independent units. Multiplying by the screen's scaling
        // gives the physical pixels that WorkingArea and Position use.
        var width = (int)Math.Round(Width * scale);
        var height = (int)Math.Round(Height * scale);
        // The top gap is the larger of 24 scaled units and 5.5% of the work area's height. For
        // example, a 1040-pixel work area at scaling 1 and scale 1 gives max(24, 57.2), cast to 57
        // pixels from the top.
        var gap = Math.Max(24 * _scale * scale, area.Height * 0.055);
        // At the bottom the panel sits just above the work area's lower edge.
        var y = Host?.Config.Panel == "bottom"
            ? area.Y + area.Height - height - (int)Math.Round(14 * _scale * scale)
            : area.Y + (int)gap;
        // Integer halving centres the panel horizontally within the work area, not the whole
        // screen.
        Position = new PixelPoint(area.X + (area.Width - width) / 2, y);
    }

    private void QuietStyle()
    {
        var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero) return;
        const int GWL_EXSTYLE = -20;
        const long WS_EX_TOOLWINDOW = 0x80;
        const long WS_EX_NOACTIVATE = 0x08000000;
        const long WS_EX_APPWINDOW = 0x40000;
        // The tool-window style keeps the panel off the taskbar and Alt+Tab, and no-activate stops
        // clicks from taking focus from the window being typed into. Clearing the app-window flag
        // drops any forced taskbar button.
        long style = Native.GetWindowLongPtr(handle, GWL_EXSTYLE);
        style |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        style &= ~WS_EX_APPWINDOW;
        Native.SetWindowLongPtr(handle, GWL_EXSTYLE, (IntPtr)style);
    }

    // The window is shaped to exactly the panel's current pill or capsule, so
    // the mouse passes through everything else.
    private void Cut(bool atRest, bool nothing = false)
    {
        var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero) return;
        if (nothing)
        {
            // An empty region hides the whole window from both drawing and the mouse. Show asks
            // for this when the pill is at rest but switched off in the settings.
            Native.SetWindowRgn(handle, Native.CreateRectRgn(0, 0, 0, 0), true);
            return;
        }
        var ratio = RenderScaling;  // region units are physical pixels
        var windowWidth = (int)Math.Round(Width * ratio);
        var windowHeight = (int)Math.Round(Height * ratio);
        // For example, at rest with scale 1 and 1.5 rendering, the window is 1020x78 physical
        // pixels and the pill 180x18, so the region runs from (420, 30) to (600, 48).
        var width = (int)Math.Round((atRest ? PillWidth : BodyWidth) * _scale * ratio);
        var height = (int)Math.Round((atRest ? PillHeight : BaseHeight) * _scale * ratio);
        var left = (windowWidth - width) / 2;
        var top = (windowHeight - height) / 2;
        Native.SetWindowRgn(handle, Native.CreateRectRgn(left, top, left + width, top + height), true);
    }

    // After a setting changes, place and draw the panel again.
    public void Refresh() => Dispatcher.UIThread.Post(() => { Place(); Show(_last); });

    /// <summary>
    /// Post and PostRecording may be called from any thread. The work is queued on the UI thread,
    /// where _last and _rec are only ever changed.
    /// </summary>
    public void Post(Snapshot snapshot)
        => Dispatcher.UIThread.Post(() => Show(snapshot));

    public void PostRecording(RecSnapshot snapshot)
        => Dispatcher.UIThread.Post(() => { _rec = snapshot; Show(_last); });

    // The recorder's meter, fed while no dictation holds the panel.
    public void RecordLevel(float peak)
        => Dispatcher.UIThread.Post(() =>
        {
            // The recorder's levels are ignored while a dictation holds the panel and while the
            // recording is paused or saving.
            if (Dictating || _rec.State != RecState.Recording) return;
            Bars(peak);
        });

    // The dictation's meter; it moves only while listening.
    public void Level(float peak) => Dispatcher.UIThread.Post(() =>
    {
        if (_last.State != State.Listening) return;
        Bars(peak);
    });

    private void Bars(float peak)
    {
        var level = Math.Sqrt(peak); // square roots so quiet speech still breathes
        for (var i = 0; i < _bars.Length; i++)
        {
            // Each bar's threshold is 0.6 times its centre position, so the left bars rise first.
            // Take a peak of 0.25, giving a level of 0.5. Bar 0 (centre 1/14, threshold 0.043)
            // gets (0.5 − 0.043) × 2.2 ≈ 1.0 and reaches the full 26 units. Bar 6 (threshold
            // 0.557) stays at the 4-unit floor.
            var center = (i + 0.5) / _bars.Length;
            _bars[i].Height = (4 + 22 * Math.Clamp((level - center * 0.6) * 2.2, 0, 1)) * _scale;
        }
    }

    private void Show(Snapshot snapshot)
    {
        // The previous state is read before _last is replaced, so the Listening branch can tell a
        // fresh start from a repeat update.
        var previous = _last.State;
        _last = snapshot;
        // The capsule shows while dictating, while recording, or when a Ready snapshot still
        // carries text. Anything else shows the pill or the start buttons.
        var shown = Dictating || Recording || (snapshot.State == State.Ready && snapshot.Text.Length > 0);
        // Once the capsule takes over, the start-button request is forgotten, so folding back
        // lands on the pill.
        if (shown) _readyShown = false;
        var ready = !shown && _readyShown;
        // When ShowPanel is false the resting pill stays hidden; with no Host it counts as true.
        _pill.IsVisible = !shown && !ready && (Host?.Config.ShowPanel ?? true);
        _body.IsVisible = shown;
        _ready.IsVisible = ready;
        // The region follows the same choice. It is pill-sized at rest and body-sized for the
        // capsule or the start buttons, which are both 540 wide. It is empty when the resting pill
        // is switched off.
        Cut(!shown && !ready, !shown && !ready && !(Host?.Config.ShowPanel ?? true));
        // The pill is dimmed for Off and Disabled but stays clickable.
        _pill.Opacity = snapshot.State is State.Off or State.Disabled ? 0.45 : 1;
        _engine.Text = Short(snapshot.Engine, snapshot.Cloud);

        // Dictation starts only when ready; its controls show only while listening.
        _dictate.IsEnabled = snapshot.State == State.Ready;
        _dictate.Opacity = _dictate.IsEnabled ? 1 : 0.45;
        // The stop, cancel, again, hairline and menu controls all show only while listening;
        // ShowRecording turns some of them back on.
        _stop.IsVisible = _cancel.IsVisible = _again.IsVisible =
            _apart.IsVisible = _more.IsVisible = snapshot.State == State.Listening;
        _pause.IsVisible = false;

        // The recording sheet wins over a stale dictation snapshot.
        if (!Dictating && Recording)
        {
            ShowRecording();
            return;
        }
        switch (snapshot.State)
        {
            case State.Listening:
                _dot.Fill = Green;
                _text.Text = snapshot.Text.Length > 0 ? Tail(snapshot.Text) : Lang.T("Слушаю…");
                _text.Foreground = snapshot.Text.Length > 0 ? Ink : Quiet;
                Pulse(true);

                // Starting the clock and calling Tick at once makes the timer correct now, not 250
                // ms later.
                _clock.Start();
                Tick();
                // On entering Listening, Session.Shown receives the timestamp of the next rendered
                // frame. This happens once per listening stretch, not on every text update.
                if (previous != State.Listening)
                    RequestAnimationFrame(_ => Session?.Shown(
                        System.Diagnostics.Stopwatch.GetTimestamp()));
                break;
            case State.Finalizing:
            case State.Pasting:
                _dot.Fill = Amber;
                // Pasting shows the text itself. Finalizing shows the processing mode when the
                // snapshot names one, and a generic line otherwise.
                _text.Text = snapshot.State == State.Pasting ? Tail(snapshot.Text)
                    : snapshot.Mode.Length > 0
                        ? Lang.F("Обработка: {0}…", snapshot.Mode)
                        : Lang.T("Распознаю…");
                _text.Foreground = snapshot.State == State.Finalizing ? Quiet : Ink;
                _clock.Stop();
                Pulse(true);
                // flatten the meter to a faint idle line - the clock stopped, it mustn't jump
                foreach (var bar in _bars) bar.Height = 4 * _scale;
                break;
            case State.Error:
                _dot.Fill = Red;
                _text.Text = Tail(snapshot.Error);
                _text.Foreground = Red;
                _clock.Stop();
                Pulse(false);
                break;
            default:  // Ready (with nothing to paste), Off, Disabled
                _text.Text = Tail(snapshot.Text);
                _text.Foreground = Ink;
                _dot.Fill = Green;
                _clock.Stop();
                Pulse(false);
                break;
        }
    }

    // The recording in the same surface: a red dot, its time and the pause
    // control.
    private void ShowRecording()
    {
        // Saving hides pause, stop and cancel, so nothing can act on the recording while it is
        // being written.
        var paused = _rec.State == RecState.Paused;
        var saving = _rec.State == RecState.Saving;
        _dot.Fill = Red;
        _pause.IsVisible = !saving;
        _pause.Content = Mark(paused ? "play" : "pause", 17);
        _stop.IsVisible = _cancel.IsVisible = !saving;
        _again.IsVisible = _more.IsVisible = _apart.IsVisible = false;
        _text.Text = Lang.T(saving ? "Сохраняю запись…" : paused ? "Пауза" : "Запись");
        _text.Foreground = paused || saving ? Quiet : Ink;
        // The engine label is replaced by the recording's destination; the next dictation Show
        // sets it back from the snapshot.
        _engine.Text = Lang.T("в библиотеку");
        // The dot pulses only while actually recording; pause and save hold it steady.
        Pulse(_rec.State == RecState.Recording);
        // Nothing reads the meter while it is not moving - flatten it the way
        // the dictation does when its clock stops.
        if (paused || saving)
            foreach (var bar in _bars) bar.Height = 4 * _scale;
        // The clock keeps running in every recording state, and Tick reads the recorder's Elapsed
        // rather than a snapshot value.
        _clock.Start();
        Tick();
    }

    /// <summary>
    /// The menu is built fresh on every open from Host's current config, so checks and disabled
    /// entries reflect the settings at that moment. With no Host the menu is empty.
    /// </summary>
    private List<CapsuleMenu.Item> MenuItems()
    {
        var items = new List<CapsuleMenu.Item>();
        var owner = Host;
        if (owner is null) return items;
        // A non-empty problem string disables every mode except raw and is appended to their
        // titles.
        var problem = TextModes.Problem(Paths.Root, owner.Config);
        foreach (var mode in TextModes.Modes)
        {
            // Raw always works; the other modes carry the problem that keeps
            // them from working.
            var works = mode == "raw" || problem.Length == 0;
            var title = Lang.T(TextModes.TitleOf(mode));
            var chosen = mode;
            items.Add(new CapsuleMenu.Item(works ? title : title + " - " + problem,
                owner.Config.Mode == mode, works, () => owner.SetMode(chosen)));
        }
        items.Add(null);
        var engines = new List<CapsuleMenu.Item>();
        foreach (var engine in DictationConfig.Engines)
        {
            // A cloud engine is usable only with its provider's key.
            var provider = DictationConfig.ProviderOf(engine);
            // Engines with no provider are always usable; cloud engines also need a stored key for
            // their provider.
            var ready = provider.Length == 0 || CloudKeys.Has(Paths.Root, provider);
            // The local engine takes its title from the owner. The batch cloud engine gets a
            // suffix saying it works after stopping.
            var name = engine == "local" ? owner.LocalTitle
                : DictationConfig.TitleOf(engine)
                    + (engine == "openai_batch" ? " · " + Lang.T("после остановки") : "");
            // Without the key it stays listed, disabled, with the reason.
            var chosen = engine;
            engines.Add(new CapsuleMenu.Item(ready ? name : name + " - " + Lang.T("нет ключа"),
                owner.Config.Engine == engine, ready, () => owner.SetEngine(chosen)));
        }
        // Submenu headers carry a no-op action, and the list passed last holds their entries.
        items.Add(new CapsuleMenu.Item(Lang.T("Движок диктовки"), false, true, () => { }, "", false, engines));
        items.Add(new CapsuleMenu.Item(Lang.T("Положение панели"), false, true, () => { }, "", false,
            new List<CapsuleMenu.Item>
            {
                new(Lang.T("Вверху экрана"), owner.Config.Panel == "top", true, () => owner.SetPanel("top")),
                new(Lang.T("Внизу экрана"), owner.Config.Panel == "bottom", true, () => owner.SetPanel("bottom")),
            }));
        items.Add(new CapsuleMenu.Item(Lang.T("Настроить…"), false, true,
            () => { App.ShowManager(); App.Manager?.OpenSection("dictations"); }));
        // These last two entries open the manager window, the first then jumping to its dictation
        // section.
        items.Add(new CapsuleMenu.Item(Lang.T("Открыть FendeLix"), false, true, App.ShowManager));
        return items;
    }

    /// <summary>
    /// Last keeps at most 64 characters. A longer text becomes an ellipsis plus its final 63, so
    /// 100 characters become "…" plus characters 37 to 99.
    /// </summary>
    private static string Last(string text) =>
        text.Length > 64 ? "…" + text[^63..] : text;

    // A phrase that does not fit shows what the microphone last caught
    // instead, led by an ellipsis, the way a search field or a chat does.
    private string Tail(string text) => _fitted = Fit(_raw = text);

    /// <summary>
    /// Before layout the box has no width, so the shortened text is returned as it is and refitted
    /// when SizeChanged arrives.
    /// </summary>
    private string Fit(string text)
    {
        text = Last(text);
        var width = _textBox.Bounds.Width;
        if (width <= 0 || text.Length == 0) return text;
        // Each candidate is measured with the text block's own font, size and weight, so the
        // measure matches what is drawn.
        var face = new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight);
        double Size(string line) => new FormattedText(
            line, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, face, _text.FontSize, Ink).Width;
        if (Size(text) <= width) return text;
        // Start after a break, so the tail reads as sentences rather than
        // beginning mid word.
        for (var cut = text.IndexOf(' ', 1); cut > 0; cut = text.IndexOf(' ', cut + 1))
        {
            // Word cuts are tried from left to right, so the first fit keeps the most text. The
            // search starts at index 1, so a leading space is never used as a cut.
            var shown = "…" + text[(cut + 1)..];
            if (Size(shown) <= width) return shown;
        }
        // When no word break fits, as with one long unbroken word, characters are dropped one at a
        // time from the front. If even the ellipsis plus the last character is too wide, only the
        // ellipsis remains.
        for (var cut = 1; cut < text.Length; cut++)
        {
            var shown = "…" + text[cut..];
            if (Size(shown) <= width) return shown;
        }
        return "…";
    }

    /// <summary>
    /// Recording time wins when no dictation is active. Otherwise a listening start timestamp is
    /// needed, and a zero ListeningSince leaves the timer as it is.
    /// </summary>
    private void Tick()
    {
        TimeSpan elapsed;
        if (!Dictating && Recording && Host is { } host)
            elapsed = host.Recorder.Elapsed;
        else if (_last.State == State.Listening && _last.ListeningSince != 0)
            elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_last.ListeningSince);
        else
            return;
        // Hours appear only from one hour on: 75 seconds shows 01:15, and 3725 seconds shows
        // 1:02:05.
        _timer.Text = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"mm\:ss");
    }

    private void Pulse(bool on)
    {
        // _pulsing makes repeated calls cheap and keeps a running animation from restarting on
        // every snapshot.
        if (on == _pulsing) return;
        _pulsing = on;
        var visual = ElementComposition.GetElementVisual(_dot);
        if (visual is null) return;
        if (!on)
        {
            visual.StopAnimation("Opacity");
            visual.Opacity = 1;
            return;
        }
        // One cycle fades the dot from full opacity to a quarter and back over 960 ms. It repeats
        // until Pulse(false) stops it and restores full opacity.
        var animation = visual.Compositor.CreateScalarKeyFrameAnimation();
        animation.InsertKeyFrame(0f, 1f);
        animation.InsertKeyFrame(0.5f, 0.25f);
        animation.InsertKeyFrame(1f, 1f);
        animation.Duration = TimeSpan.FromMilliseconds(960);
        animation.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("Opacity", animation);
    }

    // The panel's dark palette.
    private static readonly IBrush Ground = new SolidColorBrush(Color.FromArgb(240, 23, 33, 43));
    private static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#E6EDF3"));
    private static readonly IBrush Quiet = new SolidColorBrush(Color.Parse("#8B98A5"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush Stop = new SolidColorBrush(Color.Parse("#E8553F"));
    private static readonly IBrush Well = new SolidColorBrush(Color.Parse("#24313D"));
    private static readonly IBrush Hover = new SolidColorBrush(Color.Parse("#2F4152"));
    private static readonly IBrush Pressed = new SolidColorBrush(Color.Parse("#3A4F63"));

    // Avalonia's button template puts the background and corner radius on an
    // inner ContentPresenter, so these selectors reach that presenter by its
    // template name.
    private static Selector ContentPart(string state) =>
        Selectors.Name(
            Selectors.OfType<ContentPresenter>(
                Selectors.Template(
                    state.Length > 0
                        ? Selectors.Class(Selectors.OfType<Button>(null), state)
                        : Selectors.OfType<Button>(null))),
            "PART_ContentPresenter");
}
