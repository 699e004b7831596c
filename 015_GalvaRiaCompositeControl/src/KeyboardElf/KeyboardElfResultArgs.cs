/*
 * Carries the outcome of a keyboard search selection: the typed text, the chosen and linked items,
 * the chosen index and optional extra parameters.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.KeyboardElf
{
    public class KeyboardElfResultArgs
    {
        public string SearchText { get; set; }
        = String.Empty;

        public KeyboardElfItem? SelectedItem { get; set; }

        public KeyboardElfItem? LinkedItem { get; set; }

        public int SelectedIndex { get; set; }

        public Dictionary<string, object>? ExtraParams { get; set; }
    }
}
