/*
 * Opens a real window in a headless session and asks HostControlPlatform to run an article.open
 * request. The request is built from JSON with a surface id, URL and title. The dispatch delegate
 * runs each action at once, and the test blocks on Result and expects the Unsupported error code.
 */
using System.Text.Json;
using Avalonia.Controls;
using GalvaRia.Ai.Runtime;
using GalvaRia.FenvoTix.Desktop.AI.Dsh;
using GalvaRia.Tests.UI;
using Xunit;

namespace GalvaRia.Tests.FenvoTixDesktop;

public class HostControlPlatformTests
{
    [Fact]
    public void AnArticleOpenRequestIsHandedToTheArticleTabs()
    {
        HeadlessSession.Run(() =>
        {
            var window = new Window();
            window.Show();
            var view = new Border();
            using var platform = new HostControlPlatform(() => window, () => view);
            using var request = JsonDocument.Parse(
                """{"surfaceId":"main","url":"https://news.finportal.example/a.html","title":"资讯"}""");

            var result = platform.ExecuteAsync("article.open", request.RootElement, 1, action => action(), CancellationToken.None).Result;

            // Off macOS 14 the article tabs answer Unsupported; an unrouted type is Denied.
            Assert.Equal(HostControlErrorCode.Unsupported, result.Error);
            window.Close();
        });
    }
}
