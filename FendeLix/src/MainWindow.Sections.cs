using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FendeLix.Core;

namespace FendeLix;

/// <summary>The three sections: dictations with the choices, files, recordings.</summary>
public partial class MainWindow
{
    private void WireDictations()
    {
        _findWait.Tick += (_, _) => { _findWait.Stop(); LoadDictations(); };
    }

    private void DictationsSection(StackPanel body)
    {
        _choicesCard = new Border { Classes = { "subcard" } };
        body.Children.Add(_choicesCard);
        RefreshChoices();
        _dictationFind = new TextBox { Watermark = Lang.T("найти в диктовках"), Text = _dictationFind?.Text ?? "" };
        AutomationProperties.SetAutomationId(_dictationFind, "dictation_find");
        _dictationFind.TextChanged += (_, _) => { _findWait.Stop(); _findWait.Start(); };
        body.Children.Add(_dictationFind);
        _dictationList = new StackPanel { Spacing = 6 };
        body.Children.Add(_dictationList);
        LoadDictations();
    }

    /// <summary>The history from the library, read on the disk thread; a later ask wins over an earlier one.</summary>
    private void LoadDictations()
    {
        var ask = ++_dictationAsk;
        var find = (_dictationFind.Text ?? "").Trim();
        Journal.Post(() =>
        {
            var found = Library.Current?.Dictations(find, 200) ?? [];
            Dispatcher.UIThread.Post(() =>
            {
                if (ask != _dictationAsk) return;
                _dictations = found;
                FillDictations();
            });
        });
    }

    private void FillDictations()
    {
        _dictationList.Children.Clear();
        if (_dictations.Count == 0)
            _dictationList.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("Диктовок пока нет: Right Alt + F12 в любом окне.") });
        foreach (var record in _dictations)
        {
            var head = Row(new TextBlock { Classes = { "caption", "num" }, Text = record.Created.ToString("dd.MM HH:mm:ss", CultureInfo.InvariantCulture) },
                new TextBlock { Classes = { "caption" }, Text = Lang.T(record.Outcome) },
                new TextBlock { Classes = { "caption" }, Text = record.Engine + (record.Mode is { Length: > 0 } m && m != "raw" ? " · " + Lang.T(TextModes.TitleOf(m)) : "") });
            var copy = Small("КОПИРОВАТЬ", async () => await Copy(record.Pasted, "Текст скопирован."), "dictation_copy");
            head.Children.Add(copy);
            if (record.Audio.Length > 0)
            {
                var play = Small(_playingId == record.Id ? "СТОП" : "СЛУШАТЬ", () => { }, "dictation_play");
                play.Click += (_, _) => Play(record, play);
                head.Children.Add(play);
            }
            var item = new StackPanel { Spacing = 2 };
            item.Children.Add(head);
            item.Children.Add(new SelectableTextBlock
            {
                Text = record.Pasted.Length > 0 ? record.Pasted : record.Error,
                TextWrapping = TextWrapping.Wrap,
            });
            _dictationList.Children.Add(new Border { Classes = { "subcard" }, Child = item });
        }
    }

    /// <summary>Plays a dictation's WAV, or stops the one playing; a failure is said in the status.</summary>
    private void Play(DictationRecord record, Button button)
    {
        bool same = _playingId == record.Id;
        _player?.Dispose();
        _playing?.Dispose();
        _player = null;
        _playing = null;
        _playingId = "";
        if (_playButton is not null) _playButton.Content = Lang.T("СЛУШАТЬ");
        if (same) return;
        try
        {
            _playing = new NAudio.Wave.WaveFileReader(Path.Combine(Paths.Root, record.Audio));
            _player = new NAudio.Wave.WasapiOut();
            _player.Init(_playing);
            _player.PlaybackStopped += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_playingId != record.Id) return;
                _playingId = "";
                button.Content = Lang.T("СЛУШАТЬ");
            });
            _player.Play();
            _playingId = record.Id;
            _playButton = button;
            button.Content = Lang.T("СТОП");
        }
        catch (Exception ex)
        {
            _playing?.Dispose();
            _playing = null;
            _player = null;
            SetStatus(Lang.F("Не проиграть: {0}", ex.Message));
        }
    }

    /// <summary>A phrase written to disk shows at once when the history is on screen.</summary>
    private void Recorded(DictationRecord record)
    {
        if (_section == "dictations" && _sheet.Length == 0) LoadDictations();
    }

    private void WireChoices()
    {
        if (_dictation is { } dictation) dictation.Changed += () => Dispatcher.UIThread.Post(RefreshChoices);
    }

    /// <summary>The choices card: engine, local model (installed first when needed), mode, the service's address and models.</summary>
    private void RefreshChoices()
    {
        if (_choicesCard is null || _dictation is not { } dictation) return;
        var config = dictation.Config;
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Classes = { "cardtitle" }, Text = Lang.T("ДИКТОВКА") });
        var state = dictation.Session.Now;
        body.Children.Add(new TextBlock { Classes = { "note" }, TextWrapping = TextWrapping.Wrap,
            Text = state.State == State.Off ? Lang.F("Диктовка выключена: {0}", Lang.T(state.Text)) : Lang.T("Right Alt + F12 - диктовать в окно с фокусом; Right Alt + F11 - запись.") });

        RadioButton Choice(string group, string id, string title, bool chosen, bool enabled, Action pick)
        {
            var radio = new RadioButton { GroupName = group, Content = title, IsChecked = chosen, IsEnabled = enabled };
            AutomationProperties.SetAutomationId(radio, group + "_" + id);
            radio.IsCheckedChanged += (_, _) => { if (radio.IsChecked == true && !chosen) pick(); };
            return radio;
        }

        var engines = Row(new TextBlock { Text = Lang.T("Движок:"), Width = 90, VerticalAlignment = VerticalAlignment.Center });
        foreach (var engine in DictationConfig.Engines)
        {
            var provider = DictationConfig.ProviderOf(engine);
            var ready = provider.Length == 0 || CloudKeys.Has(Paths.Root, provider);
            var title = engine == "local" ? Lang.T("на этой машине") : DictationConfig.TitleOf(engine) + (ready ? "" : " - " + Lang.T("нет ключа"));
            engines.Children.Add(Choice("engine", engine, title, config.Engine == engine, ready, () => dictation.SetEngine(engine)));
        }
        body.Children.Add(engines);

        var models = Row(new TextBlock { Text = Lang.T("Модель:"), Width = 90, VerticalAlignment = VerticalAlignment.Center });
        foreach (var model in DictationModels.All)
        {
            var installed = File.Exists(Recognition.EnginePath(model.Module)) && File.Exists(Path.Combine(Paths.Root, model.File));
            var title = Lang.T(model.Title) + (installed ? "" : _installThenUse == model.Id ? " - " + Lang.T("ставится") : " - " + Lang.T("поставить"));
            models.Children.Add(Choice("model", model.Id, title, config.LocalModel == model.Id, !_runner.Running || installed, () =>
            {
                if (installed) { dictation.SetLocalModel(model.Id); return; }
                // The model is switched to once its component is in: SetupEnded does it.
                _installThenUse = model.Id;
                Install(model.Module);
                RefreshChoices();
            }));
        }
        body.Children.Add(models);

        var problem = TextModes.Problem(Paths.Root, config);
        var modes = new WrapPanel();
        modes.Children.Add(new TextBlock { Text = Lang.T("Режим:"), Width = 90, VerticalAlignment = VerticalAlignment.Center });
        foreach (var mode in TextModes.Modes)
        {
            var works = mode == "raw" || problem.Length == 0;
            var radio = Choice("mode", mode, Lang.T(TextModes.TitleOf(mode)) + (works ? "" : " - " + problem), config.Mode == mode, works, () => dictation.SetMode(mode));
            radio.Margin = new Thickness(0, 0, 8, 0);
            modes.Children.Add(radio);
        }
        body.Children.Add(modes);

        var url = new TextBox { Text = config.CloudUrl, MinWidth = 260 };
        CommitOnLeave(url, true, config.CloudUrl, text => { config.CloudUrl = text; config.Save(); });
        var speech = new TextBox { Text = config.CloudModel, MinWidth = 120 };
        CommitOnLeave(speech, false, config.CloudModel, text => { config.CloudModel = text; config.Save(); });
        var words = new TextBox { Text = config.TextModel, MinWidth = 120 };
        CommitOnLeave(words, false, config.TextModel, text => { config.TextModel = text; config.Save(); });
        body.Children.Add(Row(new TextBlock { Text = Lang.T("Сервис:"), Width = 90, VerticalAlignment = VerticalAlignment.Center }, url, speech, words));
        _choicesCard.Child = body;
        _choicesOf = config.Engine + config.LocalModel + config.Mode;
    }

    private void WireRecordings()
    {
        _recordClock.Tick += (_, _) =>
        {
            if (_dictation is { } dictation && _recordTime is not null)
                _recordTime.Text = dictation.Recorder.Elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        };
        if (_dictation is { } owner)
            owner.Recorder.Changed += snapshot => Dispatcher.UIThread.Post(() =>
            {
                if (snapshot.State is RecState.Recording or RecState.Paused) _recordClock.Start(); else _recordClock.Stop();
                if (snapshot.Error.Length > 0) SetStatus(Lang.F("Запись не сохранена: {0}", snapshot.Error));
                if (_section == "recordings" && _sheet.Length == 0) ShowSection();
            });
    }

    private void RecordingsSection(StackPanel body)
    {
        var recorder = _dictation?.Recorder;
        var state = recorder?.State ?? RecState.Idle;
        _recordTime = new TextBlock { Classes = { "num" }, FontSize = 20, VerticalAlignment = VerticalAlignment.Center,
            Text = (recorder?.Elapsed ?? TimeSpan.Zero).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) };
        _recordBar = Row(Small(state == RecState.Idle ? "ЗАПИСЬ" : "СТОП", () => _dictation?.ToggleRecording(), "record_toggle"));
        if (state is RecState.Recording or RecState.Paused)
        {
            _recordBar.Children.Add(Small(state == RecState.Paused ? "ДАЛЬШЕ" : "ПАУЗА", () => _dictation?.PauseRecording(), "record_pause"));
            _recordBar.Children.Add(Small("ОТМЕНИТЬ", () => _dictation?.StopRecording(keep: false), "record_cancel"));
        }
        _recordBar.Children.Add(_recordTime);
        _recordBar.Children.Add(new TextBlock { Classes = { "note" }, VerticalAlignment = VerticalAlignment.Center,
            Text = Lang.T(state switch { RecState.Recording => "Запись", RecState.Paused => "Пауза", RecState.Saving => "Сохраняю запись…", _ => "Right Alt + F11 - запись в библиотеку" }) });
        if (_dictation is null) _recordBar.IsEnabled = false;
        body.Children.Add(_recordBar);
        _recordingList = new StackPanel { Spacing = 6 };
        body.Children.Add(_recordingList);
        Journal.Post(() =>
        {
            var found = Library.Current?.Items("recording", 200) ?? [];
            Dispatcher.UIThread.Post(() => FillRecordings(found));
        });
    }

    private void FillRecordings(List<Library.Item> found)
    {
        _recordings = found;
        _recordingList.Children.Clear();
        if (found.Count == 0) _recordingList.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("Записей пока нет.") });
        foreach (var item in found)
        {
            var path = Path.Combine(Paths.Root, item.File);
            _recordingList.Children.Add(new Border
            {
                Classes = { "subcard" },
                Child = Row(new TextBlock { Classes = { "num" }, Text = item.Created.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = item.Title, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Classes = { "caption" }, Text = TimeSpan.FromSeconds(item.Seconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center },
                    Small("ПАПКА", () => OpenFolder(Path.GetDirectoryName(path)!), "recording_open"),
                    Small("ПУТЬ", async () => await Copy(path, "Путь скопирован."), "recording_copy")),
            });
        }
    }

    private static string FileSetsPath => Path.Combine(Paths.Config, "files.json");

    /// <summary>The options of a files run as they were last chosen.</summary>
    private void LoadFileSets()
    {
        _sets.Clear();
        try
        {
            if (File.Exists(FileSetsPath))
                foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FileSetsPath)) ?? [])
                    _sets[key] = value;
        }
        catch (JsonException) { }
    }

    private void FilesSection(StackPanel body)
    {
        if (!_told.HasValue)
        {
            body.Children.Add(new TextBlock { Classes = { "note" }, TextWrapping = TextWrapping.Wrap,
                Text = Lang.T(Door.Ready ? "Движок файлов ещё не ответил." : "Движок файлов недоступен: файлы не обработать, диктовка работает.") });
            return;
        }
        var told = _told.Value;
        var path = new TextBox { Watermark = Lang.T("путь к файлу и Enter"), MinWidth = 360 };
        AutomationProperties.SetAutomationId(path, "files_path");
        path.KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            AddInputs([(path.Text ?? "").Trim().Trim('"')]);
        };
        var pick = Small("ДОБАВИТЬ ФАЙЛЫ", async () =>
        {
            var chosen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true });
            AddInputs(chosen.Select(file => file.TryGetLocalPath()).OfType<string>());
        }, "files_add");
        body.Children.Add(Row(pick, path));
        body.Children.Add(new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap,
            Text = Lang.F("Движок {0}; берёт: {1}", Field(told, "version"),
                told.TryGetProperty("inputs", out var inputs) ? string.Join(" ", inputs.EnumerateArray().Select(i => i.GetString())) : "") });

        _fileList = new StackPanel { Spacing = 4 };
        foreach (var input in _inputs)
        {
            var remove = Small("×", () => { _inputs.Remove(input); ShowSection(); }, "files_remove");
            remove.IsEnabled = !_runner.Running;
            _fileList.Children.Add(Row(remove, new TextBlock { Text = input, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }));
        }
        body.Children.Add(_fileList);

        if (told.TryGetProperty("options", out var options))
            foreach (var option in options.EnumerateArray())
            {
                var id = Field(option, "id");
                var values = option.GetProperty("values").EnumerateArray().Select(v => v.GetString() ?? "").ToList();
                var box = new ComboBox { ItemsSource = values, SelectedItem = _sets.GetValueOrDefault(id, Field(option, "default")), MinWidth = 140 };
                box.SelectionChanged += (_, _) =>
                {
                    if (box.SelectedItem is not string value) return;
                    _sets[id] = value;
                    Directory.CreateDirectory(Paths.Config);
                    File.WriteAllText(FileSetsPath, JsonSerializer.Serialize(_sets));
                };
                body.Children.Add(Row(new TextBlock { Text = Said(option, "title"), Width = 160, VerticalAlignment = VerticalAlignment.Center }, box));
            }

        _runFiles = Small("РАСПОЗНАТЬ", RunFiles, "files_run");
        _runFiles.Classes.Add("run");
        _runFiles.IsEnabled = !_runner.Running && Door.Ready;
        body.Children.Add(_runFiles);
        _fileStatesList = new StackPanel { Spacing = 4 };
        foreach (var (file, (state, score)) in _fileStates)
            _fileStatesList.Children.Add(Row(new TextBlock { Classes = { "num" }, Text = Lang.T(state), Width = 110 },
                new TextBlock { Classes = { "caption" }, Text = score >= 0 ? score.ToString("0.00", CultureInfo.InvariantCulture) : "", Width = 40 },
                new TextBlock { Text = file, TextTrimming = TextTrimming.CharacterEllipsis }));
        body.Children.Add(_fileStatesList);
    }

    private void AddInputs(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            if (!File.Exists(file)) { SetStatus(Lang.F("Нет такого файла: {0}", file)); continue; }
            if (!_inputs.Contains(file)) _inputs.Add(file);
        }
        ShowSection();
    }

    private void RunFiles()
    {
        if (_inputs.Count == 0)
        {
            SetStatus("Добавьте файлы: распознавать нечего.");
            return;
        }
        foreach (var file in _inputs) _fileStates[file] = ("ждёт", -1);
        Begin(Lang.F("ФАЙЛЫ → {0}", _inputs.Count), Door.RunLine(_inputs, _sets), Door.Run(_inputs, _sets), false);
        ShowSection();
    }

    /// <summary>One file's progress; a finished file goes to the library as a "file" item.</summary>
    private void FileCourse(DoorEvent said)
    {
        _fileStates[said.File] = (said.State, said.Score);
        if (said.Share >= 0) { ProgressBar.IsIndeterminate = false; ProgressBar.Value = said.Share * 100; }
        ShowActivity(Path.GetFileName(said.File) + "  ·  " + Lang.T(said.State) + (said.Item.Length > 0 ? "  ·  " + said.Item : ""), null);
        if (said.State == "done")
        {
            var item = new Library.Item(Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(said.File)))[..16],
                "file", DateTime.Now, Path.GetFileName(said.File), said.File, said.Text, said.Seconds);
            Journal.Post(() => Library.Current?.Put(item));
        }
        if (_section == "files" && _sheet.Length == 0) ShowSection();
    }

    private void FilesEnded(string outcome)
    {
        if (_section == "files" && _sheet.Length == 0) ShowSection();
    }
}

/// <summary>A word of the dictionary list the window keeps a place for.</summary>
public sealed record WordRow;
