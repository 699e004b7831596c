/*
 * Holds one persisted drawing point as strings: time, open price, distance, and Y data with its
 * type code, plus an ordinal, case-sensitive map of extra attributes.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence
{
    public class PointData
    {
        public string XTime { get; set; } = string.Empty;
        public string OpenPrice { get; set; } = string.Empty;
        public string Distance { get; set; } = string.Empty;
        public string YDataType { get; set; } = "20480";
        public string YData { get; set; } = string.Empty;
        public Dictionary<string, string> ExtraAttributes { get; } = new(StringComparer.Ordinal);
    }
}
