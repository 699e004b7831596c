/*
 * Candle display styles, each tagged with an attribute that states whether the style draws a body,
 * a border and a wick. The attribute is internal, so code outside this assembly cannot name it.
 * Every member also has an explicit value, so adding a member leaves the existing numbers
 * unchanged.
 */
using System;

namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// Allowed once per enum or field and not inherited. Every CandleDisplayType member sets all
    /// three flags, and HasBorder is true on each of them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    internal sealed class CandleStyleSupportAttribute : Attribute
    {
        public bool HasBody { get; set; }
        public bool HasBorder { get; set; }
        public bool HasWick { get; set; }
    }

    public enum CandleDisplayType
    {
        [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
        Candle = 0,
        [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
        Solid = 1,
        [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
        Tower = 2,
        /// <summary>
        /// American, BaseLine and CloseLine draw no body. BaseLine, AreaMap and CloseLine draw no
        /// wick.
        /// </summary>
        [CandleStyleSupport(HasBody = false, HasBorder = true, HasWick = true)]
        American = 3,
        [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = true)]
        Average = 4,
        [CandleStyleSupport(HasBody = false, HasBorder = true, HasWick = false)]
        BaseLine = 5,
        [CandleStyleSupport(HasBody = true, HasBorder = true, HasWick = false)]
        AreaMap = 6,
        [CandleStyleSupport(HasBody = false, HasBorder = true, HasWick = false)]
        CloseLine = 7,
    }
}
