/*
 * Modeless settings dialog that hosts a SettingsShellContent built from the sections listed by
 * GetVisibleSettingsSections. Every constructor funnels into the string overload, which sets up
 * the window chrome, builds the shell, selects the initial tab and only then assigns the shell as
 * WindowContent. The TrySelectContentTab overloads forward to the shell and return false when
 * WindowContent is not a SettingsShellContent. ContractPageLayoutResetRequested passes through to
 * the static SystemSettingsContext slot.
 */
using System;
using Avalonia.Automation;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings
{
    public sealed class SystemSettingsWindow : GalvaRiaWindow
    {
        private const double SettingsWindowMinWidth = 552;
        private const double SettingsWindowMinHeight = 481;

        /// <summary>
        /// A null key skips initial selection and leaves the shell's own default tab.
        /// </summary>
        public SystemSettingsWindow()
            : this(null)
        {
        }

        /// <summary>
        /// The enum is turned into its name string, so this selects through the key path.
        /// </summary>
        public SystemSettingsWindow(SettingsContentTabId initialContentTabId)
            : this(initialContentTabId.ToString())
        {
        }

        /// <summary>
        /// The minimum sizes go to the base constructor and are also set on the window's MinWidth
        /// and MinHeight.
        /// </summary>
        public SystemSettingsWindow(string initialContentTabKey)
            : base(string.Empty, null, SettingsWindowMinWidth, SettingsWindowMinHeight)
        {
            AutomationProperties.SetName(this, "设置");
            MinWidth = SettingsWindowMinWidth;
            MinHeight = SettingsWindowMinHeight;
            ShowMaximizeButton = false;
            ShowMinimizeButton = false;
            SetWindowBackgroundKey("Brush.SurfaceTertiary");
            SetWindowBorderBrushKey("Brush.Border04");

            // Sections appear in the order returned by GetVisibleSettingsSections.
            var settingsContent = new SettingsShellContent(
                SystemSettingsSectionCatalog.ResolveMany(GetVisibleSettingsSections()),
                "设置");
            settingsContent.SetShellBackgroundKey("Brush.SurfaceTertiary");
            // Empty or whitespace keys are ignored. The result of SelectContentTab is discarded,
            // so an unknown key opens the window on the default tab.
            if (!string.IsNullOrWhiteSpace(initialContentTabKey))
            {
                settingsContent.SelectContentTab(initialContentTabKey);
            }

            WindowContent = settingsContent;
        }

        public bool TrySelectContentTab(SettingsSectionId sectionId, string tabKey)
        {
            // Returns false without selecting anything if WindowContent has been replaced by
            // something other than the shell.
            return WindowContent is SettingsShellContent shell && shell.SelectContentTab(sectionId, tabKey);
        }

        public bool TrySelectContentTab(SettingsSectionId sectionId, SettingsContentTabId tabId)
        {
            return WindowContent is SettingsShellContent shell && shell.SelectContentTab(sectionId, tabId);
        }

        public bool TrySelectContentTab(string tabKey)
        {
            return WindowContent is SettingsShellContent shell && shell.SelectContentTab(tabKey);
        }

        public bool TrySelectContentTab(SettingsContentTabId tabId)
        {
            return WindowContent is SettingsShellContent shell && shell.SelectContentTab(tabId);
        }

        /// <summary>
        /// Stores into a static, so setting it on any window replaces the callback seen by every
        /// other window.
        /// </summary>
        public Action ContractPageLayoutResetRequested
        {
            get => SystemSettingsContext.ContractPageLayoutResetRequested;
            set => SystemSettingsContext.ContractPageLayoutResetRequested = value;
        }

        /// <summary>
        /// Opens the settings window on <paramref name="tabId"/> without blocking
        /// <paramref name="anchor"/>'s window (a control or a window), and returns it.
        /// </summary>
        public static SystemSettingsWindow ShowFor(Avalonia.Visual? anchor, SettingsContentTabId tabId, Avalonia.Controls.WindowStartupLocation startupLocation)
        {
            // The tab is selected during construction, before the window is shown.
            var window = new SystemSettingsWindow(tabId) { WindowStartupLocation = startupLocation };
            window.ShowDetachedModeless(anchor);
            return window;
        }

        /// <summary>
        /// The fixed list and order of sections shown. Adding an id here also needs a matching case
        /// in SystemSettingsSectionCatalog.Resolve, or construction throws.
        /// </summary>
        private static SettingsSectionId[] GetVisibleSettingsSections()
        {
            return new[]
            {
                SettingsSectionId.General,
                SettingsSectionId.Chart,
                SettingsSectionId.Quote,
                SettingsSectionId.Trade
            };
        }
    }
}
