using Avalonia;
using Avalonia.Headless;

namespace GalvaRia.Tests.UI;

/// <summary>One headless Avalonia session for the whole test run; UI work is dispatched onto it.</summary>
public static class HeadlessSession
{
    public sealed class TestApp : Application
    {
    }

    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(TestApp)));

    public static void Run(Action action) =>
        Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}
