/*
 * Plain data holder for one watch-assist entry: timing, the kind of unusual activity, the
 * security's identity and trade figures. It starts as BigBuy with Security.BadSecurity until those
 * are assigned.
 */
using System;
using GalvaRia.Model;

namespace GalvaRia.Business.WatchAssist;

public class WatchAssistItemDataModel
{
    public long Timestamp { get; set; }

    public DateTime Time { get; set; }

    public WatchAssistKey UnusualName { get; set; } = WatchAssistKey.BigBuy;

    public virtual string Name { get; set; }

    public string FullCode { get; set; }

    public Security Security { get; set; } = Security.BadSecurity;

    public int UnusualColor { get; set; }

    public double TransactionCount { get; set; }

    public double TransactionAmount { get; set; }

    public double OpenVol { get; set; }

    public string? DelayedTime { get; set; }
}
