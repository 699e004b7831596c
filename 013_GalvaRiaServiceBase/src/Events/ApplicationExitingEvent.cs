namespace GalvaRia.ServiceBase.Events;

/// <summary>
/// Published on <see cref="GalvaRiaEventBus.Shared"/> when the application starts to exit, so
/// services can flush their state.
/// </summary>
public sealed class ApplicationExitingEvent
{
}
