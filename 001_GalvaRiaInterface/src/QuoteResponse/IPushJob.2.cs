/*
 * Push job contract: a non-generic Stop plus a typed Pushed event whose handler receives the job
 * itself and its data.
 */
namespace GalvaRia.Interface.QuoteResponse;

public delegate void PushedEventHandler<TPushData>(IPushJob<TPushData> pushJob, TPushData data);

public interface IPushJob
{
    void Stop();
}

public interface IPushJob<TPushData> : IPushJob
{
    event PushedEventHandler<TPushData> Pushed;
}
