/*
 * Candle display styles, each tagged with flags for whether it draws a body, border and wick.
 */
namespace GalvaRia.Interface.Chart;

public enum CandleDisplayType
{
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    Candle,
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    Solid,
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    Tower,
    /// <summary>
    /// American has a border and wick but no body.
    /// </summary>
    [CandleStyleSupport(HasBody = false, HasBorder = true, HasWick = true)]
    American,
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    Average,
    /// <summary>
    /// BaseLine and CloseLine set only the border flag.
    /// </summary>
    [CandleStyleSupport(HasBody = false, HasBorder = true, HasWick = false)]
    BaseLine,
    /// <summary>
    /// AreaMap has a body and border but no wick. Every member sets HasBorder to true.
    /// </summary>
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = false)]
    AreaMap,
    [CandleStyleSupport(HasBody = false, HasBorder = true, HasWick = false)]
    CloseLine,
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    Hollow,
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    HollowBlock,
    [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
    SimpleColumnar
}
