/*
 * Holds a settable list of pinned source strings as configuration.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.FutureSecurityList
{
    public sealed class FutureSecurityListPersistentConfig
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<string> PinnedSources { get; set; } = new();
    }
}
