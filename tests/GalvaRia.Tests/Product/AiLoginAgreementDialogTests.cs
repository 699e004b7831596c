/*
 * Opens the login agreement dialog over a headless owner window, clicks one of its buttons by
 * label and checks the result the dialog closes with.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalvaRia.Product.Login;
using GalvaRia.Tests.UI;
using Xunit;

namespace GalvaRia.Tests.Product;

public class AiLoginAgreementDialogTests
{
    [Theory]
    [InlineData("同意", true)]
    [InlineData("不同意", null)]
    public void OnlyAgreeClosesTheConsentDialogWithTrue(string action, bool? expected)
    {
        HeadlessSession.Run(() =>
        {
            var owner = new Window();
            owner.Show();
            var dialog = new AiLoginAgreementDialog();
            var shown = dialog.ShowDialog<bool?>(owner);
            // ShowDialog returns a pending task; draining the dispatcher runs the queued work so
            // the dialog is open before its buttons are searched.
            Dispatcher.UIThread.RunJobs();

            var button = dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, action));
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            Assert.True(shown.IsCompleted);
            // The disagree button closes the dialog with null, not false.
            Assert.Equal(expected, shown.Result);
            owner.Close();
        });
    }
}
