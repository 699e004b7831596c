/*
 * Wraps a whole GmsPushEnvelope, which starts as a fresh instance rather than null when not set.
 */
using GalvaRia.Model.Gms;

namespace GalvaRia.Model.Events.Gms;

public sealed class GmsRawPushedEvent
{
    public GmsPushEnvelope Envelope { get; init; } = new();
}
