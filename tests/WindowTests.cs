/*
 * Builds MainWindow on Avalonia's headless platform inside one session shared by both tests. Each
 * test body is dispatched to that session's UI thread and waited on. The first test checks that
 * language and theme choices carry into a new window, and that an unreadable settings file falls
 * back to Russian. The second opens, switches and closes the settings and about sheets.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FendeLix.Core;
using Xunit;

namespace FendeLix.Tests;

/// <summary>The main window on Avalonia's headless platform, with the program's own App.</summary>
public class WindowTests
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App));

    /// <summary>
    /// Menu items listen for MenuItem.ClickEvent and buttons for Button.ClickEvent, so the event is
    /// picked by control type.
    /// </summary>
    private static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(button is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// Each section button's content is a panel whose first child panel ends in the label
    /// TextBlock. These casts throw if that layout changes.
    /// </summary>
    private static IEnumerable<string> SectionNames(MainWindow window) =>
        window.SectionRow.Children.OfType<ToggleButton>().Select(b => ((TextBlock)((StackPanel)((StackPanel)b.Content!).Children[0]).Children[^1]).Text!);

    [Fact]
    public void EnglishAndTheThemeAreRememberedAndABrokenSettingsFileStartsInRussian()
    {
        var root = Stands.Scratch();
        Session.Dispatch(() =>
        {
            Program.Run.DataRoot = root;
            var window = new MainWindow(null);
            Assert.Equal(["ДИКТОВКИ", "ФАЙЛЫ", "ЗАПИСИ"], SectionNames(window));
            Click(window.LangEn);
            Click(window.ThemeLight);
            Assert.Equal(["DICTATIONS", "FILES", "RECORDINGS"], SectionNames(window));

            var again = new MainWindow(null);
            Assert.True(again.LangEn.IsChecked);
            Assert.True(again.ThemeLight.IsChecked);
            Assert.Equal("Journal", Lang.T("Журнал"));

            File.WriteAllText(Path.Combine(Paths.Config, "settings.json"), "{ broken");
            // Lang still answers in English from the clicks above. So the language is reapplied
            // from the freshly loaded unreadable settings, which must give Russian.
            Lang.Set(Settings.Load().LanguageInUse);
            var broken = new MainWindow(null);
            Assert.True(broken.LangRu.IsChecked);
            Assert.Equal(["ДИКТОВКИ", "ФАЙЛЫ", "ЗАПИСИ"], SectionNames(broken));
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void SheetsOpenOverTheSectionsAndToggleClosed()
    {
        Session.Dispatch(() =>
        {
            Program.Run.DataRoot = Stands.Scratch();
            var window = new MainWindow(null);
            Click(window.SheetSettings);
            Assert.True(window.SheetHost.IsVisible);
            Assert.Contains(window.SheetBody.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "SETTINGS");
            // Opening about replaces the settings sheet and unchecks its button. Clicking about
            // again hides the host.
            Click(window.SheetAbout);
            Assert.Contains(window.SheetBody.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "ABOUT");
            Assert.False(window.SheetSettings.IsChecked);
            Click(window.SheetAbout);
            Assert.False(window.SheetHost.IsVisible);
        }, CancellationToken.None).Wait();
    }
}
