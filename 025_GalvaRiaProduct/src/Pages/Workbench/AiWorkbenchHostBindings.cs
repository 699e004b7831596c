/*
 * Registers the default factories that the AI workbench page uses to build its library store, its
 * per-item editors and its rename dialog, all storing under the current user's DIY layout paths.
 * The nested editor is a grid that hosts a DIY workspace next to a toggleable toolbox overlay.
 * Toolbox clicks and drags feed widget keys into the workspace, gated by whether the workspace
 * accepts the widget and the widget supports the current security's market. Saving goes through
 * the workspace and is checked against the layout file's timestamp.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.Business.Authentication;
using GalvaRia.Model;
using GalvaRia.Product.Paths;
using GalvaRia.Product.Shell;
using GalvaRia.UI;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Pages.Workbench;

internal static class AiWorkbenchHostBindings
{
    /// <summary>
    /// Runs when the module is loaded, so the page's default factories are set before any page code
    /// can use them.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // The library index and every editor layout resolve their paths through the same storage
        // identity, so they all live under one user's DIY folder.
        AiWorkbenchPage.DefaultStoreFactory = () => new AiWorkbenchStore(
            AiProductPaths.GetDiyLayoutPath(
                CurrentUserStorageIdentity.Require(nameof(AiWorkbenchPage)),
                "workbench-library-index"));
        AiWorkbenchPage.DefaultEditorFactory = static id =>
        {
            var owner = CurrentUserStorageIdentity.Require(nameof(AiWorkbenchPage));
            var layoutKey = AiWorkbenchStore.LayoutKey(id);
            return new WorkbenchEditor(
                layoutKey,
                AiProductPaths.GetDiyLayoutPath(owner, layoutKey));
        };
        // The returned task completes with the dialog's string result.
        AiWorkbenchPage.DefaultRenameAsync = static (owner, current, duplicate) =>
            new DiyPageRenameDialog(current, duplicate).ShowDialog<string>(owner);
    }

    /// <summary>
    /// Row 0 holds the component-library button across both columns. Row 1 holds the workspace in
    /// column 0 and the toolbox host in column 1.
    /// </summary>
    private sealed class WorkbenchEditor : Grid, ISavableWorkbenchEditor
    {
        private readonly GalvaRia.Workspace.DiyPage.DiyPage _diy;
        private readonly string _layoutPath;
        private readonly ToolboxOverlay _toolbox = new(ProductToolboxCatalog.Groups);
        private readonly Border _toolboxHost = new()
        {
            Width = 418,
            IsVisible = false,
            Margin = new Thickness(0, 0, 12, 12),
            VerticalAlignment = VerticalAlignment.Top,
        };

        /// <summary>
        /// Empty means no toolbox drag is in progress. Delta events are ignored while it is empty.
        /// </summary>
        private string _dragKey = string.Empty;
        /// <summary>
        /// The last market the filters were configured for. Null until the first refresh, so that
        /// refresh always configures them.
        /// </summary>
        private string? _toolboxCurrentMarket;

        public WorkbenchEditor(string layoutKey, string layoutPath)
        {
            _layoutPath = layoutPath;
            _diy = ProductWorkspace.Create(layoutKey);
            RowDefinitions = new RowDefinitions("Auto,*");
            ColumnDefinitions = new ColumnDefinitions("*,Auto");
            var componentLibrary = new FxButton
            {
                Content = "组件库",
                Height = 28,
                MinWidth = 72,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 12, 4)
            };
            AutomationProperties.SetName(componentLibrary, "组件库");
            componentLibrary.Click += (_, _) => SetToolboxVisible(!_toolboxHost.IsVisible);
            Grid.SetColumnSpan(componentLibrary, 2);
            Children.Add(componentLibrary);
            Grid.SetRow(_diy, 1);
            Children.Add(_diy);
            // Visibility is toggled on the host border, so the overlay itself stays visible.
            _toolbox.IsVisible = true;
            _toolbox.SetResetEnabled(false);
            _diy.ResetCapabilityChanged += (_, _) => RefreshToolbox();
            _diy.SecuritySelectionChanged += _ => RefreshToolbox();
            _toolbox.CloseRequested += () => SetToolboxVisible(false);
            _toolbox.WidgetClicked += (_, key) =>
            {
                if (CanAddToolboxWidget(key))
                    _diy.SpawnFloatingWidget(key);
            };
            _toolbox.WidgetDragStarted += (key, pt) =>
            {
                _dragKey = key;
                _diy.UpdateFloatDockHint(pt);
            };
            _toolbox.WidgetDragDelta += pt =>
            {
                if (_dragKey.Length == 0) return;
                if (IsOverToolbox(pt))
                    _diy.CancelFloatDock();
                else
                    _diy.UpdateFloatDockHint(pt);
            };
            // The key and receptors are reset before any check, so every early return still leaves
            // no drag active. Dropping back over the toolbox, or a key that can no longer be
            // added, cancels the dock hint instead of committing.
            _toolbox.WidgetDragCompleted += pt =>
            {
                var key = _dragKey;
                _dragKey = string.Empty;
                _diy.SetToolboxDragReceptorsActive(false);

                if (key.Length == 0 || IsOverToolbox(pt) || !CanAddToolboxWidget(key))
                {
                    _diy.CancelFloatDock();
                    return;
                }

                if (!_diy.TryCommitToolboxDrop(key, pt))
                    _diy.CancelFloatDock();
            };
            _toolbox.WidgetDragCanceled += () =>
            {
                _dragKey = string.Empty;
                _diy.SetToolboxDragReceptorsActive(false);
                _diy.CancelFloatDock();
            };
            _toolboxHost.Child = _toolbox;
            Grid.SetRow(_toolboxHost, 1);
            Grid.SetColumn(_toolboxHost, 1);
            Children.Add(_toolboxHost);

            // Applying a blank template opens the toolbox so components can be added.
            _diy.BlankTemplateApplied += (_, _) => SetToolboxVisible(true);
        }

        /// <summary>
        /// Only a hidden-to-visible change resets the filters to defaults. Calls that keep the
        /// current visibility leave the user's filter choices untouched.
        /// </summary>
        private void SetToolboxVisible(bool visible)
        {
            if (visible && !_toolboxHost.IsVisible)
            {
                // With no current security, BadSecurity stands in, so market resolution still gets
                // a value.
                var security = _diy.TryGetCurrentSecurity(out var current) ? current : Security.BadSecurity;
                ProductToolboxCatalog.ConfigureFilters(_toolbox, security, forceDefaults: true);
                RefreshToolbox();
            }
            _toolboxHost.IsVisible = visible;
        }

        /// <summary>
        /// Filters are rebuilt only when the resolved market changes, which keeps user filter
        /// choices across other refreshes. Availability and the component count are updated on
        /// every call.
        /// </summary>
        private void RefreshToolbox()
        {
            var security = _diy.TryGetCurrentSecurity(out var current) ? current : Security.BadSecurity;
            var market = ProductToolboxCatalog.ResolveMarket(security);
            if (_toolboxCurrentMarket != market)
            {
                _toolboxCurrentMarket = market;
                ProductToolboxCatalog.ConfigureFilters(_toolbox, security);
            }

            _toolbox.SetWidgetAvailability(CanAddToolboxWidget);
            _toolbox.SetComponentCount(_diy.CurrentComponentCount);
        }

        private bool CanAddToolboxWidget(string key)
        {
            var security = _diy.TryGetCurrentSecurity(out var current) ? current : Security.BadSecurity;
            return _diy.CanAddWidget(key)
                   && ProductToolboxCatalog.SupportsMarket(key, ProductToolboxCatalog.ResolveMarket(security));
        }

        /// <summary>
        /// Returns false while the toolbox is hidden or not yet laid out. Bounds are in
        /// device-independent units and are scaled to pixels, so a 418-wide toolbox at scale 1.5
        /// covers 627 screen pixels from its origin.
        /// </summary>
        private bool IsOverToolbox(PixelPoint screenPt)
        {
            if (!_toolboxHost.IsVisible || _toolbox.Bounds.Width <= 0)
                return false;

            var origin = _toolbox.PointToScreen(default);
            var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            var bounds = new PixelRect(
                origin,
                new PixelSize(
                    (int)(_toolbox.Bounds.Width * scale),
                    (int)(_toolbox.Bounds.Height * scale)));
            return bounds.Contains(screenPt);
        }

        /// <summary>
        /// Before saving, an existing file's write time is set to the Unix epoch as a marker.
        /// Success requires the file to exist afterwards with a different write time, so a save
        /// that writes nothing is reported as failure.
        /// </summary>
        public bool TrySaveLayout(out string? failure)
        {
            var dirtyMarker = DateTime.UnixEpoch;
            try
            {
                if (File.Exists(_layoutPath))
                    File.SetLastWriteTimeUtc(_layoutPath, dirtyMarker);

                _diy.SaveLayout();

                if (File.Exists(_layoutPath)
                    && File.GetLastWriteTimeUtc(_layoutPath) != dirtyMarker)
                {
                    failure = string.Empty;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failure = ex.Message;
                return false;
            }
            failure = "布局未能写入磁盘";
            return false;
        }
    }
}
