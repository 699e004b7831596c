using GalvaRia.Product.Shell;

namespace GalvaRia.FenvoTix.Desktop.AI;

/// <summary>
/// The AI runtime the desktop app starts before its login window: it builds the shell after
/// login, stops on request and lets the WebViews finish before the app shuts down.
/// </summary>
internal interface IAiRuntimeHost : IAsyncDisposable
{
    AiShellWindow CreateShell();

    void RequestStop();

    Task PrepareWebViewShutdownAsync();
}
