/*
 * Lays out a binary tree of split and container nodes as absolute rectangles, with one hosted
 * control for each leaf pane and one draggable handle for each split. Measure and arrange call
 * EnsureTopology, which rebuilds through RebuildFromTree, CompileNode and the two Sync methods
 * whenever the size changes; that rebuild fills _paneBounds, _paneControls, _controlToNode and
 * _splitters, which every other path reads. A splitter drag edits _paneBounds in place by
 * shrinking and growing same-direction neighbours, and only on release writes the geometry back
 * into SplitRatio. Height requests change the ratios of vertical ancestor splits, rebuilding in a
 * bounded loop, and report Applied, Constrained or Unsupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;

namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// Displays a <see cref="DiyLayoutNode"/> tree that is backed by real panels.
    /// </summary>
    internal sealed class DiyLayoutSurface : Panel
    {
        /// <summary>
        /// Maps each leaf node to its rectangle in surface coordinates. CompileNode fills it, and
        /// drags then edit it in place. Its keys are exactly the leaves that get a hosted control,
        /// and GetSubtreeBounds, RebuildSplitters and SyncTreeRatios index it directly, so they
        /// need every leaf under the node they visit to be present.
        /// </summary>
        private readonly Dictionary<DiyLayoutNode, Rect> _paneBounds = new();
        /// <summary>
        /// Maps each leaf to the control hosting it. SyncPaneControls keeps this map and
        /// _controlToNode as exact inverses after every rebuild.
        /// </summary>
        private readonly Dictionary<DiyLayoutNode, Control> _paneControls = new();
        /// <summary>
        /// Reverse lookup that lets MeasureOverride find the pane rectangle for an arbitrary child
        /// control.
        /// </summary>
        private readonly Dictionary<Control, DiyLayoutNode> _controlToNode = new();
        /// <summary>
        /// Splitter states in compile order. CompileNode adds a split's state only after both of
        /// its subtrees are compiled, so descendants appear before their ancestors.
        /// </summary>
        private readonly List<LayoutSplitterState> _splitters = new();
        /// <summary>
        /// Called for a leaf that has no control yet; _releasePanelControl is called when a leaf
        /// drops out of the compiled layout.
        /// </summary>
        private readonly Func<DiyLayoutNode, Control> _ensurePanelControl;
        /// <summary>
        /// Optional resolver for the root horizontal split. It receives the computed leading width
        /// and may return a preferred width; a null result keeps the computed one.
        /// </summary>
        private readonly Func<DiyLayoutNode, double, double?> _resolveRootLeadingPaneWidth;
        /// <summary>
        /// Optional sink told the root split node and its new leading width after a drag moves it,
        /// or when ApplyRootLeadingPaneRatio saves a width.
        /// </summary>
        private readonly Action<DiyLayoutNode, double> _rootLeadingPaneWidthChanged;
        /// <summary>
        /// Root splitter X recorded when a horizontal drag starts. On release it decides whether
        /// the width actually moved by more than half a unit.
        /// </summary>
        private double? _rootLeadingPaneWidthBeforeDrag;
        private readonly Action<DiyLayoutNode> _releasePanelControl;
        /// <summary>
        /// Per-node minimum height source. ResolveMinPaneSize and ResolveMinPaneWidth never let the
        /// effective minimum fall below MinPaneSize.
        /// </summary>
        private readonly Func<DiyLayoutNode, double> _resolveMinPaneSize;
        private readonly Func<DiyLayoutNode, double> _resolveMinPaneWidth;
        /// <summary>
        /// When true for a leaf, its control is re-measured on every applied drag step, not just
        /// after layout.
        /// </summary>
        private readonly Func<DiyLayoutNode, bool> _requiresLiveInteractiveMeasure;
        /// <summary>
        /// The first container this predicate accepts is compiled as the whole surface, so the rest
        /// of the tree gets no panes or splitters.
        /// </summary>
        private readonly Func<DiyLayoutNode, bool> _shouldPresentPanelAsFullPage;
        private DiyLayoutNode? _root;
        /// <summary>
        /// Size the current topology was compiled for. A default value makes EnsureTopology rebuild
        /// on the next pass.
        /// </summary>
        private Size _compiledSize;
        /// <summary>
        /// Splitter being dragged, or null. Pointer handlers for other splitters ignore events
        /// while this is set.
        /// </summary>
        private LayoutSplitterState? _draggingSplitter;
        /// <summary>
        /// Start point of the current drag step. It advances only when a step is applied, so small
        /// moves add up until they pass the threshold.
        /// </summary>
        private Point _dragStartPoint;
        private const double DefaultSplitterThickness = 4;
        /// <summary>
        /// The hit area is wider than the drawn gap. With the default thickness of 4, each side is
        /// inflated by (12 - 4) / 2 = 4, giving a 12-wide rectangle centred on the gap.
        /// </summary>
        private const double SplitterHitThickness = 12;
        /// <summary>
        /// Absolute floor for any pane along either axis, and the smallest surface size
        /// RebuildFromTree compiles for.
        /// </summary>
        private const double MinPaneSize = 40;
        private readonly double _splitterThickness;
        private readonly Action<Border> _updatePanelAppearance;
        /// <summary>
        /// Drag steps or height changes smaller than this count as no movement.
        /// </summary>
        private const double MinimumSplitterDragDelta = 0.1;
        /// <summary>
        /// Latest diagnostics options. They are replaced on attach and on every Changed
        /// notification.
        /// </summary>
        private GalvaRia.UI.DiyLayoutDiagnosticsOptions _diagnosticsOptions = GalvaRia.UI.DiyLayoutDiagnostics.Current;
        private DiyLayoutDebugOverlay? _debugOverlay;

        /// <summary>
        /// Horizontal means the split places its children side by side, so the handle is a vertical
        /// bar dragged along X with a west-east cursor.
        /// </summary>
        internal enum SplitterOrientation
        {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Per-split handle and geometry. VisualBounds is the gap between the two children and
        /// Bounds is the wider hit rectangle. The boundary lists hold the leaves whose edge touches
        /// the gap on each side. LeftNode and RightNode are the top-most, then left-most, of those
        /// leaves. States are reused across rebuilds, which keeps the handle and its one-time event
        /// wiring alive.
        /// </summary>
        internal sealed class LayoutSplitterState
        {
            public DiyLayoutNode SplitNode { get; }
            public SplitterOrientation Orientation { get; set; }
            public Border Handle { get; }
            public Rect Bounds { get; set; }
            public Rect VisualBounds { get; set; }
            public DiyLayoutNode LeftNode { get; set; } = DiyLayoutNode.CreateContainer(null, "面板");
            public DiyLayoutNode RightNode { get; set; } = DiyLayoutNode.CreateContainer(null, "面板");
            public List<DiyLayoutNode> LeftBoundaryNodes { get; } = new();
            public List<DiyLayoutNode> RightBoundaryNodes { get; } = new();

            public LayoutSplitterState(DiyLayoutNode splitNode, Border handle)
            {
                SplitNode = splitNode;
                Handle = handle;
            }
        }

        /// <summary>
        /// Read-only view that is refilled on every rebuild and on every applied drag step.
        /// </summary>
        public IReadOnlyList<LayoutSplitterState> Splitters => _splitters;

        /// <summary>
        /// Drag-and-drop events are raised from the handles with the state under the pointer, so
        /// listeners can drop content onto a gap.
        /// </summary>
        public event Action<LayoutSplitterState, DragEventArgs>? SplitterDragEnter;
        public event Action<LayoutSplitterState, DragEventArgs>? SplitterDragLeave;
        public event Action<LayoutSplitterState, DragEventArgs>? SplitterDrop;
        /// <summary>
        /// The preview events carry every container under both children of the split being dragged.
        /// </summary>
        public event Action<IReadOnlyList<DiyLayoutNode>>? SplitterResizePreviewStarted;
        public event Action<IReadOnlyList<DiyLayoutNode>>? SplitterResizePreviewEnded;

        /// <summary>
        /// Convenience overload that uses DefaultSplitterThickness and no appearance, root-width or
        /// full-page callbacks.
        /// </summary>
        public DiyLayoutSurface(
            Func<DiyLayoutNode, Control> ensurePanelControl,
            Action<DiyLayoutNode> releasePanelControl,
            Func<DiyLayoutNode, double>? resolveMinPaneSize = null,
            Func<DiyLayoutNode, bool>? requiresLiveInteractiveMeasure = null,
            Func<DiyLayoutNode, double>? resolveMinPaneWidth = null,
            Func<DiyLayoutNode, bool>? shouldPresentPanelAsFullPage = null)
            : this(
                ensurePanelControl,
                releasePanelControl,
                resolveMinPaneSize,
                requiresLiveInteractiveMeasure,
                resolveMinPaneWidth,
                DefaultSplitterThickness,
                shouldPresentPanelAsFullPage)
        {
        }

        /// <summary>
        /// Null callbacks get defaults: a fixed MinPaneSize, min width falling back to the min-size
        /// resolver, and no live measure or full-page panes. A negative thickness is raised to 0.
        /// </summary>
        public DiyLayoutSurface(
            Func<DiyLayoutNode, Control> ensurePanelControl,
            Action<DiyLayoutNode> releasePanelControl,
            Func<DiyLayoutNode, double>? resolveMinPaneSize,
            Func<DiyLayoutNode, bool>? requiresLiveInteractiveMeasure,
            Func<DiyLayoutNode, double>? resolveMinPaneWidth,
            double splitterThickness,
            Func<DiyLayoutNode, bool>? shouldPresentPanelAsFullPage = null,
            Action<Border>? updatePanelAppearance = null,
            Func<DiyLayoutNode, double, double?>? resolveRootLeadingPaneWidth = null,
            Action<DiyLayoutNode, double>? rootLeadingPaneWidthChanged = null)
        {
            _ensurePanelControl = ensurePanelControl;
            _releasePanelControl = releasePanelControl;
            _resolveMinPaneSize = resolveMinPaneSize ?? (_ => MinPaneSize);
            _resolveMinPaneWidth = resolveMinPaneWidth ?? _resolveMinPaneSize;
            _requiresLiveInteractiveMeasure = requiresLiveInteractiveMeasure ?? (_ => false);
            _splitterThickness = Math.Max(0, splitterThickness);
            _updatePanelAppearance = updatePanelAppearance;
            _resolveRootLeadingPaneWidth = resolveRootLeadingPaneWidth;
            _rootLeadingPaneWidthChanged = rootLeadingPaneWidthChanged;
            _shouldPresentPanelAsFullPage = shouldPresentPanelAsFullPage ?? (_ => false);
            // Clipping keeps pane content and inflated splitter hit areas from drawing outside the
            // surface.
            ClipToBounds = true;
            UseLayoutRounding = true;
            // The background follows a theme resource, so it updates when the resource changes.
            Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfacePrimary"));
        }

        /// <summary>
        /// Forces a rebuild even when Bounds is still 0×0 before the first layout. RebuildFromTree
        /// then compiles at the 40×40 floor, so the controls exist before measure.
        /// </summary>
        public void SetRoot(DiyLayoutNode root)
        {
            _root = root;
            RebuildFromTree(Bounds.Size, force: true);
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Recompiles the current tree without replacing it, for example after the full-page
        /// predicate or min sizes change.
        /// </summary>
        internal void RefreshPresentation()
        {
            RebuildFromTree(Bounds.Size, force: true);
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Clearing the compiled size makes the next measure rebuild from SplitRatio at any size,
        /// dropping in-place drag edits.
        /// </summary>
        internal void InvalidateSplitLayout()
        {
            _compiledSize = default;
            InvalidateMeasure();
        }

        /// <summary>
        /// Turns the root split's SplitRatio into a pixel width, saves it through the width sink,
        /// and returns an undo action that saves the previous width. It returns null when there is
        /// no sink, when the node is not the horizontal root split, when a child is missing, when
        /// the minimum widths cannot both fit, or when the resolver returns null. Example: compiled
        /// width 1000 and thickness 4 give usable 996; ratio 0.3 gives 298.8, which stays inside
        /// [min 200, 996 - 300 = 696].
        /// </summary>
        internal Action? ApplyRootLeadingPaneRatio(DiyLayoutNode node)
        {
            if (_rootLeadingPaneWidthChanged is not { } saveWidth ||
                FindHorizontalRootSplitter() is not { } rootSplitter ||
                !ReferenceEquals(rootSplitter.SplitNode, node) ||
                node.FirstChild is not { } leadingNode ||
                node.SecondChild is not { } trailingNode)
            {
                return null;
            }

            // Uses the compiled size, not Bounds, so the width agrees with the rectangles the
            // splitter was placed from.
            var usableWidth = _compiledSize.Width - _splitterThickness;
            var minLeadingWidth = MeasureMinimumWidth(leadingNode);
            var minTrailingWidth = MeasureMinimumWidth(trailingNode);
            if (minLeadingWidth > usableWidth - minTrailingWidth ||
                _resolveRootLeadingPaneWidth?.Invoke(node, rootSplitter.VisualBounds.X) is not { } previousWidth)
            {
                return null;
            }

            var maxLeadingWidth = usableWidth - minTrailingWidth;
            var restoredWidth = Math.Clamp(
                ClampPrimarySize(usableWidth, node.SplitRatio),
                minLeadingWidth,
                maxLeadingWidth);
            saveWidth(node, restoredWidth);
            // The saved width only takes effect once the next measure recompiles and CompileNode
            // asks the resolver again.
            InvalidateSplitLayout();
            return () =>
            {
                saveWidth(node, previousWidth);
            };
        }

        /// <summary>
        /// Subscribes to the static diagnostics event and applies the current options at once,
        /// because they may have changed while detached.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            GalvaRia.UI.DiyLayoutDiagnostics.Changed += OnDiagnosticsChanged;
            ApplyDiagnosticsOptions(GalvaRia.UI.DiyLayoutDiagnostics.Current);
        }

        /// <summary>
        /// Pairs with the attach subscription so the static event stops calling into a detached
        /// surface, and drops the overlay.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            GalvaRia.UI.DiyLayoutDiagnostics.Changed -= OnDiagnosticsChanged;
            RemoveDebugOverlay();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Topology is checked first so the child lookups below see rectangles for this size. The
        /// surface reports the full available size as its desire.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            EnsureTopology(availableSize);
            var layoutScale = LayoutHelper.GetLayoutScale(this);

            foreach (var child in Children)
            {
                Size desiredSize;
                if (TryGetChildMeasureSize(child, layoutScale, out desiredSize))
                {
                    // Pane and handle rectangles are snapped exactly as in arrange, so measure and
                    // arrange agree to the device pixel.
                    child.Measure(desiredSize);
                }
                else
                {
                    // Only the debug overlay (and any other non-split children) should use
                    // the full available size.  Split panels are measured with their
                    // explicit arrange bounds above to prevent the child from desiring
                    // more space than its allocated ratio.
                    child.Measure(availableSize);
                }
            }

            return availableSize;
        }

        /// <summary>
        /// Re-checks topology because the final size can differ from the measured one. Children are
        /// not re-measured here because MeasureOverride already measured them with the same snapped
        /// rectangles.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            EnsureTopology(finalSize);
            ArrangeCurrentLayout(measureChildren: false);
            // The overlay spans the whole surface rather than a pane rectangle.
            _debugOverlay?.Arrange(new Rect(finalSize));

            return finalSize;
        }

        /// <summary>
        /// Creates the overlay once and appends it, so it draws above panes, which are inserted at
        /// the front. Later calls only push new options into it.
        /// </summary>
        private void EnsureDebugOverlay()
        {
            if (!_diagnosticsOptions.EnableDiyPageComponents)
            {
                return;
            }

            if (_debugOverlay is null)
            {
                _debugOverlay = new DiyLayoutDebugOverlay(this, _diagnosticsOptions);
                Children.Add(_debugOverlay);
                return;
            }

            _debugOverlay.UpdateOptions(_diagnosticsOptions);
        }

        private void RemoveDebugOverlay()
        {
            if (_debugOverlay is null)
            {
                return;
            }

            Children.Remove(_debugOverlay);
            _debugOverlay = null;
        }

        private void OnDiagnosticsChanged(object? sender, GalvaRia.UI.DiyLayoutDiagnosticsOptions options)
        {
            ApplyDiagnosticsOptions(options);
        }

        /// <summary>
        /// Shows or hides the overlay to match the options, then invalidates because the overlay
        /// changes the children being laid out.
        /// </summary>
        private void ApplyDiagnosticsOptions(GalvaRia.UI.DiyLayoutDiagnosticsOptions options)
        {
            _diagnosticsOptions = options;
            if (options.EnableDiyPageComponents)
            {
                EnsureDebugOverlay();
            }
            else
            {
                RemoveDebugOverlay();
            }

            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Arranges every pane with a control and every splitter handle at its snapped rectangle.
        /// measureChildren is true on the height-adjust path, where children must take their new
        /// size before the next iteration reads the layout. It loops over snapshots of the map and
        /// list.
        /// </summary>
        private void ArrangeCurrentLayout(bool measureChildren)
        {
            var layoutScale = LayoutHelper.GetLayoutScale(this);

            foreach (var pair in _paneBounds.ToArray())
            {
                var node = pair.Key;
                var bounds = pair.Value;
                if (!_paneControls.TryGetValue(node, out var child))
                {
                    continue;
                }

                ArrangeChild(child, SnapRectToLayoutGrid(bounds, layoutScale), measureChildren);
                // Panes hosted in a Border get the appearance callback after each arrange so their
                // styling can follow the new bounds.
                if (child is Border border)
                {
                    _updatePanelAppearance?.Invoke(border);
                }
            }

            foreach (var state in _splitters.ToArray())
            {
                ArrangeChild(state.Handle, SnapRectToLayoutGrid(state.Bounds, layoutScale), measureChildren);
            }
        }

        /// <summary>
        /// Measures to the non-negative rectangle size before arranging when asked, so a child
        /// never gets a negative constraint.
        /// </summary>
        private static void ArrangeChild(Control control, Rect arrangeBounds, bool measure)
        {
            if (measure)
            {
                control.Measure(ToNonNegativeSize(arrangeBounds));
            }

            control.Arrange(arrangeBounds);
        }

        /// <summary>
        /// Rebuilds when nothing has been compiled yet or when either axis differs by more than
        /// 0.5. Example: compiled 800×600 and new 800.3×600 means no rebuild; 801×600 means
        /// rebuild. Because a drag keeps the size unchanged, its in-place edits to _paneBounds
        /// survive the measure it triggers.
        /// </summary>
        private void EnsureTopology(Size size)
        {
            if (_root is null)
            {
                return;
            }

            var needsRebuild = _compiledSize.Width <= 0 ||
                               _compiledSize.Height <= 0 ||
                               Math.Abs(_compiledSize.Width - size.Width) > 0.5 ||
                               Math.Abs(_compiledSize.Height - size.Height) > 0.5;
            if (needsRebuild)
            {
                RebuildFromTree(size, force: false);
            }
        }

        /// <summary>
        /// A non-forced call gives up on a 0×0 size. Otherwise each axis is raised to at least
        /// MinPaneSize, all maps are cleared, and the tree is recompiled. Controls and splitter
        /// states from the last compile are passed in so they can be reused rather than recreated.
        /// </summary>
        private void RebuildFromTree(Size size, bool force)
        {
            if (_root is null)
            {
                return;
            }

            var width = Math.Max(0, size.Width);
            var height = Math.Max(0, size.Height);
            if (!force && width <= 0 && height <= 0)
            {
                return;
            }

            width = Math.Max(width, MinPaneSize);
            height = Math.Max(height, MinPaneSize);

            var existingPaneControls = new Dictionary<DiyLayoutNode, Control>(_paneControls);
            // Keyed by split node so CompileNode can give a surviving split back its old state,
            // handle and event handlers.
            var existingSplitters = _splitters.ToDictionary(item => item.SplitNode);

            _paneBounds.Clear();
            _paneControls.Clear();
            _controlToNode.Clear();
            _splitters.Clear();

            // When the full-page predicate accepts a container, only that container is compiled,
            // so it fills the surface as a single pane.
            var compileRoot = _root.EnumerateContainers()
                                   .FirstOrDefault(_shouldPresentPanelAsFullPage) ??
                              _root;
            CompileNode(compileRoot, new Rect(0, 0, width, height), existingSplitters);
            SyncPaneControls(existingPaneControls);
            SyncSplitterHandles(existingSplitters);
            // Stores the floored size, so EnsureTopology compares against the size actually
            // compiled.
            _compiledSize = new Size(width, height);
        }

        /// <summary>
        /// Reconciles hosted controls with the compiled leaves. A surviving leaf keeps its control
        /// and is re-inserted if it left Children. A leaf no longer compiled has its control
        /// removed and released. A new leaf gets a control from the factory. Panes go in at index 0
        /// so they stay below handles and the overlay, which are appended.
        /// </summary>
        private void SyncPaneControls(Dictionary<DiyLayoutNode, Control> existingControls)
        {
            var desiredNodes = _paneBounds.Keys.ToHashSet();
            foreach (var (node, control) in existingControls)
            {
                if (desiredNodes.Contains(node))
                {
                    _paneControls[node] = control;
                    _controlToNode[control] = node;
                    if (!Children.Contains(control))
                    {
                        Children.Insert(0, control);
                    }
                    continue;
                }

                Children.Remove(control);
                _paneControls.Remove(node);
                _controlToNode.Remove(control);
                _releasePanelControl(node);
            }

            foreach (var node in desiredNodes)
            {
                if (_paneControls.ContainsKey(node))
                {
                    continue;
                }

                var control = existingControls.GetValueOrDefault(node) ?? _ensurePanelControl(node);
                _paneControls[node] = control;
                _controlToNode[control] = node;
                if (!Children.Contains(control))
                {
                    Children.Insert(0, control);
                }
            }
        }

        /// <summary>
        /// Removes handles whose split was not compiled this time and appends handles for new or
        /// returning splits. Surviving handles keep their position in Children.
        /// </summary>
        private void SyncSplitterHandles(Dictionary<DiyLayoutNode, LayoutSplitterState> oldStates)
        {
            var desiredNodes = _splitters.Select(item => item.SplitNode).ToHashSet();
            foreach (var (node, state) in oldStates)
            {
                if (!desiredNodes.Contains(node))
                {
                    Children.Remove(state.Handle);
                }
            }

            foreach (var state in _splitters)
            {
                if (!Children.Contains(state.Handle))
                {
                    Children.Add(state.Handle);
                }
            }
        }

        /// <summary>
        /// Recursively assigns rectangles. A node counts as a leaf when it is a Container or lacks
        /// either child. For a split, the usable length is the bounds minus the splitter thickness,
        /// and the first child's share comes from SplitRatio through ClampPrimarySize. Both
        /// children are compiled before the splitter state is filled, so the boundary search can
        /// read their leaf rectangles. The result lists the leaves in first-then-second order.
        /// </summary>
        private CompileResult CompileNode(
            DiyLayoutNode node,
            Rect bounds,
            Dictionary<DiyLayoutNode, LayoutSplitterState> existingSplitters)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                _paneBounds[node] = bounds;
                return new CompileResult
                {
                    Bounds = bounds,
                    Leaves = [node]
                };
            }

            Rect firstBounds;
            Rect secondBounds;
            Rect splitterBounds;

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal)
            {
                // Example: bounds width 1000 and thickness 4 give usable 996. Ratio 0.25 gives
                // 249. Minimum widths of 300 and 200 raise it to 300, leaving 696 for the second
                // child, with the gap at x 300 to 304.
                var usableWidth = Math.Max(0, bounds.Width - _splitterThickness);
                var firstWidth = ClampPrimarySize(usableWidth, node.SplitRatio);
                var minFirstWidth = MeasureMinimumWidth(node.FirstChild!);
                var minSecondWidth = MeasureMinimumWidth(node.SecondChild!);
                // Per-node minimum widths are applied only when both can fit. Otherwise the
                // ratio-based width stands and a child may end up below its minimum.
                if (minFirstWidth + minSecondWidth <= usableWidth)
                {
                    var maxFirstWidth = usableWidth - minSecondWidth;
                    firstWidth = Math.Clamp(firstWidth, minFirstWidth, maxFirstWidth);
                    // Only the root split consults the width resolver, and a preferred width is
                    // still clamped into the minimum-width range.
                    if (ReferenceEquals(node, _root) && _resolveRootLeadingPaneWidth?.Invoke(node, firstWidth) is { } preferredWidth && double.IsFinite(preferredWidth))
                    {
                        firstWidth = Math.Clamp(preferredWidth, minFirstWidth, maxFirstWidth);
                    }
                }
                var secondWidth = Math.Max(0, usableWidth - firstWidth);
                firstBounds = new Rect(bounds.X, bounds.Y, firstWidth, bounds.Height);
                splitterBounds = new Rect(bounds.X + firstWidth, bounds.Y, _splitterThickness, bounds.Height);
                secondBounds = new Rect(splitterBounds.Right, bounds.Y, secondWidth, bounds.Height);
            }
            else
            {
                // Vertical splits use only the ratio and the MinPaneSize floor; per-node minimum
                // heights are enforced later by ClampSplitterDelta.
                var usableHeight = Math.Max(0, bounds.Height - _splitterThickness);
                var firstHeight = ClampPrimarySize(usableHeight, node.SplitRatio);
                var secondHeight = Math.Max(0, usableHeight - firstHeight);
                firstBounds = new Rect(bounds.X, bounds.Y, bounds.Width, firstHeight);
                splitterBounds = new Rect(bounds.X, bounds.Y + firstHeight, bounds.Width, _splitterThickness);
                secondBounds = new Rect(bounds.X, splitterBounds.Bottom, bounds.Width, secondHeight);
            }

            var first = CompileNode(node.FirstChild!, firstBounds, existingSplitters);
            var second = CompileNode(node.SecondChild!, secondBounds, existingSplitters);
            var state = GetOrCreateSplitterState(node, existingSplitters);
            state.Orientation = node.Direction == DiyLayoutNode.SplitDirection.Horizontal
                ? SplitterOrientation.Horizontal
                : SplitterOrientation.Vertical;
            UpdateSplitterHandleOrientation(state);
            state.VisualBounds = splitterBounds;
            // Hit rectangle is widened symmetrically around the visual gap along the drag axis.
            // Example: thickness 4 and gap X 300 give a hit rectangle from 296, 12 wide.
            var hitInflate = (SplitterHitThickness - _splitterThickness) / 2;
            state.Bounds = node.Direction == DiyLayoutNode.SplitDirection.Horizontal
                ? new Rect(splitterBounds.X - hitInflate, splitterBounds.Y, SplitterHitThickness, splitterBounds.Height)
                : new Rect(splitterBounds.X, splitterBounds.Y - hitInflate, splitterBounds.Width, SplitterHitThickness);
            state.LeftBoundaryNodes.Clear();
            state.RightBoundaryNodes.Clear();
            // The boundary lists must be refilled on each compile because a reused state still
            // holds the leaves from the previous layout.
            state.LeftBoundaryNodes.AddRange(FilterBoundaryLeaves(first.Leaves, splitterBounds, isLeadingBoundary: true, state.Orientation));
            state.RightBoundaryNodes.AddRange(FilterBoundaryLeaves(second.Leaves, splitterBounds, isLeadingBoundary: false, state.Orientation));
            // The child itself is used when no boundary leaf or container is found.
            state.LeftNode = PickBoundaryAnchor(state.LeftBoundaryNodes, node.FirstChild!) ?? node.FirstChild!;
            state.RightNode = PickBoundaryAnchor(state.RightBoundaryNodes, node.SecondChild!) ?? node.SecondChild!;
            _splitters.Add(state);

            var leaves = new List<DiyLayoutNode>(first.Leaves.Count + second.Leaves.Count);
            leaves.AddRange(first.Leaves);
            leaves.AddRange(second.Leaves);
            return new CompileResult
            {
                Bounds = bounds,
                Leaves = leaves
            };
        }

        /// <summary>
        /// Reuses a state from the previous compile if there is one. A new state gets a fresh
        /// handle and has its events attached exactly once.
        /// </summary>
        private LayoutSplitterState GetOrCreateSplitterState(
            DiyLayoutNode splitNode,
            Dictionary<DiyLayoutNode, LayoutSplitterState> existingSplitters)
        {
            if (existingSplitters.TryGetValue(splitNode, out var existingState))
            {
                return existingState;
            }

            var handle = CreateSplitterHandle();
            var state = new LayoutSplitterState(splitNode, handle);
            AttachSplitterEvents(state);
            return state;
        }

        /// <summary>
        /// Returns the first child's length along the split axis. Zero or negative space gives 0.
        /// Space up to 80 is halved. Otherwise the ratio, kept within [0.01, 0.99], is applied and
        /// the result kept within [40, size - 40]. Example: 500 at ratio 0.05 gives 25, raised to
        /// 40; 60 at any ratio gives 30.
        /// </summary>
        private static double ClampPrimarySize(double usableSize, double ratio)
        {
            if (usableSize <= 0)
            {
                return 0;
            }

            if (usableSize <= MinPaneSize * 2)
            {
                return usableSize / 2;
            }

            return Math.Clamp(
                usableSize * Math.Clamp(ratio, 0.01, 0.99),
                MinPaneSize,
                usableSize - MinPaneSize);
        }

        /// <summary>
        /// Lazily yields the leaves that touch the splitter gap. For a side-by-side split, leading
        /// leaves have their right edge at the gap's X and trailing leaves have their left edge at
        /// the gap's right, each within 0.5. They must also overlap the gap along the other axis,
        /// which drops leaves that only meet its end.
        /// </summary>
        private IEnumerable<DiyLayoutNode> FilterBoundaryLeaves(
            IEnumerable<DiyLayoutNode> leaves,
            Rect splitterBounds,
            bool isLeadingBoundary,
            SplitterOrientation orientation)
        {
            foreach (var leaf in leaves)
            {
                if (!_paneBounds.TryGetValue(leaf, out var paneBounds))
                {
                    continue;
                }

                if (orientation == SplitterOrientation.Horizontal)
                {
                    var boundaryMatches = isLeadingBoundary
                        ? NearlyEqual(paneBounds.Right, splitterBounds.X)
                        : NearlyEqual(paneBounds.X, splitterBounds.Right);
                    if (boundaryMatches && HasVerticalOverlap(paneBounds, splitterBounds))
                    {
                        yield return leaf;
                    }
                }
                else
                {
                    var boundaryMatches = isLeadingBoundary
                        ? NearlyEqual(paneBounds.Bottom, splitterBounds.Y)
                        : NearlyEqual(paneBounds.Y, splitterBounds.Bottom);
                    if (boundaryMatches && HasHorizontalOverlap(paneBounds, splitterBounds))
                    {
                        yield return leaf;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the top-most boundary leaf, with ties within 0.5 going to the left-most. Leaves
        /// without a rectangle are skipped. With none left, it falls back to the first container
        /// found depth-first under fallbackNode.
        /// </summary>
        private DiyLayoutNode? PickBoundaryAnchor(IEnumerable<DiyLayoutNode> leaves, DiyLayoutNode fallbackNode)
        {
            DiyLayoutNode? anchor = null;
            var anchorBounds = default(Rect);
            var found = false;
            foreach (var leaf in leaves)
            {
                if (!_paneBounds.TryGetValue(leaf, out var bounds))
                {
                    continue;
                }

                if (!found || bounds.Y < anchorBounds.Y || (NearlyEqual(bounds.Y, anchorBounds.Y) && bounds.X < anchorBounds.X))
                {
                    anchor = leaf;
                    anchorBounds = bounds;
                    found = true;
                }
            }

            return anchor ?? FindFirstContainer(fallbackNode);
        }

        /// <summary>
        /// Depth-first search that tries the first child before the second. It returns null when
        /// the subtree holds no Container-typed node.
        /// </summary>
        private static DiyLayoutNode? FindFirstContainer(DiyLayoutNode node)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container)
            {
                return node;
            }

            if (node.FirstChild is not null)
            {
                var firstChild = FindFirstContainer(node.FirstChild);
                if (firstChild is not null)
                {
                    return firstChild;
                }
            }

            return node.SecondChild is null ? null : FindFirstContainer(node.SecondChild);
        }

        /// <summary>
        /// Shared half-unit tolerance for comparing edges that come from floating-point layout
        /// arithmetic.
        /// </summary>
        private static bool NearlyEqual(double left, double right)
        {
            return Math.Abs(left - right) <= 0.5;
        }

        /// <summary>
        /// The overlap must be more than 0.5 past each end, so a pane that only touches the
        /// splitter's top or bottom corner does not count.
        /// </summary>
        private static bool HasVerticalOverlap(Rect paneBounds, Rect splitterBounds)
        {
            return paneBounds.Bottom > splitterBounds.Y + 0.5 &&
                   paneBounds.Y < splitterBounds.Bottom - 0.5;
        }

        private static bool HasHorizontalOverlap(Rect paneBounds, Rect splitterBounds)
        {
            return paneBounds.Right > splitterBounds.X + 0.5 &&
                   paneBounds.X < splitterBounds.Right - 0.5;
        }

        /// <summary>
        /// Builds a transparent hit area with an inner grip that UpdateSplitterHandleOrientation
        /// sizes to the visual thickness. Allowing drop lets drag-and-drop events reach the handle.
        /// </summary>
        private Border CreateSplitterHandle()
        {
            var grip = new GalvaRia.UI.FxBorder();

            grip.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));

            var handle = new GalvaRia.UI.FxBorder
            {
                Child = grip
            };
            handle.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));

            DragDrop.SetAllowDrop(handle, true);
            return handle;
        }

        /// <summary>
        /// Called on every compile because a reused state's split may have changed direction. NaN
        /// leaves the grip's length to stretch along the handle while its thickness stays at the
        /// splitter thickness, centred in the wider hit area.
        /// </summary>
        private void UpdateSplitterHandleOrientation(LayoutSplitterState state)
        {
            state.Handle.Cursor = CreateSplitterCursor(state.Orientation);
            if (state.Handle.Child is Border grip)
            {
                if (state.Orientation == SplitterOrientation.Horizontal)
                {
                    grip.Width = _splitterThickness;
                    grip.Height = double.NaN;
                    grip.HorizontalAlignment = HorizontalAlignment.Center;
                    grip.VerticalAlignment = VerticalAlignment.Stretch;
                }
                else
                {
                    grip.Width = double.NaN;
                    grip.Height = _splitterThickness;
                    grip.HorizontalAlignment = HorizontalAlignment.Stretch;
                    grip.VerticalAlignment = VerticalAlignment.Center;
                }
            }
        }

        /// <summary>
        /// The handlers capture this state object. They stay valid because GetOrCreateSplitterState
        /// reuses the state for as long as its split survives rebuilds. Losing pointer capture ends
        /// the drag like a release, but without applying a final position.
        /// </summary>
        private void AttachSplitterEvents(LayoutSplitterState state)
        {
            var handle = state.Handle;
            handle.PointerPressed += (_, e) => OnSplitterPointerPressed(state, e);
            handle.PointerMoved += (_, e) => OnSplitterPointerMoved(state, e);
            handle.PointerReleased += (_, e) => OnSplitterPointerReleased(state, e);
            handle.PointerCaptureLost += (_, _) => CompleteSplitterDrag(state);
            handle.AddHandler(DragDrop.DragEnterEvent, (_, e) => SplitterDragEnter?.Invoke(state, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            handle.AddHandler(DragDrop.DragLeaveEvent, (_, e) => SplitterDragLeave?.Invoke(state, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            handle.AddHandler(DragDrop.DropEvent, (_, e) => SplitterDrop?.Invoke(state, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        private void OnSplitterPointerPressed(LayoutSplitterState state, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag. The start point is in surface coordinates, so
            // later moves are measured in the same space even as the handle moves.
            if (e.GetCurrentPoint(state.Handle).Properties.IsLeftButtonPressed)
            {
                _draggingSplitter = state;
                _dragStartPoint = e.GetPosition(this);
                // The root width is recorded only for side-by-side drags when a sink exists,
                // because only those can move the root leading width.
                if (state.Orientation == SplitterOrientation.Horizontal && _rootLeadingPaneWidthChanged is not null)
                {
                    _rootLeadingPaneWidthBeforeDrag = FindHorizontalRootSplitter()?.VisualBounds.X;
                }
                SplitterResizePreviewStarted?.Invoke(GetAffectedNodes(state));
                state.Handle.Cursor = CreateSplitterCursor(state.Orientation);
                // Capturing the pointer keeps move and release events coming to this handle when
                // the cursor leaves its thin hit area.
                e.Pointer.Capture(state.Handle);
                e.Handled = true;
            }
        }

        private static Cursor CreateSplitterCursor(SplitterOrientation orientation)
        {
            return new Cursor(orientation == SplitterOrientation.Horizontal
                ? StandardCursorType.SizeWestEast
                : StandardCursorType.SizeNorthSouth);
        }

        private void OnSplitterPointerMoved(LayoutSplitterState state, PointerEventArgs e)
        {
            if (!ReferenceEquals(_draggingSplitter, state))
            {
                return;
            }

            var currentPoint = e.GetPosition(this);
            ApplySplitterPointerPosition(state, currentPoint);
            e.Handled = true;
        }

        /// <summary>
        /// Takes the axis delta since the last applied step and clamps it to what the cascading
        /// neighbours can give up. A step under 0.1 is dropped without advancing the start point.
        /// Example: start X 300, then 300.05 is ignored, and a later 300.2 applies 0.2. The final
        /// InvalidateMeasure does not rebuild, because the size is unchanged, so the edited
        /// rectangles are what get arranged.
        /// </summary>
        private void ApplySplitterPointerPosition(LayoutSplitterState state, Point currentPoint)
        {
            var delta = state.Orientation == SplitterOrientation.Horizontal
                ? currentPoint.X - _dragStartPoint.X
                : currentPoint.Y - _dragStartPoint.Y;

            var clampedDelta = ClampCascadingSplitterDelta(state, delta);
            if (Math.Abs(clampedDelta) < MinimumSplitterDragDelta)
            {
                return;
            }

            var affectedNodes = new HashSet<DiyLayoutNode>();
            ApplyCascadingDragDelta(state, clampedDelta, affectedNodes);
            _dragStartPoint = currentPoint;

            // Pane headers are re-measured on every step, while full pane content is re-measured
            // only for leaves that opt in.
            InvalidateHeaderMeasures(affectedNodes);
            foreach (var node in affectedNodes)
            {
                if (_requiresLiveInteractiveMeasure(node)
                    && _paneControls.TryGetValue(node, out var child))
                {
                    child.InvalidateMeasure();
                }
            }
            InvalidateMeasure();
        }

        /// <summary>
        /// Applies the release position before completing. The guard in CompleteSplitterDrag makes
        /// a second call for the same drag, such as from capture loss, do nothing.
        /// </summary>
        private void OnSplitterPointerReleased(LayoutSplitterState state, PointerReleasedEventArgs e)
        {
            if (ReferenceEquals(_draggingSplitter, state))
            {
                ApplySplitterPointerPosition(state, e.GetPosition(this));
                CompleteSplitterDrag(state);
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the drag by turning the edited pane rectangles back into SplitRatio values, so
        /// later rebuilds reproduce the layout. The width sink is told only when the root splitter
        /// moved more than 0.5 since the press. UpdateLayout settles the new layout before the
        /// preview-ended listeners run.
        /// </summary>
        private void CompleteSplitterDrag(LayoutSplitterState state)
        {
            if (!ReferenceEquals(_draggingSplitter, state))
            {
                return;
            }

            _draggingSplitter = null;
            SyncTreeRatios();
            if (_rootLeadingPaneWidthBeforeDrag is { } previousLeadingWidth &&
                FindHorizontalRootSplitter() is { } rootSplitter &&
                Math.Abs(rootSplitter.VisualBounds.X - previousLeadingWidth) > 0.5)
            {
                _rootLeadingPaneWidthChanged?.Invoke(rootSplitter.SplitNode, rootSplitter.VisualBounds.X);
            }
            _rootLeadingPaneWidthBeforeDrag = null;
            UpdateLayout();
            SplitterResizePreviewEnded?.Invoke(GetAffectedNodes(state));
        }

        /// <summary>
        /// Returns null when the root is not a side-by-side split or is not compiled, for example
        /// in full-page mode.
        /// </summary>
        private LayoutSplitterState? FindHorizontalRootSplitter()
        {
            return _splitters.Find(splitter =>
                splitter.Orientation == SplitterOrientation.Horizontal &&
                ReferenceEquals(splitter.SplitNode, _root));
        }

        /// <summary>
        /// Collects every container under both children, without duplicates, so preview listeners
        /// can treat every pane the drag can touch, not only those next to the gap.
        /// </summary>
        private IReadOnlyList<DiyLayoutNode> GetAffectedNodes(LayoutSplitterState state)
        {
            var nodes = new HashSet<DiyLayoutNode>();
            if (state.SplitNode.FirstChild is not null)
            {
                foreach (var node in state.SplitNode.FirstChild.EnumerateContainers())
                {
                    nodes.Add(node);
                }
            }

            if (state.SplitNode.SecondChild is not null)
            {
                foreach (var node in state.SplitNode.SecondChild.EnumerateContainers())
                {
                    nodes.Add(node);
                }
            }

            return nodes.ToList();
        }

        /// <summary>
        /// Panes are found through the node maps and handles by a linear search of the splitters.
        /// Anything else, such as the overlay, reports false and is measured with the full
        /// available size.
        /// </summary>
        private bool TryGetChildMeasureSize(Control child, double layoutScale, out Size size)
        {
            if (_controlToNode.TryGetValue(child, out var node) &&
                _paneBounds.TryGetValue(node, out var bounds))
            {
                size = ToNonNegativeSize(SnapRectToLayoutGrid(bounds, layoutScale));
                return true;
            }

            foreach (var state in _splitters)
            {
                if (ReferenceEquals(state.Handle, child))
                {
                    size = ToNonNegativeSize(SnapRectToLayoutGrid(state.Bounds, layoutScale));
                    return true;
                }
            }

            size = default;
            return false;
        }

        private void InvalidateHeaderMeasures(IEnumerable<DiyLayoutNode> nodes)
        {
            foreach (var node in nodes)
            {
                InvalidateHeaderMeasure(node);
            }
        }

        /// <summary>
        /// For a Border wrapping a Grid, only the row-0 children are invalidated, so a drag step
        /// re-measures the header row without the whole pane. Any other control is invalidated as a
        /// whole.
        /// </summary>
        private void InvalidateHeaderMeasure(DiyLayoutNode node)
        {
            if (!_paneControls.TryGetValue(node, out var control))
            {
                return;
            }

            if (control is Border border &&
                border.Child is Grid grid)
            {
                foreach (Control child in grid.Children)
                {
                    if (Grid.GetRow(child) == 0)
                    {
                        child.InvalidateMeasure();
                    }
                }
                return;
            }

            control.InvalidateMeasure();
        }

        private static Size ToNonNegativeSize(Rect rect)
        {
            return new Size(Math.Max(0, rect.Width), Math.Max(0, rect.Height));
        }

        /// <summary>
        /// Rounds the four edges rather than position and size, so two rectangles that share an
        /// edge still share it after rounding. Example at scale 1: X 10.1 and right 20.6 become 10
        /// and 21, width 11.
        /// </summary>
        private static Rect SnapRectToLayoutGrid(Rect rect, double layoutScale)
        {
            var left = LayoutHelper.RoundLayoutValue(rect.X, layoutScale);
            var top = LayoutHelper.RoundLayoutValue(rect.Y, layoutScale);
            var right = LayoutHelper.RoundLayoutValue(rect.Right, layoutScale);
            var bottom = LayoutHelper.RoundLayoutValue(rect.Bottom, layoutScale);
            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Limits a move of the splitter by the boundary leaves' minimum sizes. The negative bound
        /// is how far the leading leaves can shrink, and the positive bound is how far the trailing
        /// leaves can. A side with no boundary leaves allows no movement toward it. Example:
        /// leading leaf 200 with min 40 gives -160, trailing leaf 100 with min 60 gives 40, so a
        /// request of 70 becomes 40.
        /// </summary>
        private double ClampSplitterDelta(LayoutSplitterState state, double requestedDelta)
        {
            var minDelta = double.NegativeInfinity;
            var maxDelta = double.PositiveInfinity;

            if (state.Orientation == SplitterOrientation.Horizontal)
            {
                foreach (var node in state.LeftBoundaryNodes)
                {
                    if (!_paneBounds.TryGetValue(node, out var bounds))
                    {
                        continue;
                    }

                    minDelta = Math.Max(minDelta, ResolveMinPaneWidth(node) - bounds.Width);
                }

                foreach (var node in state.RightBoundaryNodes)
                {
                    if (!_paneBounds.TryGetValue(node, out var bounds))
                    {
                        continue;
                    }

                    maxDelta = Math.Min(maxDelta, bounds.Width - ResolveMinPaneWidth(node));
                }
            }
            else
            {
                foreach (var node in state.LeftBoundaryNodes)
                {
                    if (!_paneBounds.TryGetValue(node, out var bounds))
                    {
                        continue;
                    }

                    minDelta = Math.Max(minDelta, ResolveMinPaneSize(node) - bounds.Height);
                }

                foreach (var node in state.RightBoundaryNodes)
                {
                    if (!_paneBounds.TryGetValue(node, out var bounds))
                    {
                        continue;
                    }

                    maxDelta = Math.Min(maxDelta, bounds.Height - ResolveMinPaneSize(node));
                }
            }

            if (double.IsNegativeInfinity(minDelta))
            {
                minDelta = 0;
            }

            if (double.IsPositiveInfinity(maxDelta))
            {
                maxDelta = 0;
            }

            // When the leaves are already below their minimums, the range is inverted and the
            // splitter does not move.
            if (minDelta > maxDelta)
            {
                return 0;
            }

            return Math.Clamp(requestedDelta, minDelta, maxDelta);
        }

        /// <summary>
        /// Limits a drag by the total room every cascading unit on each side has to shrink.
        /// Example: units with capacity 150 and 80 on the leading side and 50 on the trailing side
        /// clamp the delta to [-230, 50].
        /// </summary>
        private double ClampCascadingSplitterDelta(LayoutSplitterState state, double requestedDelta)
        {
            var splitNode = state.SplitNode;
            if (splitNode.FirstChild is null || splitNode.SecondChild is null)
            {
                return 0;
            }

            var isWidthAxis = splitNode.Direction == DiyLayoutNode.SplitDirection.Horizontal;
            var negativeUnits = CollectCascadeShrinkUnits(splitNode, shrinkTowardStart: true).units;
            var positiveUnits = CollectCascadeShrinkUnits(splitNode, shrinkTowardStart: false).units;

            var negativeCapacity = SumShrinkUnitCapacity(negativeUnits, isWidthAxis);
            var positiveCapacity = SumShrinkUnitCapacity(positiveUnits, isWidthAxis);
            if (-negativeCapacity > positiveCapacity)
            {
                return 0;
            }

            return Math.Clamp(requestedDelta, -negativeCapacity, positiveCapacity);
        }

        private double SumShrinkUnitCapacity(IReadOnlyList<DiyLayoutNode> units, bool isWidthAxis)
        {
            double total = 0;
            foreach (var unit in units)
            {
                total += ComputeAxisShrinkCapacity(unit, isWidthAxis);
            }

            return total;
        }

        /// <summary>
        /// Gathers the subtrees that can give up space on one side of a split: first the split's
        /// own child on that side, then, walking up through ancestors with the same direction, each
        /// sibling lying further that way. The walk stops at the first ancestor of another
        /// direction or the root, which is returned as the capacity root. Example: in root A|(B|C),
        /// shrinking toward the start from the B|C split gives units [B, A] and capacity root root.
        /// </summary>
        private (List<DiyLayoutNode> units, DiyLayoutNode capacityRoot) CollectCascadeShrinkUnits(
            DiyLayoutNode splitNode,
            bool shrinkTowardStart)
        {
            var direction = splitNode.Direction;
            var units = new List<DiyLayoutNode>();
            var firstUnit = shrinkTowardStart ? splitNode.FirstChild : splitNode.SecondChild;
            if (firstUnit is not null)
            {
                units.Add(firstUnit);
            }

            var currentNode = splitNode;
            while (currentNode.Parent is not null && currentNode.Parent.Direction == direction)
            {
                var parent = currentNode.Parent;
                if (shrinkTowardStart)
                {
                    if (ReferenceEquals(parent.SecondChild, currentNode) && parent.FirstChild is not null)
                    {
                        units.Add(parent.FirstChild);
                    }
                }
                else
                {
                    if (ReferenceEquals(parent.FirstChild, currentNode) && parent.SecondChild is not null)
                    {
                        units.Add(parent.SecondChild);
                    }
                }

                currentNode = parent;
            }

            return (units, currentNode);
        }

        /// <summary>
        /// Smallest width a subtree can take. It sums the children plus the gap for side-by-side
        /// splits and takes the larger for stacked ones. Example: (A|B) with mins 100 and 150,
        /// stacked over C with min 200, at thickness 4, needs max(254, 200) = 254.
        /// </summary>
        private double MeasureMinimumWidth(DiyLayoutNode node)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                return ResolveMinPaneWidth(node);
            }

            var firstWidth = MeasureMinimumWidth(node.FirstChild);
            var secondWidth = MeasureMinimumWidth(node.SecondChild);
            return node.Direction == DiyLayoutNode.SplitDirection.Horizontal
                ? firstWidth + _splitterThickness + secondWidth
                : Math.Max(firstWidth, secondWidth);
        }

        /// <summary>
        /// How far a subtree can shrink along one axis from its current rectangles. A leaf gives
        /// its size minus its minimum, never below 0. A split along the axis adds its children. A
        /// split across the axis takes the smaller of the two, because both children share that
        /// extent. Example: two stacked leaves 300 wide with width mins 100 and 250 give min(200,
        /// 50) = 50.
        /// </summary>
        private double ComputeAxisShrinkCapacity(DiyLayoutNode node, bool isWidthAxis)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                if (!_paneBounds.TryGetValue(node, out var bounds))
                {
                    return 0;
                }

                var actualSize = isWidthAxis ? bounds.Width : bounds.Height;
                var minSize = isWidthAxis ? ResolveMinPaneWidth(node) : ResolveMinPaneSize(node);
                return Math.Max(0, actualSize - minSize);
            }

            var firstCapacity = ComputeAxisShrinkCapacity(node.FirstChild, isWidthAxis);
            var secondCapacity = ComputeAxisShrinkCapacity(node.SecondChild, isWidthAxis);
            var sameAxis = node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis;
            return sameAxis
                ? firstCapacity + secondCapacity
                : Math.Min(firstCapacity, secondCapacity);
        }

        /// <summary>
        /// Moves a splitter by shifting lengths inside the capacity root. The delta's sign picks
        /// the side that shrinks. The neighbouring subtree on the other side grows by the full
        /// amount. The units shrink nearest-first, each up to its capacity. Everything is then laid
        /// back out from the capacity root's start edge. Example: in A|(B|C), dragging B|C left by
        /// 100 with B able to give 60 shrinks B by 60 and A by 40 and grows C by 100.
        /// </summary>
        private void ApplyCascadingDragDelta(
            LayoutSplitterState state,
            double delta,
            ISet<DiyLayoutNode> affectedNodes)
        {
            var splitNode = state.SplitNode;
            if (splitNode.FirstChild is null || splitNode.SecondChild is null)
            {
                return;
            }

            var isWidthAxis = splitNode.Direction == DiyLayoutNode.SplitDirection.Horizontal;
            var shrinkTowardStart = delta < 0;
            var requestedDelta = Math.Abs(delta);

            var (units, capacityRoot) = CollectCascadeShrinkUnits(splitNode, shrinkTowardStart);
            var capacityBounds = GetSubtreeBounds(capacityRoot);
            var axisStart = isWidthAxis ? capacityBounds.X : capacityBounds.Y;

            // Extents are read from the rectangles before any change, so growth and shrink both
            // start from the same lengths.
            var axisExtents = new Dictionary<DiyLayoutNode, double>();
            PopulateAxisExtents(capacityRoot, isWidthAxis, axisExtents);

            var growthAnchor = shrinkTowardStart ? splitNode.SecondChild : splitNode.FirstChild;
            DistributeAxisGrowth(growthAnchor!, requestedDelta, shrinkTowardStart, isWidthAxis, axisExtents);

            var remainingDelta = requestedDelta;
            foreach (var unit in units)
            {
                if (remainingDelta <= 0)
                {
                    break;
                }

                var unitDelta = Math.Min(remainingDelta, ComputeAxisShrinkCapacity(unit, isWidthAxis));
                if (unitDelta > 0)
                {
                    DistributeAxisShrink(unit, unitDelta, !shrinkTowardStart, isWidthAxis, axisExtents);
                }

                remainingDelta -= unitDelta;
            }

            // Splitter rectangles and boundary lists are recomputed from the new pane rectangles
            // because no rebuild from ratios happens during a drag.
            PlaceAxisExtents(capacityRoot, axisStart, isWidthAxis, axisExtents, affectedNodes);
            RefreshSplittersFromPaneBounds();
        }

        /// <summary>
        /// Records the current length along the axis of every node in the subtree. Leaves use their
        /// rectangle, or 0 if they have none, and splits use the union of their leaves, which
        /// includes the gaps.
        /// </summary>
        private double PopulateAxisExtents(
            DiyLayoutNode node,
            bool isWidthAxis,
            IDictionary<DiyLayoutNode, double> extents)
        {
            double axisSize;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                var bounds = _paneBounds.TryGetValue(node, out var existingBounds) ? existingBounds : default;
                axisSize = isWidthAxis ? bounds.Width : bounds.Height;
            }
            else
            {
                var nodeBounds = GetSubtreeBounds(node);
                axisSize = isWidthAxis ? nodeBounds.Width : nodeBounds.Height;
                PopulateAxisExtents(node.FirstChild, isWidthAxis, extents);
                PopulateAxisExtents(node.SecondChild, isWidthAxis, extents);
            }

            extents[node] = axisSize;
            return axisSize;
        }

        /// <summary>
        /// Adds the amount to the node's length. A split along the axis passes all of it to the
        /// child at the edge next to the moved splitter. A split across the axis passes it to both
        /// children, because they must stay the same length.
        /// </summary>
        private void DistributeAxisGrowth(
            DiyLayoutNode node,
            double amount,
            bool growFromStartEdge,
            bool isWidthAxis,
            IDictionary<DiyLayoutNode, double> extents)
        {
            extents[node] = extents.TryGetValue(node, out var currentSize) ? currentSize + amount : amount;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                return;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis)
            {
                var nextAnchor = growFromStartEdge ? node.FirstChild : node.SecondChild;
                DistributeAxisGrowth(nextAnchor, amount, growFromStartEdge, isWidthAxis, extents);
                return;
            }

            DistributeAxisGrowth(node.FirstChild, amount, growFromStartEdge, isWidthAxis, extents);
            DistributeAxisGrowth(node.SecondChild, amount, growFromStartEdge, isWidthAxis, extents);
        }

        /// <summary>
        /// Takes the amount off the node's length. In a split along the axis, the child at the
        /// shrinking edge gives up to its capacity and the other child gives the rest. Example: X|Y
        /// at 200 and 150 with min 40, shrinking 150 from the end edge, takes 110 from Y and 40
        /// from X. A split across the axis shrinks both children by the full amount.
        /// </summary>
        private void DistributeAxisShrink(
            DiyLayoutNode node,
            double amount,
            bool shrinkFromStartEdge,
            bool isWidthAxis,
            IDictionary<DiyLayoutNode, double> extents)
        {
            extents[node] = extents.TryGetValue(node, out var currentSize) ? currentSize - amount : -amount;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                return;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis)
            {
                var firstChild = shrinkFromStartEdge ? node.FirstChild : node.SecondChild;
                var secondChild = shrinkFromStartEdge ? node.SecondChild : node.FirstChild;
                var firstShrink = Math.Min(amount, ComputeAxisShrinkCapacity(firstChild, isWidthAxis));
                DistributeAxisShrink(firstChild, firstShrink, shrinkFromStartEdge, isWidthAxis, extents);
                DistributeAxisShrink(secondChild, amount - firstShrink, shrinkFromStartEdge, isWidthAxis, extents);
                return;
            }

            DistributeAxisShrink(node.FirstChild, amount, shrinkFromStartEdge, isWidthAxis, extents);
            DistributeAxisShrink(node.SecondChild, amount, shrinkFromStartEdge, isWidthAxis, extents);
        }

        /// <summary>
        /// Writes the new lengths back into the leaf rectangles, changing only the drag axis and
        /// adding each leaf to affectedNodes. Splits along the axis place their children back to
        /// back with the splitter thickness between them. Splits across the axis start both
        /// children at the same point. Each call returns the end coordinate.
        /// </summary>
        private double PlaceAxisExtents(
            DiyLayoutNode node,
            double axisStart,
            bool isWidthAxis,
            IDictionary<DiyLayoutNode, double> extents,
            ISet<DiyLayoutNode> affectedNodes)
        {
            var axisSize = extents.TryGetValue(node, out var resolvedSize) ? resolvedSize : 0;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                if (_paneBounds.TryGetValue(node, out var previousBounds))
                {
                    // A negative length is drawn as 0 wide, but the returned end still uses the
                    // raw length.
                    var clampedSize = Math.Max(0, axisSize);

                    _paneBounds[node] = isWidthAxis
                        ? new Rect(axisStart, previousBounds.Y, clampedSize, previousBounds.Height)
                        : new Rect(previousBounds.X, axisStart, previousBounds.Width, clampedSize);
                    affectedNodes.Add(node);
                }

                return axisStart + axisSize;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis)
            {
                var secondStart = PlaceAxisExtents(node.FirstChild, axisStart, isWidthAxis, extents, affectedNodes) + _splitterThickness;
                return PlaceAxisExtents(node.SecondChild, secondStart, isWidthAxis, extents, affectedNodes);
            }

            PlaceAxisExtents(node.FirstChild, axisStart, isWidthAxis, extents, affectedNodes);
            PlaceAxisExtents(node.SecondChild, axisStart, isWidthAxis, extents, affectedNodes);
            return axisStart + axisSize;
        }

        /// <summary>
        /// Grows a pane by borrowing height from one vertical neighbour. A delta of 0.5 or less,
        /// including any shrink, returns Applied with no change. A pane touching the bottom borrows
        /// from above, and any other pane borrows from below. The snapshot captures vertical ratios
        /// before any change so a caller can undo with RestoreRatios.
        /// </summary>
        internal HeightAdjustmentResult TryAdjustPaneHeight(
            DiyLayoutNode targetNode,
            double contentHeightDelta,
            out RatioSnapshot? snapshot)
        {
            snapshot = null;
            if (contentHeightDelta <= 0.5 || _root is null)
            {
                return HeightAdjustmentResult.Applied;
            }

            EnsureTopology(GetCurrentLayoutSize());
            if (!_paneBounds.TryGetValue(targetNode, out var targetBounds))
            {
                return HeightAdjustmentResult.Unsupported;
            }

            snapshot = CaptureHeightRatioSnapshot();
            var preferredDirection = IsPaneAtLayoutBottom(targetBounds)
                ? VerticalHeightBorrowDirection.TowardUpperNeighbor
                : VerticalHeightBorrowDirection.TowardLowerNeighbor;

            return TryAdjustPaneHeightWithDirections(targetNode, contentHeightDelta, preferredDirection);
        }

        /// <summary>
        /// Sets a pane to an absolute height, first through its lower neighbour and then through
        /// its upper one for any remainder. No snapshot is taken here.
        /// </summary>
        internal HeightAdjustmentResult TrySetPaneHeight(
            DiyLayoutNode targetNode,
            double desiredContentHeight)
        {
            if (_root is null)
            {
                return HeightAdjustmentResult.Unsupported;
            }

            var layoutSize = GetCurrentLayoutSize();
            EnsureTopology(layoutSize);
            if (!_paneBounds.TryGetValue(targetNode, out var targetBounds))
            {
                return HeightAdjustmentResult.Unsupported;
            }

            var desiredHeight = Math.Max(0, desiredContentHeight);
            var contentHeightDelta = desiredHeight - targetBounds.Height;

            return TryAdjustPaneHeightWithDirections(
                targetNode,
                contentHeightDelta,
                VerticalHeightBorrowDirection.TowardLowerNeighbor,
                VerticalHeightBorrowDirection.TowardUpperNeighbor);
        }

        /// <summary>
        /// Tries each direction in order for only the part still missing compared with the original
        /// height. The result is Applied when the total is within 0.5 of the request. Otherwise it
        /// is Constrained if any attempt reported progress, and Unsupported if none did.
        /// </summary>
        private HeightAdjustmentResult TryAdjustPaneHeightWithDirections(
            DiyLayoutNode targetNode,
            double contentHeightDelta,
            params VerticalHeightBorrowDirection[] directions)
        {
            if (!HasMeaningfulHeightDelta(contentHeightDelta))
            {
                return HeightAdjustmentResult.Applied;
            }

            if (!_paneBounds.TryGetValue(targetNode, out var originalBounds))
            {
                return HeightAdjustmentResult.Unsupported;
            }

            var originalHeight = originalBounds.Height;
            var anyConstrained = false;

            foreach (var direction in directions)
            {
                if (!_paneBounds.TryGetValue(targetNode, out var currentBounds))
                {
                    break;
                }

                var achievedDelta = currentBounds.Height - originalHeight;
                var stillNeeded = contentHeightDelta - achievedDelta;
                if (!HasMeaningfulHeightDelta(stillNeeded))
                {
                    break;
                }

                var result = TryAdjustPaneHeightCore(targetNode, stillNeeded, direction);
                if (result == HeightAdjustmentResult.Applied ||
                    result == HeightAdjustmentResult.Constrained)
                {
                    anyConstrained = true;
                }
            }

            // Check how much actually changed.
            if (!_paneBounds.TryGetValue(targetNode, out var finalBounds))
            {
                return anyConstrained
                    ? HeightAdjustmentResult.Constrained
                    : HeightAdjustmentResult.Unsupported;
            }

            var totalAchievedDelta = finalBounds.Height - originalHeight;
            if (HasReachedRequestedHeightDelta(contentHeightDelta, totalAchievedDelta))
            {
                return HeightAdjustmentResult.Applied;
            }

            return anyConstrained
                ? HeightAdjustmentResult.Constrained
                : HeightAdjustmentResult.Unsupported;
        }

        /// <summary>
        /// Moves one vertical splitter on each pass, at most 12 times. Each pass finds the nearest
        /// vertical ancestor split where the target sits on the growing side and clamps the move by
        /// the neighbours' minimum heights. If that leaves under 0.5 while growing, the far-side
        /// anchor pane is first grown into its own neighbours to make room, and the move is clamped
        /// again. The loop stops once the target stops moving toward the goal.
        /// </summary>
        private HeightAdjustmentResult TryAdjustPaneHeightCore(
            DiyLayoutNode targetNode,
            double contentHeightDelta,
            VerticalHeightBorrowDirection direction)
        {
            if (!HasMeaningfulHeightDelta(contentHeightDelta))
            {
                return HeightAdjustmentResult.Applied;
            }

            if (!_paneBounds.TryGetValue(targetNode, out var originalTargetBounds))
            {
                return HeightAdjustmentResult.Unsupported;
            }

            var originalTargetHeight = originalTargetBounds.Height;
            var remainingDelta = contentHeightDelta;
            var anyConstrained = false;

            for (var attempt = 0; attempt < 12 && HasMeaningfulHeightDelta(remainingDelta); attempt++)
            {
                DiyLayoutNode? boundaryAnchor = null;
                if (!TryFindVerticalHeightAdjustment(targetNode, remainingDelta, direction, out var state, out var adjustmentDelta))
                {
                    break;
                }

                if (remainingDelta > 0.5 &&
                    Math.Abs(adjustmentDelta) < 0.5 &&
                    TryPrimeBoundaryAnchorCapacity(state, remainingDelta, direction))
                {
                    boundaryAnchor = ResolveBoundaryAnchor(state, direction);
                    adjustmentDelta = ClampVerticalHeightAdjustmentDelta(state, remainingDelta, direction);
                }

                if (Math.Abs(adjustmentDelta) < 0.5)
                {
                    break;
                }

                // A copy of the rectangles before the ratio change, so each sibling along the path
                // can get back its previous height.
                var previousBounds = new Dictionary<DiyLayoutNode, Rect>(_paneBounds);
                var previousTargetHeight = _paneBounds[targetNode].Height;
                ApplySplitterRatioDelta(state, adjustmentDelta);
                // Without this, the ratio change would spread across every pane in the adjusted
                // child instead of landing on the target.
                PreserveTargetPathSiblingHeights(targetNode, state.SplitNode, previousBounds);
                if (boundaryAnchor is not null)
                {
                    PreserveTargetPathSiblingHeights(boundaryAnchor, state.SplitNode, previousBounds);
                }

                ArrangeCurrentLayout(measureChildren: true);
                if (!_paneBounds.TryGetValue(targetNode, out var currentTargetBounds))
                {
                    break;
                }

                var achievedDelta = currentTargetBounds.Height - previousTargetHeight;
                if (!HasMovedTowardRequestedHeight(remainingDelta, achievedDelta))
                {
                    break;
                }

                anyConstrained = true;
                // Recomputed from the total change since the start rather than by subtraction, so
                // rounding in each pass does not build up.
                remainingDelta = contentHeightDelta - (currentTargetBounds.Height - originalTargetHeight);
            }

            InvalidateMeasure();
            InvalidateArrange();
            if (!_paneBounds.TryGetValue(targetNode, out var finalTargetBounds))
            {
                return anyConstrained
                    ? HeightAdjustmentResult.Constrained
                    : HeightAdjustmentResult.Unsupported;
            }

            var totalAchievedDelta = finalTargetBounds.Height - originalTargetHeight;
            if (HasReachedRequestedHeightDelta(contentHeightDelta, totalAchievedDelta))
            {
                return HeightAdjustmentResult.Applied;
            }

            return anyConstrained
                ? HeightAdjustmentResult.Constrained
                : HeightAdjustmentResult.Unsupported;
        }

        /// <summary>
        /// Writes the saved ratios back onto the same node objects, then rebuilds and arranges with
        /// measurement so the layout matches them immediately.
        /// </summary>
        internal void RestoreRatios(RatioSnapshot snapshot)
        {
            foreach (var (treeNode, ratio) in snapshot.Entries)
            {
                treeNode.SplitRatio = ratio;
            }

            RebuildFromTree(GetCurrentLayoutSize(), force: true);
            ArrangeCurrentLayout(measureChildren: true);
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Example: a resolver returning 24 still gives 40.
        /// </summary>
        private double ResolveMinPaneSize(DiyLayoutNode node)
        {
            var preferredMinSize = _resolveMinPaneSize(node);
            return Math.Max(MinPaneSize, preferredMinSize);
        }

        private double ResolveMinPaneWidth(DiyLayoutNode node)
        {
            var preferredMinWidth = _resolveMinPaneWidth(node);
            return Math.Max(MinPaneSize, preferredMinWidth);
        }

        /// <summary>
        /// A pane counts as at the bottom when its lower edge is within 0.5 of the current layout
        /// height.
        /// </summary>
        private bool IsPaneAtLayoutBottom(Rect targetBounds)
        {
            var currentSize = GetCurrentLayoutSize();
            return targetBounds.Bottom >= currentSize.Height - 0.5;
        }

        private static bool HasMeaningfulHeightDelta(double delta)
        {
            return Math.Abs(delta) > 0.5;
        }

        /// <summary>
        /// Progress must exceed 0.1 in the requested direction, so a pass that only jitters by
        /// rounding ends the loop.
        /// </summary>
        private static bool HasMovedTowardRequestedHeight(double requestedDelta, double actualDelta)
        {
            return requestedDelta >= 0
                ? actualDelta > MinimumSplitterDragDelta
                : actualDelta < -MinimumSplitterDragDelta;
        }

        /// <summary>
        /// Example: a request of 100 with 99.6 achieved counts as reached, while -50 with -49.4
        /// achieved does not.
        /// </summary>
        private static bool HasReachedRequestedHeightDelta(double requestedDelta, double actualDelta)
        {
            return requestedDelta >= 0
                ? actualDelta >= requestedDelta - 0.5
                : actualDelta <= requestedDelta + 0.5;
        }

        /// <summary>
        /// After a split changes, this walks down the child that holds the target. At each vertical
        /// split on that path, it resets the ratio so the sibling without the target keeps its
        /// earlier height, leaving the change to the target's branch.
        /// </summary>
        private void PreserveTargetPathSiblingHeights(
            DiyLayoutNode targetNode,
            DiyLayoutNode adjustedSplitNode,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds)
        {
            DiyLayoutNode? current = null;
            if (adjustedSplitNode.FirstChild is not null &&
                ContainsNode(adjustedSplitNode.FirstChild, targetNode))
            {
                current = adjustedSplitNode.FirstChild;
            }
            else if (adjustedSplitNode.SecondChild is not null &&
                     ContainsNode(adjustedSplitNode.SecondChild, targetNode))
            {
                current = adjustedSplitNode.SecondChild;
            }

            if (current is null)
            {
                return;
            }

            PreserveTargetPathSiblingHeightsCore(targetNode, current, previousBounds);
            RebuildFromTree(GetCurrentLayoutSize(), force: true);
        }

        /// <summary>
        /// Each vertical level is rebuilt before going deeper, because the next level's rectangles
        /// depend on the ratio just set. Side-by-side splits are passed through unchanged.
        /// </summary>
        private void PreserveTargetPathSiblingHeightsCore(
            DiyLayoutNode targetNode,
            DiyLayoutNode currentNode,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds)
        {
            if (currentNode.Type == DiyLayoutNode.NodeType.Container ||
                currentNode.FirstChild is null ||
                currentNode.SecondChild is null)
            {
                return;
            }

            var targetInFirst = ContainsNode(currentNode.FirstChild, targetNode);
            var targetInSecond = ContainsNode(currentNode.SecondChild, targetNode);
            if (!targetInFirst && !targetInSecond)
            {
                return;
            }

            if (currentNode.Direction == DiyLayoutNode.SplitDirection.Vertical)
            {
                KeepVerticalSiblingHeight(currentNode, targetInFirst, previousBounds);
                RebuildFromTree(GetCurrentLayoutSize(), force: true);
            }

            PreserveTargetPathSiblingHeightsCore(
                targetNode,
                targetInFirst ? currentNode.FirstChild : currentNode.SecondChild,
                previousBounds);
        }

        /// <summary>
        /// If the target is in the first child, the first child gets the usable height minus the
        /// second child's old height, kept within [40, usable - 40]. Example: usable 496 and
        /// sibling 200 give 296, ratio about 0.597. If the target is in the second child, the ratio
        /// is the first child's old height over the usable height, e.g. 150 / 496 ≈ 0.302.
        /// </summary>
        private void KeepVerticalSiblingHeight(
            DiyLayoutNode splitNode,
            bool targetInFirst,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds)
        {
            if (splitNode.FirstChild is null || splitNode.SecondChild is null)
            {
                return;
            }

            var firstBounds = GetSubtreeBounds(splitNode.FirstChild);
            var secondBounds = GetSubtreeBounds(splitNode.SecondChild);
            var combinedBounds = firstBounds.Union(secondBounds);
            var usableHeight = Math.Max(1, combinedBounds.Height - _splitterThickness);

            if (targetInFirst)
            {
                if (!TryGetPreviousSubtreeBounds(splitNode.SecondChild, previousBounds, out var siblingBounds))
                {
                    return;
                }

                var desiredFirstHeight = usableHeight - siblingBounds.Height;
                var clampedFirstHeight = Math.Clamp(
                    desiredFirstHeight,
                    MinPaneSize,
                    Math.Max(MinPaneSize, usableHeight - MinPaneSize));
                splitNode.SplitRatio = Math.Clamp(clampedFirstHeight / usableHeight, 0.01, 0.99);
                return;
            }

            if (!TryGetPreviousSubtreeBounds(splitNode.FirstChild, previousBounds, out var preservedSiblingBounds))
            {
                return;
            }

            splitNode.SplitRatio = Math.Clamp(preservedSiblingBounds.Height / usableHeight, 0.01, 0.99);
        }

        /// <summary>
        /// Rebuilds a subtree's earlier rectangle as the union of its leaves in the saved map. It
        /// returns one side alone when only that side is present, and false when neither is.
        /// </summary>
        private static bool TryGetPreviousSubtreeBounds(
            DiyLayoutNode node,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds,
            out Rect bounds)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container ||
                node.FirstChild is null ||
                node.SecondChild is null)
            {
                return previousBounds.TryGetValue(node, out bounds);
            }

            var hasFirstBounds = TryGetPreviousSubtreeBounds(node.FirstChild, previousBounds, out var firstBounds);
            var hasSecondBounds = TryGetPreviousSubtreeBounds(node.SecondChild, previousBounds, out var secondBounds);
            if (hasFirstBounds && hasSecondBounds)
            {
                bounds = firstBounds.Union(secondBounds);
                return true;
            }

            bounds = hasFirstBounds ? firstBounds : secondBounds;
            return hasFirstBounds || hasSecondBounds;
        }

        /// <summary>
        /// Walks up from the target's parent, skipping side-by-side splits. It returns the first
        /// vertical split where the target is in the first child when borrowing from below, or in
        /// the second child when borrowing from above, with the move already clamped.
        /// </summary>
        private bool TryFindVerticalHeightAdjustment(
            DiyLayoutNode targetNode,
            double delta,
            VerticalHeightBorrowDirection direction,
            out LayoutSplitterState? state,
            out double clampedDelta)
        {
            var current = targetNode.Parent;
            while (current is not null)
            {
                if (current.Direction == DiyLayoutNode.SplitDirection.Vertical)
                {
                    var isTargetInFirst = current.FirstChild is not null &&
                                          ContainsNode(current.FirstChild, targetNode);
                    var isTargetInSecond = current.SecondChild is not null &&
                                           ContainsNode(current.SecondChild, targetNode);
                    if (direction == VerticalHeightBorrowDirection.TowardLowerNeighbor &&
                        isTargetInFirst &&
                        TryGetSplitterState(current, out state))
                    {
                        clampedDelta = ClampVerticalHeightAdjustmentDelta(state, delta, direction);
                        return true;
                    }

                    if (direction == VerticalHeightBorrowDirection.TowardUpperNeighbor &&
                        isTargetInSecond &&
                        TryGetSplitterState(current, out state))
                    {
                        clampedDelta = ClampVerticalHeightAdjustmentDelta(state, delta, direction);
                        return true;
                    }
                }

                current = current.Parent;
            }

            state = null;
            clampedDelta = 0;
            return false;
        }

        /// <summary>
        /// Borrowing from above means moving the splitter up, so the delta is negated before
        /// clamping and the result is a splitter move, not a height change.
        /// </summary>
        private double ClampVerticalHeightAdjustmentDelta(
            LayoutSplitterState state,
            double delta,
            VerticalHeightBorrowDirection direction)
        {
            return direction == VerticalHeightBorrowDirection.TowardLowerNeighbor
                ? ClampSplitterDelta(state, delta)
                : ClampSplitterDelta(state, -delta);
        }

        /// <summary>
        /// The pane on the far side of the splitter, which gives up height: the anchor below when
        /// borrowing downward, above when borrowing upward.
        /// </summary>
        private DiyLayoutNode? ResolveBoundaryAnchor(
            LayoutSplitterState state,
            VerticalHeightBorrowDirection direction)
        {
            return direction == VerticalHeightBorrowDirection.TowardLowerNeighbor
                ? state.RightNode
                : state.LeftNode;
        }

        /// <summary>
        /// Recursively grows the far-side anchor in the same direction so that it pushes its own
        /// splitter. This gives it room to hand back on the next clamp.
        /// </summary>
        private bool TryPrimeBoundaryAnchorCapacity(
            LayoutSplitterState state,
            double delta,
            VerticalHeightBorrowDirection direction)
        {
            var anchorNode = ResolveBoundaryAnchor(state, direction);
            if (anchorNode is null)
            {
                return false;
            }

            var result = TryAdjustPaneHeightCore(anchorNode, delta, direction);
            return result == HeightAdjustmentResult.Applied ||
                   result == HeightAdjustmentResult.Constrained;
        }

        private bool TryGetSplitterState(DiyLayoutNode splitNode, out LayoutSplitterState? state)
        {
            foreach (var candidate in _splitters)
            {
                if (ReferenceEquals(candidate.SplitNode, splitNode))
                {
                    state = candidate;
                    return true;
                }
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Does not look inside Container nodes, which are treated as leaves.
        /// </summary>
        private static bool ContainsNode(DiyLayoutNode root, DiyLayoutNode target)
        {
            if (ReferenceEquals(root, target))
            {
                return true;
            }

            return root.Type != DiyLayoutNode.NodeType.Container &&
                   ((root.FirstChild is not null && ContainsNode(root.FirstChild, target)) ||
                    (root.SecondChild is not null && ContainsNode(root.SecondChild, target)));
        }

        /// <summary>
        /// Only vertical split ratios are recorded, because the height-adjustment path only changes
        /// those.
        /// </summary>
        private RatioSnapshot CaptureHeightRatioSnapshot()
        {
            var entries = new List<(DiyLayoutNode node, double ratio)>();
            if (_root is not null)
            {
                CaptureHeightRatioSnapshot(_root, entries);
            }

            return new RatioSnapshot(entries);
        }

        /// <summary>
        /// Holds references to the tree nodes themselves, so restoring only affects those exact
        /// node objects.
        /// </summary>
        internal sealed class RatioSnapshot
        {
            public IReadOnlyList<(DiyLayoutNode node, double ratio)> Entries { get; }

            public RatioSnapshot(IReadOnlyList<(DiyLayoutNode node, double ratio)> entries)
            {
                Entries = entries;
            }
        }

        /// <summary>
        /// Applied means the requested change was reached within 0.5. Constrained means some change
        /// happened, but less than requested. Unsupported means nothing could be changed.
        /// </summary>
        internal enum HeightAdjustmentResult
        {
            Applied,
            Constrained,
            Unsupported
        }

        private enum VerticalHeightBorrowDirection
        {
            TowardLowerNeighbor,
            TowardUpperNeighbor
        }

        /// <summary>
        /// Pre-order walk that descends only through nodes typed Split and records each vertical
        /// split's ratio.
        /// </summary>
        private static void CaptureHeightRatioSnapshot(
            DiyLayoutNode node,
            List<(DiyLayoutNode node, double ratio)> entries)
        {
            if (node.Type != DiyLayoutNode.NodeType.Split)
            {
                return;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Vertical)
            {
                entries.Add((node, node.SplitRatio));
            }

            if (node.FirstChild is not null)
            {
                CaptureHeightRatioSnapshot(node.FirstChild, entries);
            }

            if (node.SecondChild is not null)
            {
                CaptureHeightRatioSnapshot(node.SecondChild, entries);
            }
        }

        /// <summary>
        /// Changes a split's ratio so its first child's length moves by delta, kept within [40,
        /// usable - 40], and then force-rebuilds. Example: combined height 504 at thickness 4 gives
        /// usable 500, so a first child of 200 plus 50 becomes ratio 0.5.
        /// </summary>
        private void ApplySplitterRatioDelta(LayoutSplitterState state, double delta)
        {
            var splitNode = state.SplitNode;
            if (splitNode.FirstChild is null || splitNode.SecondChild is null)
            {
                return;
            }

            var firstBounds = GetSubtreeBounds(splitNode.FirstChild);
            var secondBounds = GetSubtreeBounds(splitNode.SecondChild);
            var currentBounds = firstBounds.Union(secondBounds);
            var isHorizontal = state.Orientation == SplitterOrientation.Horizontal;
            double usableSize, firstSize;
            if (isHorizontal)
            {
                usableSize = Math.Max(1, currentBounds.Width - _splitterThickness);
                firstSize = firstBounds.Width;
            }
            else
            {
                usableSize = Math.Max(1, currentBounds.Height - _splitterThickness);
                firstSize = firstBounds.Height;
            }

            var requestedFirstSize = firstSize + delta;
            var clampedFirstSize = Math.Clamp(
                requestedFirstSize,
                MinPaneSize,
                Math.Max(MinPaneSize, usableSize - MinPaneSize));
            splitNode.SplitRatio = Math.Clamp(clampedFirstSize / usableSize, 0.01, 0.99);
            RebuildFromTree(GetCurrentLayoutSize(), force: true);
        }

        /// <summary>
        /// Before the first arrange, Bounds can be empty, so the size last compiled is used
        /// instead.
        /// </summary>
        private Size GetCurrentLayoutSize()
        {
            var boundsSize = Bounds.Size;
            return boundsSize.Width > 0 && boundsSize.Height > 0
                ? boundsSize
                : _compiledSize;
        }

        /// <summary>
        /// Union of a subtree's leaf rectangles, which also spans the splitter gaps. It needs every
        /// leaf below the node to be in _paneBounds.
        /// </summary>
        private Rect GetSubtreeBounds(DiyLayoutNode node)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                return _paneBounds[node];
            }

            var firstBounds = GetSubtreeBounds(node.FirstChild);
            var secondBounds = GetSubtreeBounds(node.SecondChild);
            return firstBounds.Union(secondBounds);
        }

        /// <summary>
        /// Recomputes splitter rectangles and boundary lists from edited pane rectangles, reusing
        /// the existing states so handles and handlers stay attached.
        /// </summary>
        private void RefreshSplittersFromPaneBounds()
        {
            if (_root is null)
            {
                return;
            }

            var oldStates = _splitters.ToDictionary(item => item.SplitNode);
            _splitters.Clear();
            RebuildSplitters(_root, oldStates);
        }

        private Rect RebuildSplitters(
            DiyLayoutNode node,
            Dictionary<DiyLayoutNode, LayoutSplitterState> existing)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                return _paneBounds[node];
            }

            var firstBounds = RebuildSplitters(node.FirstChild, existing);
            var secondBounds = RebuildSplitters(node.SecondChild, existing);
            var combinedBounds = firstBounds.Union(secondBounds);

            var state = existing[node];
            var hitInflate = (SplitterHitThickness - _splitterThickness) / 2;
            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal)
            {
                // The gap begins at the first child's right edge, but never before the combined
                // start, which covers a first child shrunk to zero.
                var splitterX = Math.Max(firstBounds.Right, combinedBounds.X);
                state.Orientation = SplitterOrientation.Horizontal;
                state.VisualBounds = new Rect(splitterX, combinedBounds.Y, _splitterThickness, combinedBounds.Height);
                state.Bounds = new Rect(splitterX - hitInflate, combinedBounds.Y, SplitterHitThickness, combinedBounds.Height);
            }
            else
            {
                var splitterY = Math.Max(firstBounds.Bottom, combinedBounds.Y);
                state.Orientation = SplitterOrientation.Vertical;
                state.VisualBounds = new Rect(combinedBounds.X, splitterY, combinedBounds.Width, _splitterThickness);
                state.Bounds = new Rect(combinedBounds.X, splitterY - hitInflate, combinedBounds.Width, SplitterHitThickness);
            }

            state.LeftBoundaryNodes.Clear();
            state.RightBoundaryNodes.Clear();
            state.LeftBoundaryNodes.AddRange(FilterBoundaryLeaves(node.FirstChild.EnumerateContainers(), state.VisualBounds, isLeadingBoundary: true, state.Orientation));
            state.RightBoundaryNodes.AddRange(FilterBoundaryLeaves(node.SecondChild.EnumerateContainers(), state.VisualBounds, isLeadingBoundary: false, state.Orientation));
            state.LeftNode = PickBoundaryAnchor(state.LeftBoundaryNodes, node.FirstChild) ?? node.FirstChild;
            state.RightNode = PickBoundaryAnchor(state.RightBoundaryNodes, node.SecondChild) ?? node.SecondChild;
            _splitters.Add(state);

            return combinedBounds;
        }

        private void SyncTreeRatios()
        {
            if (_root is not null)
            {
                SyncTreeRatios(_root);
            }
        }

        /// <summary>
        /// Turns the current rectangles back into ratios bottom-up: the first child's length over
        /// the combined length minus the gap, kept within [0.01, 0.99]. Example: first width 300
        /// inside 1000 at thickness 4 gives 300 / 996 ≈ 0.301.
        /// </summary>
        private Rect SyncTreeRatios(DiyLayoutNode node)
        {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null)
            {
                return _paneBounds[node];
            }

            var firstBounds = SyncTreeRatios(node.FirstChild);
            var secondBounds = SyncTreeRatios(node.SecondChild);
            var combinedBounds = firstBounds.Union(secondBounds);

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal)
            {
                var usableWidth = Math.Max(1, combinedBounds.Width - _splitterThickness);
                node.SplitRatio = Math.Clamp(firstBounds.Width / usableWidth, 0.01, 0.99);
            }
            else
            {
                var usableHeight = Math.Max(1, combinedBounds.Height - _splitterThickness);
                node.SplitRatio = Math.Clamp(firstBounds.Height / usableHeight, 0.01, 0.99);
            }

            return combinedBounds;
        }

        /// <summary>
        /// Output of one CompileNode step: the rectangle assigned to the subtree and its leaves in
        /// first-then-second order.
        /// </summary>
        private sealed class CompileResult
        {
            public Rect Bounds { get; set; }
            public List<DiyLayoutNode> Leaves { get; set; } = [];
        }
    }
}
