using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

namespace GalvaRia.Tests.UI;

/// <summary>One headless Avalonia session for the whole test run; UI work is dispatched onto it.</summary>
public static class HeadlessSession
{
    /// <summary>The Fluent theme templates the controls as the programs do.</summary>
    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        // Popups get their own top level, as on a desktop, for the shell menus that ask for one.
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { OverlayPopups = false });
    }

    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(TestApp)));

    public static void Run(Action action) =>
        Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}
