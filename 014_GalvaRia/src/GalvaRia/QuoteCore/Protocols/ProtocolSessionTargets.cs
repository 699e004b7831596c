/*
 * Declares the plain enums for session options: price adjustment, field source, Level-2 data kind,
 * and event, wheel and mouse kinds; each starts at 0, so the default is the first member.
 */
using System;

namespace GalvaRia.QuoteCore.Protocols;

public enum ProtocolAdjustment
{
    None = 0,
    Forward = 1,
    Backward = 2
}

public enum ProtocolFieldSource
{
    Basic = 0,
    Financial = 1,
    Calculated = 2,
    PreviousClose = 3
}

public enum ProtocolLevel2Kind
{
    Trades = 0,
    BidCancellations = 1,
    AskCancellations = 2,
    BestBid = 3,
    BestAsk = 4,
    Orders = 5,
    Depth = 6
}

public enum ProtocolCbasEventKind
{
    Action = 0,
    Status = 1,
    Show = 2,
    Display = 3
}

/// <summary>
/// None is 0, so an unset direction reads as None and not as Down.
/// </summary>
public enum ProtocolCbasWheelDirection
{
    None = 0,
    Down = 1,
    Up = 2
}

public enum ProtocolCbasMouseAction
{
    None = 0,
    Click = 1,
    DoubleClick = 2,
    ContinuousRoll = 3,
    Hover = 4
}
