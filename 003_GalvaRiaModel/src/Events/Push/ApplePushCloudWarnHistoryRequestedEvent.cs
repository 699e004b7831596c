/*
 * Empty marker class with no data, so the event type alone carries the signal.
 */
namespace GalvaRia.Model.Events.Push;

public sealed class ApplePushCloudWarnHistoryRequestedEvent;
