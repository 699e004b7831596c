/*
 * Callback signature that hands subscribers both the push job and each pushed data item.
 */
namespace GalvaRia.Interface.QuoteResponse;

public delegate void PushedEventHandler<TPushData>(IPushJob<TPushData> pushJob, TPushData data);
