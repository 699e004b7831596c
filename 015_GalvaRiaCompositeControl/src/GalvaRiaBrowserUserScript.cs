/*
 * Pairs a page script with the handler name and callback for its messages.
 */
namespace GalvaRia.CompositeControl;

public sealed record GalvaRiaBrowserUserScript(
    string Script,
    string MessageHandlerName,
    Action<string> MessageReceived,
    int MaximumMessageLength = 16 * 1024);
