/*
 * Runs the SETUP sheet and the installs behind it. A queue of modules is installed one at a time
 * through the runner; each progress event from the door updates the bottom bar, the activity line
 * and the installing component's row, and SetupEnded either starts the next module or drops the
 * rest after a failure. FillSetup builds the sheet: a two-column grid of component rows, the
 * install-all and recheck buttons, the release-check note, and the keys and microphone cards. The
 * queue, its counters, the running module, the last progress event and the live row are fields
 * shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using FendeLix.Core;

namespace FendeLix;

public partial class MainWindow : Window
{
    private void StartSetup(IEnumerable<string> modules)
    {
        // A new queue replaces any leftover one and the counters start again from zero.
        _setupQueue.Clear();
        foreach (var module in modules) _setupQueue.Enqueue(module);
        _setupTotal = _setupQueue.Count;
        _setupAt = 0;
        NextSetup();
    }

    private void NextSetup()
    {
        // Does nothing while the runner is busy; SetupEnded calls it again after each finished
        // module.
        if (_setupQueue.Count == 0 || _runner.Running) return;
        // _setupAt is the 1-based place of the module being started: the third of three shows "(3
        // из 3)".
        _setupAt++;
        Install(_setupQueue.Dequeue());
    }

    private void Install(string module, bool update = false)
    {
        if (_runner.Running) return;
        // A lone click on a component button arrives with an empty queue and _setupAt 0, so the
        // total is reset and no count is shown; the last queued module also has an empty queue but
        // _setupAt above 0, so it keeps its count.
        if (_setupQueue.Count == 0 && _setupAt == 0) _setupTotal = 0;
        _setupModule = module;
        _course = null;
        var label = "SETUP → " + NameOf(module)
                    + (_setupTotal > 1 ? " " + Lang.F("({0} из {1})", _setupAt, _setupTotal) : "");
        Begin(label, Door.InstallLine(module, update), Door.Install(module, update), true);
        // If Begin did not start the runner, no row should go on showing this module as
        // installing.
        if (!_runner.Running) _setupModule = "";
    }

    /// <summary>Ход установки: полоса внизу окна, строка активности и строка в составе.</summary>
    private void SetupCourse(DoorEvent said)
    {
        // Kept so a row rebuilt during the install starts from the latest progress instead of
        // "готовится…".
        _course = said;
        ProgressBar.IsIndeterminate = said.Share < 0;
        // Share is a fraction, negative when unknown; the bottom bar is clamped to 2..100 so it
        // stays visible: 0.005 shows 2, 1.3 shows 100.
        if (said.Share >= 0) ProgressBar.Value = Math.Max(2, Math.Min(100, said.Share * 100));
        var text = CourseText(said);
        ShowActivity(NameOf(said.Module) + "  ·  " + text, null);
        // Only set by ComponentBlock for the module being installed, and cleared when the sheet is
        // rebuilt.
        if (_courseRow is { } row)
        {
            row.Bar.IsIndeterminate = said.Share < 0;
            if (said.Share >= 0) row.Bar.Value = said.Share * 100;
            row.Step.Text = text;
        }
    }

    private static string CourseText(DoorEvent said)
    {
        // Parts appear only when their field is known: Steps 3, Step 2, Label "download", Share
        // 0.456 give "шаг 2 из 3: download  ·  46%"; an Item equal to the Label is not repeated.
        var parts = new List<string>();
        if (said.Steps > 0)
            parts.Add(Lang.F("шаг {0} из {1}", said.Step, said.Steps) + (said.Label.Length > 0 ? ": " + said.Label : ""));
        if (said.Item.Length > 0 && said.Item != said.Label)
            parts.Add(said.Item);
        if (said.Share >= 0)
            parts.Add(Math.Round(said.Share * 100).ToString(CultureInfo.InvariantCulture) + "%");
        if (said.BytesTotal > 0)
            parts.Add(Lang.F("{0} из {1}", BytesText(said.BytesDone), BytesText(said.BytesTotal)));
        if (said.Speed > 0)
            parts.Add(Lang.F("{0}/с", BytesText(said.Speed)));
        if (said.Eta >= 0)
            parts.Add(Lang.F("осталось {0}", LeftText(said.Eta)));
        return parts.Count > 0 ? string.Join("  ·  ", parts) : Lang.T("готовится…");
    }

    private async void SetupEnded(string outcome)
    {
        // The module is read before the fields are cleared, so every following check refers to the
        // install that just ended.
        var ended = _setupModule;
        _setupModule = "";
        _course = null;
        // A finished dictation module arms the session straight away.
        if (ended == "dictation" && outcome == "done")
            _dictation?.Session.Arm();
        // A model waiting for this module is switched to only when the install succeeded; the wait
        // is cleared either way.
        if (_installThenUse.Length > 0 && DictationModels.Of(_installThenUse).Module == ended)
        {
            if (outcome == "done") _dictation?.SetLocalModel(_installThenUse);
            _installThenUse = "";
        }
        RefreshChoices();
        // The component list is reread so the sheet shows the new state before the queue moves on.
        await LoadComponents(false);

        if (_setupQueue.Count == 0)
        {
            _setupTotal = _setupAt = 0;
            return;
        }

        // Success moves to the next module; any other outcome stops the queue.
        if (outcome == "done") { NextSetup(); return; }

        // The remaining modules are named in the status line, then the queue and counters are
        // reset.
        var rest = string.Join(", ", _setupQueue.Select(NameOf));
        _setupQueue.Clear();
        _setupTotal = _setupAt = 0;
        SetStatus(Lang.F("Установка остановлена, не поставлено: {0}. Причина - в журнале; продолжить - SETUP в шапке окна.", rest));
    }

    private void FillSetup()
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new TextBlock
        {
            Text = "SETUP", FontWeight = FontWeight.SemiBold, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(MachineBadge());
        SheetBody.Children.Add(head);

        // Cleared before the rows are rebuilt so progress never goes into a detached row;
        // ComponentBlock sets it again for the installing module.
        _courseRow = null;
        // Until the component list has been read, only the heading and a note are shown.
        if (_components == null)
        {
            Note("Состав ещё читается…");
            return;
        }

        // Components fill two columns with a 12-unit gap: even indexes open a row in column 0, odd
        // ones go to column 2, so five components make three rows with the last alone on the left.
        var components = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var ci = 0;
        foreach (var element in ComponentList())
        {
            if (ci % 2 == 0) components.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var block = ComponentBlock(element);
            Grid.SetRow(block, ci / 2);
            Grid.SetColumn(block, ci % 2 == 0 ? 0 : 2);
            components.Children.Add(block);
            ci++;
        }
        SheetBody.Children.Add(components);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
        var needed = Needed();
        // Buttons stay disabled while an install runs or a setup question is open.
        var idle = !_runner.Running && !_asking;
        if (needed.Count > 0)
        {
            var installAll = new Button { Classes = { "small", "run" }, Content = Lang.T("УСТАНОВИТЬ ВСЁ") };
            AutomationProperties.SetAutomationId(installAll, "setup_install_missing");
            ToolTip.SetTip(installAll, Lang.T("Поставить по порядку всё рекомендованное, чего ещё нет: сначала - вопросом, что и сколько будет скачано."));
            installAll.IsEnabled = idle;
            // AskSetup returns null when the question is declined, and then nothing starts.
            installAll.Click += async (_, _) => { var install = await AskSetup(false); if (install != null) StartSetup(install); };
            buttons.Children.Add(installAll);
        }

        var againButton = new Button { Classes = { "small" }, Content = Lang.T("ПРОВЕРИТЬ СНОВА") };
        AutomationProperties.SetAutomationId(againButton, "components_refresh");
        ToolTip.SetTip(againButton, Lang.T("Спросить программу снова, что стоит, и выпуски - есть ли новее. Сами выпуски спрашиваются не чаще раза в сутки."));
        againButton.IsEnabled = idle;
        againButton.Click += async (_, _) =>
        {
            // Disabled at once so a second click cannot start another reload while one is still
            // running.
            againButton.IsEnabled = false;
            SetStatus("Читаю состав программы и свежие выпуски…");
            await LoadComponents(true);
            SetStatus("Состав программы прочитан.");
        };
        buttons.Children.Add(againButton);

        if (needed.Count > 0)
            buttons.Children.Add(new TextBlock
            {
                Classes = { "note" },
                Text = TotalText(needed),
                VerticalAlignment = VerticalAlignment.Center,
            });

        // Когда спрашивались выпуски и не ответил ли GitHub.
        if (_components != null)
        {
            var error = Field(_components.Value, "release_error");
            // The check time is read as UTC and shown in local time in a fixed day.month.year
            // format.
            var checkedText = Field(_components.Value, "checked") is { Length: > 0 } say && DateTime.TryParse(say,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
                ? Lang.F("выпуски спрошены {0}", when.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture))
                : "";
            // A release error is appended to the check time, or shown alone when there is none.
            if (error.Length > 0) checkedText = (checkedText.Length > 0 ? checkedText + "; " : "")
                                                + Lang.F("GitHub сейчас не ответил ({0}) - спрошу позже, не раньше чем через час", error);
            if (checkedText.Length > 0)
                buttons.Children.Add(new TextBlock
                {
                    Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Text = checkedText,
                });
        }

        SheetBody.Children.Add(buttons);

        var (left, right) = Columns();
        left.Margin = right.Margin = new Thickness(0, 14, 0, 0);
        KeysCard(left);
        MicCard(right);
    }

    /// <summary>Строка состава одного компонента.</summary>
    private Control ComponentBlock(JsonElement component)
    {
        var id = Field(component, "id");
        var state = Field(component, "state");
        var advice = Field(component, "advice");
        var fresh = Field(component, "fresh");
        var version = Field(component, "version");
        var latest = Field(component, "latest");
        var installed = state == "installed";
        var restorable = Field(component, "action") == "restore";
        // Stale means installed but marked "old"; installing only while the runner runs this very
        // module.
        var stale = installed && fresh == "old";
        var installing = _setupModule == id && _runner.Running;

        // Columns: icon, name and version filling the rest, size, action button.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("22,*,Auto,Auto") };

        void Put(Control control, int column)
        {
            Grid.SetColumn(control, column);
            head.Children.Add(control);
        }

        Put(Face(id, 13), 0);

        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        caption.Children.Add(new TextBlock { Text = Said(component, "name"), FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (installed && version != "")
            caption.Children.Add(new TextBlock { Classes = { "caption" }, Text = version, VerticalAlignment = VerticalAlignment.Center });
        Put(caption, 1);

        Put(new TextBlock { Classes = { "caption" }, Text = SizeText(Megabytes(component)), Margin = new Thickness(8, 0) }, 2);

        var change = new Button
        {
            Classes = { "small" },
            Margin = new Thickness(4, 0, 0, 0),
            Content = Lang.T(restorable ? "ВОССТАНОВИТЬ" : stale && Flag(component, "updatable") ? "ОБНОВИТЬ" : installed ? "ПОСТАВИТЬ ЗАНОВО" : "УСТАНОВИТЬ"),
        };
        // && binds tighter than ||: highlighted when a recommended component is missing or an
        // update can be applied.
        if (!installed && advice == "recommended" || stale && Flag(component, "updatable"))
            change.Classes.Add("run");
        AutomationProperties.SetAutomationId(change, "install_" + id);
        ToolTip.SetTip(change, Lang.F("Запустить {0}: ход установки - здесь и на полосе внизу окна, СТОП прерывает её.", Field(component, "script")));
        change.IsEnabled = !_runner.Running && !_asking;
        // Captured once so the click installs as an update only in the stale, updatable case.
        var update = stale && Flag(component, "updatable");
        change.Click += (_, _) => Install(id, update);
        Put(change, 3);

        var dot = new Ellipse { Classes = { "dot" }, Margin = new Thickness(0, 0, 6, 0) };
        // At most one dot colour applies: ok for installed and current, warn for stale, bad for a
        // missing recommended one.
        dot.Classes.Set("ok", installed && !stale);
        dot.Classes.Set("warn", stale);
        dot.Classes.Set("bad", !installed && advice == "recommended");

        var status = new List<string> { Lang.T(installing ? "ставится" : installed ? "установлен" : "не установлен") };
        if (stale)
            status.Add(Lang.F("есть новее: {0}", latest) + (Flag(component, "updatable") ? "" : " - " + Lang.T("переход после проверки")));
        else if (installed && fresh == "fresh")
            status.Add(Lang.T("свежий"));
        status.Add(Lang.T(advice switch { "recommended" => "рекомендуется", "optional" => "по желанию", _ => "этой машине не нужен" }));
        // Checked only once keys have loaded, so an unread key list raises no warning.
        if (id == "gpu" && _keys != null && !HasKey("huggingface"))
            status.Add(Lang.T("нужен ключ Hugging Face - ниже, в КЛЮЧАХ СЕРВИСОВ"));

        var headbar = new DockPanel { Margin = new Thickness(22, 2, 0, 0) };
        headbar.Children.Add(dot);
        headbar.Children.Add(new TextBlock { Classes = { "caption" }, Text = string.Join(" · ", status), TextWrapping = TextWrapping.Wrap });

        var why = new TextBlock
        {
            Classes = { "note" }, Text = Said(component, "about"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 2, 0, 0),
        };

        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(headbar);
        body.Children.Add(why);
        // The installing row gets its own bar and step line and is registered in _courseRow, so
        // later progress events update it directly.
        if (installing)
        {
            var course = new ProgressBar
            {
                Minimum = 0, Maximum = 100, Height = 4, MinHeight = 4, Margin = new Thickness(22, 6, 0, 0),
                IsIndeterminate = _course == null || _course.Share < 0,
            };
            if (_course is { Share: >= 0 } said) course.Value = said.Share * 100;
            var step = new TextBlock
            {
                Classes = { "caption" }, Margin = new Thickness(22, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = _course is { } known ? CourseText(known) : Lang.T("готовится…"),
            };
            body.Children.Add(course);
            body.Children.Add(step);
            _courseRow = (course, step);
        }

        // A component this machine does not need and does not have is dimmed.
        var box = new Border { Classes = { "subcard" }, Margin = new Thickness(0, 0, 0, 8), Opacity = advice == "not_needed" && !installed ? 0.55 : 1.0, Child = body };
        AutomationProperties.SetAutomationId(box, "component_" + id);
        return box;
    }

    /// <summary>
    /// Подпись машины вверху - система · процессор · видеокарты · память · диск.
    /// Нажатие копирует все сведения о машине текстом.
    /// </summary>
    private Control MachineBadge()
    {
        var lines = MachineLines();
        // Keeps the processor's first comma part, drops trademark marks and shortens the brand
        // prefix.
        var processor = lines.TextOf(Lang.T("Процессор")).Split(',')[0].Replace("(R)", "").Replace("(TM)", "")
                                           .Replace("12th Gen ", "").Replace("Intel Core", "Intel").Trim();
        var gpus = lines.Where(line => line.Name == Lang.T("Видеокарта")).Select(line => line.Text.Replace("(R)", "").Replace("(TM)", "").Trim()).ToList();
        // The system entry keeps its first comma part, with " Professional" shortened to " Pro".
        var parts = new List<string> { lines.TextOf("Windows").Split(',')[0].Replace(" Professional", " Pro") };
        if (processor.Length > 0) parts.Add(processor);
        parts.AddRange(gpus);
        if (lines.TextOf(Lang.T("Память")) is { Length: > 0 } memory) parts.Add(memory);
        if (lines.TextOf(Lang.T("Диск программы")) is { Length: > 0 } disk) parts.Add(disk);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(Icons.Sign("gpu"));
        content.Children.Add(new TextBlock
        {
            Classes = { "caption", "version" },
            Text = string.Join("  ·  ", parts.Where(part => part.Length > 0)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 900,
        });
        content.Children.Add(Icons.Sign("copy"));
        var badge = new Button
        {
            Classes = { "small" }, Content = content, VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip lists every machine line in full, above the trimmed badge text.
        ToolTip.SetTip(badge, string.Join("\n", lines.Select(line => line.Name + ": " + line.Text)) + "\n\n" + Lang.T("Нажать - скопировать сведения о машине текстом, для сообщения об ошибке."));
        AutomationProperties.SetAutomationId(badge, "system_copy");
        badge.Click += async (_, _) =>
        {
            // No clipboard is available outside a top-level window, and then the click does
            // nothing.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return;
            // The copied text puts one line per item as "name - text", for pasting into an error
            // report.
            await clipboard.SetTextAsync(string.Join("\n", lines.Select(line => Lang.F("{0} - {1}", line.Name, line.Text))));
            SetStatus("Состав системы скопирован.");
        };
        return badge;
    }
}
