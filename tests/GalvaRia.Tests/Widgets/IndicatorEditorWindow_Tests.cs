/*
 * Checks that the indicator editor's alert list keeps a scroll position away from the selected
 * alert. The list is built by invoking the private BuildWarningProperties on an editor whose
 * constructors never ran, with twenty alerts in a small window. The test selects the first alert,
 * scrolls down and checks that the offset stays.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalvaRia.Model.Indicator;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.IndicatorEditor;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class IndicatorEditorWindow_Tests
{
    /// <summary>
    /// After an alert entry is selected, the user can still scroll the alert list away from it;
    /// the list does not snap back to the selected entry on every scroll.
    /// </summary>
    [Fact]
    public void AlertListScrollsAwayFromTheSelectedEntry()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRia.UI.ThemeManager.Current.Initialize(Application.Current!);
            // No constructor runs, so only what BuildWarningProperties sets up is exercised.
            var editor = (IndicatorEditorWindow)RuntimeHelpers.GetUninitializedObject(typeof(IndicatorEditorWindow));
            // Twenty alerts, each with a numbered name, a line number and a one-line formula.
            var model = new IndicatorModel
            {
                NoticeFunctions = Enumerable.Range(1, 20)
                    .Select(i => new IndicatorNoticeModel { Name = $"预警{i}", LineNumber = i, Formula = $"X{i}:=C>O;" })
                    .ToList()
            };
            var build = typeof(IndicatorEditorWindow).GetMethod("BuildWarningProperties", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var list = (ScrollViewer)build.Invoke(editor, [model])!;
            var window = new Window { Content = list, Width = 300, Height = 200 };
            window.Show();
            try
            {
                Dispatcher.UIThread.RunJobs();
                // Clicking the first alert button in the list's panel selects it.
                var first = ((Panel)list.Content!).Children.OfType<Button>().First();
                first.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();

                // Scrolls 60 down from the selected entry; after the queued work runs, the offset
                // must still be 60.
                list.Offset = new Vector(0, 60);
                Dispatcher.UIThread.RunJobs();

                Assert.Equal(60, list.Offset.Y);
            }
            finally
            {
                window.Close();
            }
        });
    }
}
