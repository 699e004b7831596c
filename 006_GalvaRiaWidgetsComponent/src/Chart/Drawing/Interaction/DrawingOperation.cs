/*
 * Holds an operation type with optional before and after drawing items, all set only during object
 * initialization.
 */
using System;
using GalvaRia.Widgets.Component.Chart.Drawing.Interaction;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction
{
    internal class DrawingOperation
    {
        public DrawingOperationType Type { get; init; }

        /// <summary>
        /// Both item properties are nullable, and nothing here requires either one to be set.
        /// </summary>
        public DrawingItem? Before { get; init; }

        public DrawingItem? After { get; init; }
    }
}
