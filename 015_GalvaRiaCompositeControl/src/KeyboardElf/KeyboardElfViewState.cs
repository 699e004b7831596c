/*
 * Describes one rendering of the search panel: its mode, items, tabs with the selected tab, and
 * header and empty-state texts. ShowTabs and ShowHeader are derived, so tabs appear only with two
 * or more entries and the header only with non-blank text.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.KeyboardElf
{
    public class KeyboardElfViewState
    {
        /// <summary>
        /// One shared instance is returned on every access, and its setters are public, so changing
        /// it affects every user.
        /// </summary>
        public static KeyboardElfViewState Empty
        {
            get;
        } = new()
        {
            Mode = KeyboardElfViewMode.Empty,
            Items = Array.Empty<KeyboardElfItem>(),
            Tabs = Array.Empty<KeyboardElfTabKind>()
        };

        public KeyboardElfViewMode Mode { get; set; }

        public IReadOnlyList<KeyboardElfItem> Items { get; set; }
        = Array.Empty<KeyboardElfItem>();

        public IReadOnlyList<KeyboardElfTabKind> Tabs { get; set; }
        = Array.Empty<KeyboardElfTabKind>();

        public KeyboardElfTabKind? SelectedTab { get; set; }

        public bool ShowTabs => Tabs.Count > 1;

        public string HeaderText { get; set; }
        = String.Empty;

        public bool ShowHeader => !String.IsNullOrWhiteSpace(HeaderText);

        public string EmptyTitle { get; set; }
        = String.Empty;

        public string EmptySubtitle { get; set; }
        = String.Empty;

        public string EmptyIconKey { get; set; }
        = String.Empty;
    }
}
