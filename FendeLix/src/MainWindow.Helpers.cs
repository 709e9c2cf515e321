/*
 * Helpers for the main window: one starts a window, optionally at the OffScreen position, one
 * wires a text box so its edit is saved on focus loss or Enter, and one reads the chosen log on a
 * worker thread before filling the log view.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendeLix.Core;

namespace FendeLix
{
    public partial class MainWindow : Window
    {
        static async void StartUpFrom(MainWindow window, bool offScreen)
        {
            if (offScreen) window.Position = OffScreen;
            await window.StartUp();
        }

        // Поле сохраняет значение, когда из него уходят или жмут Enter.
        void CommitOnLeave(TextBox box, bool url, string value, Action<string> keep)
        {
            void Commit()
            {
                string text = (box.Text ?? "").Trim();
                if (url) text = text.TrimEnd('/');
                if (text.Length == 0 || text == (url ? value.Trim().TrimEnd('/') : value.Trim())) return;
                if (url && !Uri.TryCreate(text, UriKind.Absolute, out _))
                {
                    SetStatus(Lang.F("Не адрес: {0}", text));
                    return;
                }
                // The captured value is updated, so later commits from this box compare against
                // the newest saved text rather than the starting one.
                value = text;
                keep(text);
                SetStatus(Lang.F(url ? "Адрес: {0}" : "Модель: {0}", text));
            }

            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        }

        async void LoadLog(ScrollViewer scroll)
        {
            string file = _logChosen;
            if (file.Length == 0 || _logText is null) return;
            List<string> lines;
            try
            {
                lines = await Task.Run(() => ReadLogLines(file));
            }
            catch (Exception ex)
            {
                _logText.Text = Lang.F("Журнал не прочитан: {0}", ex.Message);
                return;
            }
            // Пока читали, могли выбрать другой журнал.
            if (file != _logChosen) return;
            _logLines = lines;
            FillLog();
            // Scrolling is queued at Background priority so it runs after the current UI work
            // queued by filling the log.
            Dispatcher.UIThread.Post(scroll.ScrollToEnd, DispatcherPriority.Background);
        }
    }
}
