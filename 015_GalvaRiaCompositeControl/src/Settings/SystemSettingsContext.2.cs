/*
 * Shared static Action slot that SystemSettingsWindow's ContractPageLayoutResetRequested property
 * reads and writes.
 */
using System;

namespace GalvaRia.CompositeControl.Settings
{
    public static class SystemSettingsContext
    {
        public static Action ContractPageLayoutResetRequested { get; set; }
    }
}
