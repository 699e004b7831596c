/*
 * Records what triggered a securities request: unspecified, feed start, scroll bar change or
 * timer.
 */
namespace GalvaRia.Widgets;

public enum SecuritiesRequestSource
{
    NotSpecified = 0,
    StartDataFeed = 1,
    ScrollBarChanged = 2,
    TimerRequest = 3,
}
