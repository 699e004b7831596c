/*
 * Lays out a binary tree of split and container nodes as absolutely positioned panes separated by
 * draggable splitter handles, all placed by this panel rather than by the children.
 * RebuildFromTree compiles the tree's split ratios into leaf rectangles (_paneBounds) and splitter
 * states (_splitters), reusing pane controls and splitter states keyed by node, and measure and
 * arrange only recompile when the size moves by more than half a unit. A splitter drag edits
 * _paneBounds directly, pushing the shrink through same-direction ancestors, and writes ratios
 * back into the tree only when the drag ends. Height requests work the other way: they change
 * ratios of vertical ancestor splits, recompile, and restore sibling heights along the target's
 * path, with a ratio snapshot for undoing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalvaRia.Product.DiyPage;
using GalvaRia.UI;
using Avalonia.Layout;

namespace GalvaRia.Product.DiyPage {
    /// <summary>
    /// Children hold pane controls inserted at the front, splitter handles appended after them, and
    /// an optional debug overlay appended last, so handles draw above panes. Every pane and handle
    /// is measured and arranged from rectangles this class computes, never from the child's own
    /// desired size.
    /// </summary>
    internal sealed class DiyLayoutSurface : Panel {
        /// <summary>
        /// Runtime state of one split node. VisualBounds is the gap between the two sides; Bounds
        /// is the wider hit rectangle that the handle is arranged into. The state object and its
        /// Handle are reused across rebuilds, keyed by SplitNode, so the pointer and drag-drop
        /// handlers attached once keep pointing at the same object.
        /// </summary>
        internal sealed class LayoutSplitterState {
            public DiyLayoutNode SplitNode { get; }
            public Border Handle { get; }
            public SplitterOrientation Orientation { get; set; }
            public Rect Bounds { get; set; }
            public Rect VisualBounds { get; set; }
            /// <summary>
            /// Leaves of the first and second subtree whose edge touches the gap and that overlap
            /// it along the gap's length; recomputed on every compile and every drag move.
            /// </summary>
            public List<DiyLayoutNode> LeftBoundaryNodes { get; } = [];
            public List<DiyLayoutNode> RightBoundaryNodes { get; } = [];
            /// <summary>
            /// Placeholders so the anchors are never null before the first compile; CompileNode and
            /// RebuildSplitters overwrite both with a boundary leaf or a child node.
            /// </summary>
            public DiyLayoutNode LeftNode { get; set; } = DiyLayoutNode.CreateContainer(null, "面板");
            public DiyLayoutNode RightNode { get; set; } = DiyLayoutNode.CreateContainer(null, "面板");

            public LayoutSplitterState(DiyLayoutNode splitNode, Border handle) {
                SplitNode = splitNode;
                Handle = handle;
            }
        }

        /// <summary>
        /// Named after the split direction: Horizontal places panes side by side, so the splitter
        /// is a vertical strip moved along X and shows a west-east resize cursor; Vertical stacks
        /// panes and moves along Y.
        /// </summary>
        internal enum SplitterOrientation {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Outcome of a height request: Applied when the pane ended within 0.5 of the requested
        /// change (overshoot counts), Constrained when it moved toward it but fell short,
        /// Unsupported when the pane has no bounds or nothing moved.
        /// </summary>
        internal enum HeightAdjustmentResult {
            Applied,
            Constrained,
            Unsupported
        }

        /// <summary>
        /// Which neighbour gives up height. TowardLowerNeighbor uses a vertical split that holds
        /// the target in its first child and moves that splitter down; TowardUpperNeighbor uses one
        /// that holds it in its second child and moves the splitter up.
        /// </summary>
        private enum VerticalHeightBorrowDirection {
            TowardLowerNeighbor,
            TowardUpperNeighbor
        }

        /// <summary>
        /// Only Leaves is read by callers: the leaf nodes of the compiled subtree in
        /// first-child-then-second-child order, used to pick the leaves that border each splitter.
        /// </summary>
        private sealed class CompileResult {
            public Rect Bounds { get; set; }
            public List<DiyLayoutNode> Leaves { get; set; } = [];
        }

        /// <summary>
        /// Split ratios of vertical splits captured before a height change, so RestoreRatios can
        /// put them back and recompile.
        /// </summary>
        internal sealed class RatioSnapshot {
            public IReadOnlyList<(DiyLayoutNode Node, double SplitRatio)> Entries { get; }

            public RatioSnapshot(IReadOnlyList<(DiyLayoutNode Node, double SplitRatio)> entries) {
                Entries = entries;
            }
        }

        /// <summary>
        /// Size of the gap between two sibling subtrees; every split subtracts it before dividing
        /// space and PlaceAxisExtents adds it back between neighbours.
        /// </summary>
        private const double SplitterThickness = 4;
        /// <summary>
        /// Handle rectangles start SplitterThickness before the gap, so a 12-unit hit area covers
        /// the last 4 units of the leading pane, the 4-unit gap and the first 4 units of the
        /// trailing pane.
        /// </summary>
        private const double SplitterHitThickness = 12;
        /// <summary>
        /// Floor for every pane size: callback minimums below it are raised to it, compiled sizes
        /// never go under it unless the space is too small for two panes, and the whole surface is
        /// compiled at no less than this in each dimension.
        /// </summary>
        private const double MinPaneSize = 40;
        /// <summary>
        /// Drag moves smaller than this are dropped without moving the drag origin, so tiny pointer
        /// moves add up until they cross it; height adjustment also needs at least this much
        /// progress per attempt.
        /// </summary>
        private const double MinimumSplitterDragDelta = 0.1;

        /// <summary>
        /// Supplies the control for a leaf that becomes laid out; _releasePanelControl is called
        /// after a leaf's control has been removed from Children because the leaf no longer gets
        /// bounds.
        /// </summary>
        private readonly Func<DiyLayoutNode, Control> _ensurePanelControl;
        private readonly Action<DiyLayoutNode> _releasePanelControl;
        /// <summary>
        /// Minimum height per leaf, and the default minimum width when no width callback is given;
        /// both are passed through ResolveMinPaneSize/ResolveMinPaneWidth, which apply the
        /// MinPaneSize floor.
        /// </summary>
        private readonly Func<DiyLayoutNode, double> _resolveMinPaneSize;
        private readonly Func<DiyLayoutNode, double> _resolveMinPaneWidth;
        /// <summary>
        /// Leaves for which this returns true get their whole control re-measured on every applied
        /// drag move, not just the row-0 children.
        /// </summary>
        private readonly Func<DiyLayoutNode, bool> _requiresLiveInteractiveMeasure;
        /// <summary>
        /// The first container for which this returns true is compiled as the whole layout, so only
        /// that pane is shown and every other pane and splitter is removed.
        /// </summary>
        private readonly Func<DiyLayoutNode, bool> _shouldPresentPanelAsFullPage;
        /// <summary>
        /// Null until SetRoot; while null, compiling, syncing ratios and splitter refresh all
        /// return without doing anything.
        /// </summary>
        private DiyLayoutNode? _root;
        /// <summary>
        /// Size the last compile used, after the MinPaneSize floor; it is zero until the first
        /// compile, which makes EnsureTopology compile on the first layout pass.
        /// </summary>
        private Size _compiledSize;
        /// <summary>
        /// Leaf node to rectangle in surface coordinates, unrounded. During a drag this map is
        /// edited directly and is ahead of the tree's SplitRatio values, which SyncTreeRatios only
        /// catches up when the drag ends.
        /// </summary>
        private readonly Dictionary<DiyLayoutNode, Rect> _paneBounds = [];
        /// <summary>
        /// Kept in step with _controlToNode so a measured child can be mapped back to its leaf and
        /// that leaf's rectangle.
        /// </summary>
        private readonly Dictionary<DiyLayoutNode, Control> _paneControls = [];
        private readonly Dictionary<Control, DiyLayoutNode> _controlToNode = [];
        /// <summary>
        /// Filled in post-order, since CompileNode and RebuildSplitters add a split's state after
        /// recursing into both children, so nested splitters come before their parent's.
        /// </summary>
        private readonly List<LayoutSplitterState> _splitters = [];
        /// <summary>
        /// Set only between a left-button press on a handle and its release or capture loss;
        /// pointer moves on any other handle are ignored while it is set.
        /// </summary>
        private LayoutSplitterState? _draggingSplitter;
        /// <summary>
        /// In surface coordinates; after each applied move it is reset to the current pointer
        /// position, so every move computes a delta from the last applied point rather than from
        /// the press.
        /// </summary>
        private Point _dragStartPoint;
        private DiyLayoutDebugOverlay? _debugOverlay;
        private DiyLayoutDiagnosticsOptions _diagnosticsOptions = DiyLayoutDiagnostics.Current;

        /// <summary>
        /// The list's contents are replaced on every compile and every drag move, so callers should
        /// not hold on to entries across layout changes.
        /// </summary>
        public IReadOnlyList<LayoutSplitterState> Splitters => _splitters;

        /// <summary>
        /// Drag-and-drop events arriving at a handle are forwarded with the handle's splitter state
        /// so callers can treat the gap as a drop target.
        /// </summary>
        public event Action<LayoutSplitterState, DragEventArgs>? SplitterDragEnter;
        public event Action<LayoutSplitterState, DragEventArgs>? SplitterDragLeave;
        public event Action<LayoutSplitterState, DragEventArgs>? SplitterDrop;
        /// <summary>
        /// Raised at drag start and drag end with every container under both children of the
        /// dragged split, deduplicated.
        /// </summary>
        public event Action<IReadOnlyList<DiyLayoutNode>>? SplitterResizePreviewStarted;
        public event Action<IReadOnlyList<DiyLayoutNode>>? SplitterResizePreviewEnded;

        /// <summary>
        /// Missing callbacks fall back to a fixed minimum of MinPaneSize, a width minimum equal to
        /// the height minimum, no live re-measure, and no full-page pane. The background is bound
        /// as a dynamic resource so it follows resource changes.
        /// </summary>
        public DiyLayoutSurface(Func<DiyLayoutNode, Control> ensurePanelControl, Action<DiyLayoutNode> releasePanelControl, Func<DiyLayoutNode, double>? resolveMinPaneSize = null, Func<DiyLayoutNode, bool>? requiresLiveInteractiveMeasure = null, Func<DiyLayoutNode, double>? resolveMinPaneWidth = null, Func<DiyLayoutNode, bool>? shouldPresentPanelAsFullPage = null) {
            _ensurePanelControl = ensurePanelControl;
            _releasePanelControl = releasePanelControl;
            _resolveMinPaneSize = resolveMinPaneSize ?? (_ => MinPaneSize);
            _resolveMinPaneWidth = resolveMinPaneWidth ?? _resolveMinPaneSize;
            _requiresLiveInteractiveMeasure = requiresLiveInteractiveMeasure ?? (_ => false);
            _shouldPresentPanelAsFullPage = shouldPresentPanelAsFullPage ?? (_ => false);
            ClipToBounds = true;
            UseLayoutRounding = true;
            Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfacePrimary"));
        }

        /// <summary>
        /// force makes the compile happen even before the panel has a size: with zero Bounds the
        /// tree is compiled at 40 by 40, and the first measure at the real size then differs by
        /// more than 0.5 and recompiles.
        /// </summary>
        public void SetRoot(DiyLayoutNode root) {
            _root = root;
            RebuildFromTree(Bounds.Size, force: true);
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Recompiles the current root from its ratios and structure, dropping any pane rectangles
        /// that were edited without being synced back, and re-evaluates the full-page predicate.
        /// </summary>
        internal void RefreshPresentation() {
            RebuildFromTree(Bounds.Size, force: true);
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// The subscription to the static Changed event is paired with the removal in
        /// OnDetachedFromVisualTree, so the surface only reacts to diagnostics changes while
        /// attached.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
            base.OnAttachedToVisualTree(e);
            DiyLayoutDiagnostics.Changed += OnDiagnosticsChanged;
            ApplyDiagnosticsOptions(DiyLayoutDiagnostics.Current);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
            DiyLayoutDiagnostics.Changed -= OnDiagnosticsChanged;
            RemoveDebugOverlay();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Compiles first so _paneBounds matches the size being measured, then measures each pane
        /// and handle at its own rounded rectangle; anything else, such as the debug overlay, is
        /// measured with the full available size. The panel asks for all of availableSize.
        /// </summary>
        protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize) {
            EnsureTopology(availableSize);

            var layoutScale = LayoutHelper.GetLayoutScale(this);
            foreach (var child in Children) {
                if (TryGetChildMeasureSize(child, layoutScale, out var measureSize)) {
                    child.Measure(measureSize);
                } else {
                    child.Measure(availableSize);
                }
            }

            return availableSize;
        }

        /// <summary>
        /// Recompiles only if the final size differs from the compiled one by more than half a
        /// unit; children were already measured, so arranging skips measuring again. The overlay is
        /// arranged over the entire surface.
        /// </summary>
        protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize) {
            EnsureTopology(finalSize);
            ArrangeCurrentLayout(measureChildren: false);
            _debugOverlay?.Arrange(new Rect(finalSize));

            return finalSize;
        }

        /// <summary>
        /// The overlay is created once and appended after all panes and handles, so it draws on
        /// top; later calls only pass the new options to it.
        /// </summary>
        private void EnsureDebugOverlay() {
            if (!_diagnosticsOptions.EnableDiyPageComponents) {
                return;
            }

            if (_debugOverlay is null) {
                _debugOverlay = new DiyLayoutDebugOverlay(this, _diagnosticsOptions);
                Children.Add(_debugOverlay);
            } else {
                _debugOverlay.UpdateOptions(_diagnosticsOptions);
            }
        }

        private void RemoveDebugOverlay() {
            if (_debugOverlay is null) {
                return;
            }

            Children.Remove(_debugOverlay);
            _debugOverlay = null;
        }

        private void OnDiagnosticsChanged(object? sender, DiyLayoutDiagnosticsOptions options) {
            ApplyDiagnosticsOptions(options);
        }

        /// <summary>
        /// Stores the options, adds or removes the overlay to match them, then requests a new
        /// layout pass so the overlay is measured and arranged.
        /// </summary>
        private void ApplyDiagnosticsOptions(DiyLayoutDiagnosticsOptions options) {
            _diagnosticsOptions = options;
            if (options.EnableDiyPageComponents) {
                EnsureDebugOverlay();
            } else {
                RemoveDebugOverlay();
            }
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Places every pane that has a control and every splitter handle at its rounded rectangle.
        /// measureChildren is true when a height adjustment needs children re-measured right away
        /// at their new sizes instead of waiting for the next layout pass.
        /// </summary>
        private void ArrangeCurrentLayout(bool measureChildren) {
            var layoutScale = LayoutHelper.GetLayoutScale(this);

            foreach (var (node, bounds) in _paneBounds.ToArray()) {
                if (!_paneControls.TryGetValue(node, out var control)) {
                    continue;
                }

                ArrangeChild(control, SnapRectToLayoutGrid(bounds, layoutScale), measureChildren);
            }

            foreach (var splitter in _splitters.ToArray()) {
                ArrangeChild(splitter.Handle, SnapRectToLayoutGrid(splitter.Bounds, layoutScale), measureChildren);
            }
        }

        private void ArrangeChild(Control control, Rect arrangeBounds, bool measure) {
            if (measure) {
                control.Measure(ToNonNegativeSize(arrangeBounds));
            }

            control.Arrange(arrangeBounds);
        }

        /// <summary>
        /// Recompiles when nothing has been compiled yet or the size differs by more than 0.5 in
        /// either dimension. With a compiled size of 800 by 600, a size of 800.3 by 600 keeps the
        /// current rectangles and 801 by 600 recompiles them from the ratios.
        /// </summary>
        private void EnsureTopology(Size size) {
            if (_root is null) {
                return;
            }

            if (_compiledSize.Width <= 0
                || _compiledSize.Height <= 0
                || Math.Abs(_compiledSize.Width - size.Width) > 0.5
                || Math.Abs(_compiledSize.Height - size.Height) > 0.5) {
                RebuildFromTree(size, force: false);
            }
        }

        /// <summary>
        /// Compiles the tree into fresh rectangles and splitter states, then reconciles Children.
        /// Controls and splitter states are copied out before the maps are cleared, so nodes that
        /// stay laid out keep their control and handle.
        /// </summary>
        private void RebuildFromTree(Size size, bool force) {
            if (_root is null) {
                return;
            }

            var width = Math.Max(0, size.Width);
            var height = Math.Max(0, size.Height);
            // Without force, a size that is zero in both dimensions is skipped; a size that is
            // zero in just one is still compiled, floored to MinPaneSize.
            if (!force && width <= 0 && height <= 0) {
                return;
            }

            width = Math.Max(width, MinPaneSize);
            height = Math.Max(height, MinPaneSize);

            var existingControls = new Dictionary<DiyLayoutNode, Control>(_paneControls);
            var oldStates = _splitters.ToDictionary(item => item.SplitNode);

            _paneBounds.Clear();
            _paneControls.Clear();
            _controlToNode.Clear();
            _splitters.Clear();

            // If any container asks to be shown full page, only that container is compiled over
            // the whole area; the rest of the tree gets no bounds and no splitters in this pass.
            var root = _root.EnumerateContainers().FirstOrDefault(_shouldPresentPanelAsFullPage) ?? _root;
            CompileNode(root, new Rect(0, 0, width, height), oldStates);

            // Order matters: panes must be compiled before controls are synced, and _compiledSize
            // is written last so it describes the layout actually stored.
            SyncPaneControls(existingControls);
            SyncSplitterHandles(oldStates);
            _compiledSize = new Size(width, height);
        }

        /// <summary>
        /// Three cases per node: an old control whose leaf is still laid out is kept (and
        /// re-inserted at the front if it left Children), an old control whose leaf is gone is
        /// removed and then released, and a newly laid-out leaf gets its control from
        /// _ensurePanelControl.
        /// </summary>
        private void SyncPaneControls(Dictionary<DiyLayoutNode, Control> existingControls) {
            var activeNodes = _paneBounds.Keys.ToHashSet();

            foreach (var (node, control) in existingControls) {
                if (activeNodes.Contains(node)) {
                    _paneControls[node] = control;
                    _controlToNode[control] = node;
                    if (!Children.Contains(control)) {
                        Children.Insert(0, control);
                    }
                    continue;
                }

                Children.Remove(control);
                _paneControls.Remove(node);
                _controlToNode.Remove(control);
                _releasePanelControl(node);
            }

            foreach (var node in activeNodes) {
                if (_paneControls.ContainsKey(node)) {
                    continue;
                }

                var control = existingControls.GetValueOrDefault(node) ?? _ensurePanelControl(node);
                _paneControls[node] = control;
                _controlToNode[control] = node;
                if (!Children.Contains(control)) {
                    Children.Insert(0, control);
                }
            }
        }

        /// <summary>
        /// Removes handles whose split was not compiled this time and appends handles of new
        /// states; handles that stay keep their place in Children.
        /// </summary>
        private void SyncSplitterHandles(Dictionary<DiyLayoutNode, LayoutSplitterState> oldStates) {
            var currentNodes = _splitters.Select(item => item.SplitNode).ToHashSet();
            foreach (var (node, state) in oldStates) {
                if (!currentNodes.Contains(node)) {
                    Children.Remove(state.Handle);
                }
            }

            foreach (var state in _splitters) {
                if (!Children.Contains(state.Handle)) {
                    Children.Add(state.Handle);
                }
            }
        }

        /// <summary>
        /// A node counts as a leaf when it is a container or a split missing either child; such a
        /// node gets the whole rectangle and its remaining child is not compiled. Example for a
        /// horizontal split of width 404 and ratio 0.25: usable 400, first width 100, gap at x 100
        /// to 104, second pane from 104 with width 300.
        /// </summary>
        private CompileResult CompileNode(DiyLayoutNode node, Rect bounds, Dictionary<DiyLayoutNode, LayoutSplitterState> existingSplitters) {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                _paneBounds[node] = bounds;
                return new CompileResult {
                    Bounds = bounds,
                    Leaves = [node]
                };
            }

            Rect first;
            Rect splitterVisual;
            Rect second;

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal) {
                var usableWidth = Math.Max(0, bounds.Width - SplitterThickness);
                var firstWidth = ClampPrimarySize(usableWidth, node.SplitRatio);
                var secondWidth = Math.Max(0, usableWidth - firstWidth);

                first = new Rect(bounds.X, bounds.Y, firstWidth, bounds.Height);
                splitterVisual = new Rect(bounds.X + firstWidth, bounds.Y, SplitterThickness, bounds.Height);
                second = new Rect(splitterVisual.Right, bounds.Y, secondWidth, bounds.Height);
            } else {
                var usableHeight = Math.Max(0, bounds.Height - SplitterThickness);
                var firstHeight = ClampPrimarySize(usableHeight, node.SplitRatio);
                var secondHeight = Math.Max(0, usableHeight - firstHeight);

                first = new Rect(bounds.X, bounds.Y, bounds.Width, firstHeight);
                splitterVisual = new Rect(bounds.X, bounds.Y + firstHeight, bounds.Width, SplitterThickness);
                second = new Rect(bounds.X, splitterVisual.Bottom, bounds.Width, secondHeight);
            }

            // Both children are compiled before the boundary leaves are filtered, because
            // FilterBoundaryLeaves looks up their rectangles in _paneBounds.
            var firstResult = CompileNode(node.FirstChild, first, existingSplitters);
            var secondResult = CompileNode(node.SecondChild, second, existingSplitters);

            var state = GetOrCreateSplitterState(node, existingSplitters);
            state.Orientation = node.Direction == DiyLayoutNode.SplitDirection.Horizontal
                ? SplitterOrientation.Horizontal
                : SplitterOrientation.Vertical;
            UpdateSplitterHandleOrientation(state);
            state.VisualBounds = splitterVisual;
            // The hit rectangle starts one gap width before the visual gap; with
            // SplitterHitThickness 12 it ends one gap width after it.
            var handleLeadInset = SplitterThickness;
            state.Bounds = node.Direction == DiyLayoutNode.SplitDirection.Horizontal
                ? new Rect(splitterVisual.X - handleLeadInset, splitterVisual.Y, SplitterHitThickness, splitterVisual.Height)
                : new Rect(splitterVisual.X, splitterVisual.Y - handleLeadInset, splitterVisual.Width, SplitterHitThickness);
            state.LeftBoundaryNodes.Clear();
            state.RightBoundaryNodes.Clear();
            // Boundary leaves come from the leaves of each compiled side; LeftNode and RightNode
            // then fall back to the child itself if no leaf or container is found.
            state.LeftBoundaryNodes.AddRange(FilterBoundaryLeaves(firstResult.Leaves, splitterVisual, isLeadingBoundary: true, state.Orientation));
            state.RightBoundaryNodes.AddRange(FilterBoundaryLeaves(secondResult.Leaves, splitterVisual, isLeadingBoundary: false, state.Orientation));
            state.LeftNode = PickBoundaryAnchor(state.LeftBoundaryNodes, node.FirstChild) ?? node.FirstChild;
            state.RightNode = PickBoundaryAnchor(state.RightBoundaryNodes, node.SecondChild) ?? node.SecondChild;
            _splitters.Add(state);

            // Leaves are passed up so the parent split can pick its own boundary leaves from the
            // whole subtree.
            var leaves = new List<DiyLayoutNode>(firstResult.Leaves.Count + secondResult.Leaves.Count);
            leaves.AddRange(firstResult.Leaves);
            leaves.AddRange(secondResult.Leaves);

            return new CompileResult {
                Bounds = bounds,
                Leaves = leaves
            };
        }

        /// <summary>
        /// Reused states keep their handle and handlers; only a split without a previous state gets
        /// a new handle, with handlers that capture the new state.
        /// </summary>
        private LayoutSplitterState GetOrCreateSplitterState(DiyLayoutNode splitNode, Dictionary<DiyLayoutNode, LayoutSplitterState> existingSplitters) {
            if (existingSplitters.TryGetValue(splitNode, out var state)) {
                return state;
            }

            var handle = CreateSplitterHandle();
            var newState = new LayoutSplitterState(splitNode, handle);
            AttachSplitterEvents(newState);
            return newState;
        }

        /// <summary>
        /// Returns the size of the first side. Zero or negative space gives 0; up to 80 units is
        /// split evenly even though both halves fall under MinPaneSize (60 gives 30 each).
        /// Otherwise the ratio is held to 0.01..0.99 and the size to MinPaneSize..usable minus
        /// MinPaneSize: with 400 usable, ratio 0.05 gives 40 and ratio 0.99 gives 360.
        /// </summary>
        private static double ClampPrimarySize(double usableSize, double ratio) {
            if (usableSize <= 0) {
                return 0;
            }

            if (usableSize <= MinPaneSize * 2) {
                return usableSize / 2;
            }

            return Math.Clamp(usableSize * Math.Clamp(ratio, 0.01, 0.99), MinPaneSize, usableSize - MinPaneSize);
        }

        /// <summary>
        /// Lazy iterator, so it reads _paneBounds when the caller enumerates it. A leaf qualifies
        /// when its edge facing the gap lies within 0.5 of the gap's edge and it overlaps the gap
        /// by more than 0.5 along the gap's length, which rejects panes that only meet the gap at a
        /// corner.
        /// </summary>
        private IEnumerable<DiyLayoutNode> FilterBoundaryLeaves(IEnumerable<DiyLayoutNode> leaves, Rect splitterBounds, bool isLeadingBoundary, SplitterOrientation orientation) {
            foreach (var leaf in leaves) {
                if (!_paneBounds.TryGetValue(leaf, out var paneBounds)) {
                    continue;
                }

                if (orientation == SplitterOrientation.Horizontal) {
                    var touchesBoundary = isLeadingBoundary
                        ? NearlyEqual(paneBounds.Right, splitterBounds.X)
                        : NearlyEqual(paneBounds.X, splitterBounds.Right);
                    if (!touchesBoundary || !HasVerticalOverlap(paneBounds, splitterBounds)) {
                        continue;
                    }
                } else {
                    var touchesBoundary = isLeadingBoundary
                        ? NearlyEqual(paneBounds.Bottom, splitterBounds.Y)
                        : NearlyEqual(paneBounds.Y, splitterBounds.Bottom);
                    if (!touchesBoundary || !HasHorizontalOverlap(paneBounds, splitterBounds)) {
                        continue;
                    }
                }

                yield return leaf;
            }
        }

        /// <summary>
        /// Picks the boundary leaf with the smallest Y, breaking near-ties (within 0.5) by smallest
        /// X. With no boundary leaf, falls back to the first container found depth-first in
        /// fallbackNode.
        /// </summary>
        private DiyLayoutNode? PickBoundaryAnchor(IEnumerable<DiyLayoutNode> leaves, DiyLayoutNode fallbackNode) {
            DiyLayoutNode? topmostLeft = null;
            var topmostBounds = default(Rect);
            var hasAnchor = false;

            foreach (var leaf in leaves) {
                if (!_paneBounds.TryGetValue(leaf, out var bounds)) {
                    continue;
                }

                if (!hasAnchor
                    || bounds.Y < topmostBounds.Y
                    || (NearlyEqual(bounds.Y, topmostBounds.Y) && bounds.X < topmostBounds.X)) {
                    topmostLeft = leaf;
                    topmostBounds = bounds;
                    hasAnchor = true;
                }
            }

            return topmostLeft ?? FindFirstContainer(fallbackNode);
        }

        /// <summary>
        /// Depth-first, first child before second; returns null only when the subtree holds no
        /// container at all.
        /// </summary>
        private static DiyLayoutNode? FindFirstContainer(DiyLayoutNode node) {
            if (node.Type == DiyLayoutNode.NodeType.Container) {
                return node;
            }

            if (node.FirstChild is not null) {
                var first = FindFirstContainer(node.FirstChild);
                if (first is not null) {
                    return first;
                }
            }

            if (node.SecondChild is not null) {
                return FindFirstContainer(node.SecondChild);
            }

            return null;
        }

        /// <summary>
        /// Half-unit tolerance, the same used for size changes in EnsureTopology and for height
        /// comparisons.
        /// </summary>
        private static bool NearlyEqual(double left, double right) => Math.Abs(left - right) <= 0.5;

        /// <summary>
        /// Strict overlap by more than 0.5 on both ends, so a pane that ends exactly where the gap
        /// starts along its length does not count.
        /// </summary>
        private static bool HasVerticalOverlap(Rect paneBounds, Rect splitterBounds) =>
            paneBounds.Bottom > splitterBounds.Y + 0.5 && paneBounds.Y < splitterBounds.Bottom - 0.5;

        private static bool HasHorizontalOverlap(Rect paneBounds, Rect splitterBounds) =>
            paneBounds.Right > splitterBounds.X + 0.5 && paneBounds.X < splitterBounds.Right - 0.5;

        /// <summary>
        /// The outer border fills the hit rectangle, has a background brush so its whole area takes
        /// pointer input, and accepts drops; the inner border is the visible strip sized by
        /// UpdateSplitterHandleOrientation.
        /// </summary>
        private static Border CreateSplitterHandle() {
            var inner = new FxBorder();
            inner.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));

            var outer = new FxBorder {
                Child = inner
            };
            outer.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
            DragDrop.SetAllowDrop(outer, true);
            return outer;
        }

        /// <summary>
        /// Sets the resize cursor, then sizes the inner strip: 4 units wide and full height,
        /// centred, for side-by-side splits, and the reverse for stacked ones. If the child is not
        /// a Border only the cursor changes.
        /// </summary>
        private static void UpdateSplitterHandleOrientation(LayoutSplitterState state) {
            state.Handle.Cursor = CreateSplitterCursor(state.Orientation);

            if (state.Handle.Child is not Border inner) {
                return;
            }

            if (state.Orientation == SplitterOrientation.Horizontal) {
                inner.Width = 4;
                inner.Height = double.NaN;
                inner.HorizontalAlignment = HorizontalAlignment.Center;
                inner.VerticalAlignment = VerticalAlignment.Stretch;
            } else {
                inner.Width = double.NaN;
                inner.Height = 4;
                inner.HorizontalAlignment = HorizontalAlignment.Stretch;
                inner.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Handlers are attached once per state and capture it, which is why states are reused
        /// rather than recreated. Drag-drop handlers listen for Direct and Bubble routing so drops
        /// on the inner strip also reach them.
        /// </summary>
        private void AttachSplitterEvents(LayoutSplitterState state) {
            var handle = state.Handle;
            handle.PointerPressed += (_, e) => OnSplitterPointerPressed(state, e);
            handle.PointerMoved += (_, e) => OnSplitterPointerMoved(state, e);
            handle.PointerReleased += (_, e) => OnSplitterPointerReleased(state, e);
            handle.PointerCaptureLost += (_, _) => CompleteSplitterDrag(state);

            handle.AddHandler(DragDrop.DragEnterEvent, (_, e) => SplitterDragEnter?.Invoke(state, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            handle.AddHandler(DragDrop.DragLeaveEvent, (_, e) => SplitterDragLeave?.Invoke(state, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            handle.AddHandler(DragDrop.DropEvent, (_, e) => SplitterDrop?.Invoke(state, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Only a left-button press starts a drag. The start point is taken relative to the
        /// surface, because the handle itself moves during the drag. Capturing the pointer keeps
        /// move and release events coming to this handle after the pointer leaves its 12-unit area.
        /// </summary>
        private void OnSplitterPointerPressed(LayoutSplitterState state, PointerPressedEventArgs e) {
            var point = e.GetCurrentPoint(state.Handle);
            if (!point.Properties.IsLeftButtonPressed) {
                return;
            }

            _draggingSplitter = state;
            _dragStartPoint = e.GetPosition(this);
            SplitterResizePreviewStarted?.Invoke(GetAffectedNodes(state));
            state.Handle.Cursor = CreateSplitterCursor(state.Orientation);
            e.Pointer.Capture(state.Handle);
            e.Handled = true;
        }

        private static Cursor CreateSplitterCursor(SplitterOrientation orientation) => new(
            orientation == SplitterOrientation.Horizontal
                ? StandardCursorType.SizeWestEast
                : StandardCursorType.SizeNorthSouth);

        private void OnSplitterPointerMoved(LayoutSplitterState state, PointerEventArgs e) {
            if (!ReferenceEquals(_draggingSplitter, state)) {
                return;
            }

            ApplySplitterPointerPosition(state, e.GetPosition(this));
            e.Handled = true;
        }

        /// <summary>
        /// Takes the pointer movement along the split axis since the last applied point, limits it
        /// to what the panes on both sides can give up, and reshapes the pane rectangles; tree
        /// ratios are untouched until the drag completes.
        /// </summary>
        private void ApplySplitterPointerPosition(LayoutSplitterState state, Point currentPoint) {
            var requestedDelta = state.Orientation == SplitterOrientation.Horizontal
                ? currentPoint.X - _dragStartPoint.X
                : currentPoint.Y - _dragStartPoint.Y;

            // Example: a pointer move of +30 where the trailing side can only shrink by 20 gives a
            // delta of 20; the drag origin then jumps to the pointer, so the 10 excess units are
            // not carried over.
            var delta = ClampCascadingSplitterDelta(state, requestedDelta);
            if (Math.Abs(delta) < MinimumSplitterDragDelta) {
                return;
            }

            var affectedNodes = new HashSet<DiyLayoutNode>();
            ApplyCascadingDragDelta(state, delta, affectedNodes);
            _dragStartPoint = currentPoint;

            // Affected panes have their row-0 content re-measured; panes flagged by
            // _requiresLiveInteractiveMeasure are re-measured entirely, and the surface itself is
            // re-measured to place everything at the new rectangles.
            InvalidateHeaderMeasures(affectedNodes);
            foreach (var node in affectedNodes) {
                if (_requiresLiveInteractiveMeasure(node) && _paneControls.TryGetValue(node, out var control)) {
                    control.InvalidateMeasure();
                }
            }
            InvalidateMeasure();
        }

        /// <summary>
        /// The final position is applied before completing. Releasing capture afterwards can raise
        /// PointerCaptureLost, which reaches CompleteSplitterDrag again but returns at once because
        /// _draggingSplitter is already null.
        /// </summary>
        private void OnSplitterPointerReleased(LayoutSplitterState state, PointerReleasedEventArgs e) {
            if (ReferenceEquals(_draggingSplitter, state)) {
                ApplySplitterPointerPosition(state, e.GetPosition(this));
                CompleteSplitterDrag(state);
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs from release or capture loss, whichever comes first; the guard lets it act once.
        /// Ratios are written back from the edited rectangles before layout runs, so the
        /// synchronous UpdateLayout recompiles nearly the same rectangles.
        /// </summary>
        private void CompleteSplitterDrag(LayoutSplitterState state) {
            if (!ReferenceEquals(_draggingSplitter, state)) {
                return;
            }

            _draggingSplitter = null;
            SyncTreeRatios();
            UpdateLayout();
            SplitterResizePreviewEnded?.Invoke(GetAffectedNodes(state));
        }

        private IReadOnlyList<DiyLayoutNode> GetAffectedNodes(LayoutSplitterState state) {
            var nodes = new HashSet<DiyLayoutNode>();
            if (state.SplitNode.FirstChild is not null) {
                foreach (var node in state.SplitNode.FirstChild.EnumerateContainers()) {
                    nodes.Add(node);
                }
            }
            if (state.SplitNode.SecondChild is not null) {
                foreach (var node in state.SplitNode.SecondChild.EnumerateContainers()) {
                    nodes.Add(node);
                }
            }
            return nodes.ToList();
        }

        /// <summary>
        /// Pane controls are found through _controlToNode, handles by scanning _splitters; a child
        /// found in neither (the debug overlay) returns false and is measured with the full
        /// available size.
        /// </summary>
        private bool TryGetChildMeasureSize(Control child, double layoutScale, out Size size) {
            if (_controlToNode.TryGetValue(child, out var node) && _paneBounds.TryGetValue(node, out var paneBounds)) {
                size = ToNonNegativeSize(SnapRectToLayoutGrid(paneBounds, layoutScale));
                return true;
            }

            foreach (var splitter in _splitters) {
                if (!ReferenceEquals(splitter.Handle, child)) {
                    continue;
                }

                size = ToNonNegativeSize(SnapRectToLayoutGrid(splitter.Bounds, layoutScale));
                return true;
            }

            size = default;
            return false;
        }

        private void InvalidateHeaderMeasures(IEnumerable<DiyLayoutNode> nodes) {
            foreach (var node in nodes) {
                InvalidateHeaderMeasure(node);
            }
        }

        /// <summary>
        /// When a pane control is a Border whose child is a Grid, only that grid's row-0 children
        /// are invalidated, leaving the rest of the grid alone; any other control is invalidated as
        /// a whole.
        /// </summary>
        private void InvalidateHeaderMeasure(DiyLayoutNode node) {
            if (!_paneControls.TryGetValue(node, out var control)) {
                return;
            }

            if (control is Border { Child: Grid grid } border) {
                foreach (Control child in grid.Children) {
                    if (Grid.GetRow(child) == 0) {
                        child.InvalidateMeasure();
                    }
                }
                return;
            }

            control.InvalidateMeasure();
        }

        private static Size ToNonNegativeSize(Rect rect) => new(
            Math.Max(0, rect.Width),
            Math.Max(0, rect.Height));

        /// <summary>
        /// Rounds each edge rather than the width, so two rectangles sharing an edge round it to
        /// the same place and no gap or overlap appears between them. With a scale of 2, an edge at
        /// 10.3 becomes 10.5.
        /// </summary>
        private static Rect SnapRectToLayoutGrid(Rect rect, double layoutScale) {
            var left = LayoutHelper.RoundLayoutValue(rect.X, layoutScale);
            var top = LayoutHelper.RoundLayoutValue(rect.Y, layoutScale);
            var right = LayoutHelper.RoundLayoutValue(rect.Right, layoutScale);
            var bottom = LayoutHelper.RoundLayoutValue(rect.Bottom, layoutScale);

            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Limits a splitter move by the boundary leaves only: each leading leaf may shrink to its
        /// minimum, each trailing leaf likewise. Example, vertical: upper leaf 100 high with
        /// minimum 40 gives -60, lower leaf 70 high gives +30, so a request of +50 returns 30.
        /// </summary>
        private double ClampSplitterDelta(LayoutSplitterState state, double requestedDelta) {
            var minDelta = double.NegativeInfinity;
            var maxDelta = double.PositiveInfinity;

            if (state.Orientation == SplitterOrientation.Horizontal) {
                foreach (var node in state.LeftBoundaryNodes) {
                    if (!_paneBounds.TryGetValue(node, out var bounds)) {
                        continue;
                    }

                    minDelta = Math.Max(minDelta, ResolveMinPaneWidth(node) - bounds.Width);
                }

                foreach (var node in state.RightBoundaryNodes) {
                    if (!_paneBounds.TryGetValue(node, out var bounds)) {
                        continue;
                    }

                    maxDelta = Math.Min(maxDelta, bounds.Width - ResolveMinPaneWidth(node));
                }
            } else {
                foreach (var node in state.LeftBoundaryNodes) {
                    if (!_paneBounds.TryGetValue(node, out var bounds)) {
                        continue;
                    }

                    minDelta = Math.Max(minDelta, ResolveMinPaneSize(node) - bounds.Height);
                }

                foreach (var node in state.RightBoundaryNodes) {
                    if (!_paneBounds.TryGetValue(node, out var bounds)) {
                        continue;
                    }

                    maxDelta = Math.Min(maxDelta, bounds.Height - ResolveMinPaneSize(node));
                }
            }

            // A side without boundary leaves allows no movement toward it, since its limit becomes
            // 0 instead of unbounded.
            if (double.IsNegativeInfinity(minDelta)) {
                minDelta = 0;
            }

            if (double.IsPositiveInfinity(maxDelta)) {
                maxDelta = 0;
            }

            // Happens when a boundary leaf is already below its minimum, so no movement is allowed
            // either way.
            if (minDelta > maxDelta) {
                return 0;
            }

            return Math.Clamp(requestedDelta, minDelta, maxDelta);
        }

        /// <summary>
        /// Bounds a drag by everything that can shrink on each side, including sibling subtrees of
        /// same-direction ancestors. If the start side can give 60 and the end side 20, the drag is
        /// limited to -60..20.
        /// </summary>
        private double ClampCascadingSplitterDelta(LayoutSplitterState state, double requestedDelta) {
            var splitNode = state.SplitNode;
            if (splitNode.FirstChild is null || splitNode.SecondChild is null) {
                return 0;
            }

            var isWidthAxis = splitNode.Direction == DiyLayoutNode.SplitDirection.Horizontal;
            var maximumShrink = -SumShrinkUnitCapacity(
                CollectCascadeShrinkUnits(splitNode, shrinkTowardStart: true).units,
                isWidthAxis);
            var availableShrink = SumShrinkUnitCapacity(
                CollectCascadeShrinkUnits(splitNode, shrinkTowardStart: false).units,
                isWidthAxis);
            if (maximumShrink > availableShrink) {
                return 0;
            }

            return Math.Clamp(requestedDelta, maximumShrink, availableShrink);
        }

        /// <summary>
        /// Capacities are never negative, so the sum is 0 when nothing can shrink.
        /// </summary>
        private double SumShrinkUnitCapacity(
            IReadOnlyList<DiyLayoutNode> units,
            bool isWidthAxis) {
            var sum = 0.0;
            foreach (var shrinkableUnit in units) {
                sum += ComputeAxisShrinkCapacity(shrinkableUnit, isWidthAxis);
            }
            return sum;
        }

        /// <summary>
        /// 沿 splitNode 自身方向一路向外：每当直接父顶与 splitNode 同向且当前子节点位于「磁吸缩小端」时，
        /// 该父顶的对侧那棵子树也必须算进可缩容量池；
        /// 若方向相反（例如父顶已是横向、当前子树仍在竖向链上），则停止向外扩展。
        /// </summary>
        private (List<DiyLayoutNode> units, DiyLayoutNode unsatisfied) CollectCascadeShrinkUnits(
            DiyLayoutNode splitNode,
            bool shrinkTowardStart) {
            // Besides the shrinkable units, returns the highest ancestor reached along the
            // same-direction chain, which ApplyCascadingDragDelta uses as the region to lay out
            // again.
            var axis = splitNode.Direction;
            var shrinkableNodes = new List<DiyLayoutNode>();

            // Units are ordered nearest first, so the magnet child shrinks before ancestor
            // siblings. Example: A splits [B | C] side by side and C splits [D | E] the same way;
            // dragging C's splitter toward the start gives D then B, toward the end gives only E,
            // and the chain root is A in both cases.
            var magnetChild = shrinkTowardStart ? splitNode.FirstChild : splitNode.SecondChild;
            if (magnetChild is not null) {
                shrinkableNodes.Add(magnetChild);
            }

            var currentNode = splitNode;
            // The walk continues up through ancestors that add nothing, so the returned chain root
            // is always the top of the same-direction run.
            while (currentNode.Parent is { } parent && parent.Direction == axis) {
                var ancestor = parent;

                if (shrinkTowardStart) {
                    if (ReferenceEquals(ancestor.SecondChild, currentNode) && ancestor.FirstChild is not null) {
                        shrinkableNodes.Add(ancestor.FirstChild);
                    }
                } else {
                    if (ReferenceEquals(ancestor.FirstChild, currentNode) && ancestor.SecondChild is not null) {
                        shrinkableNodes.Add(ancestor.SecondChild);
                    }
                }

                currentNode = ancestor;
            }

            return (shrinkableNodes, currentNode);
        }

        /// <summary>
        /// 容量 = 单个结构沿本轴方向能安全缩小的最大量。
        ///
        /// 叶子节点：当前尺寸减去本轴最小尺寸。
        /// 分割方向与本轴一致：容量 = 两子树容量之和。
        /// 分割方向与本轴交叉：容量 = 两子树容量中的最小值。
        /// </summary>
        private double ComputeAxisShrinkCapacity(DiyLayoutNode node, bool isWidthAxis) {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                // A leaf with no compiled rectangle can give nothing, and a leaf already below its
                // minimum gives 0 rather than a negative amount.
                if (!_paneBounds.TryGetValue(node, out var bounds)) {
                    return 0;
                }
                var currentAxisSize = isWidthAxis ? bounds.Width : bounds.Height;
                var minimumAxisSize = isWidthAxis ? ResolveMinPaneWidth(node) : ResolveMinPaneSize(node);
                return Math.Max(0, currentAxisSize - minimumAxisSize);
            }

            var firstCapacity = ComputeAxisShrinkCapacity(node.FirstChild, isWidthAxis);
            var secondCapacity = ComputeAxisShrinkCapacity(node.SecondChild, isWidthAxis);

            var isCrossAxis = node.Direction == DiyLayoutNode.SplitDirection.Horizontal != isWidthAxis;
            if (isCrossAxis) {
                return Math.Min(firstCapacity, secondCapacity);
            }

            return firstCapacity + secondCapacity;
        }

        /// <summary>
        /// Rebuilds the whole same-direction chain along the drag axis: record every node's extent,
        /// grow the child on the splitter's far side, shrink units in order up to their capacity,
        /// then place everything again from the chain's start. Example: [L 200 | R 300] dragged by
        /// +30 becomes L 230 and R 270, with R starting 234 after L's start.
        /// </summary>
        private void ApplyCascadingDragDelta(LayoutSplitterState state, double delta, ISet<DiyLayoutNode> affectedNodes) {
            var splitNode = state.SplitNode;
            if (splitNode.FirstChild is null || splitNode.SecondChild is null) {
                return;
            }

            var isWidthAxis = splitNode.Direction == DiyLayoutNode.SplitDirection.Horizontal;
            // A negative delta moves the splitter toward the start: the first side shrinks and the
            // second child grows at its start edge.
            var shrinkTowardStart = delta < 0;
            var amount = Math.Abs(delta);

            var (units, chainRoot) = CollectCascadeShrinkUnits(splitNode, shrinkTowardStart);
            var chainBounds = GetSubtreeBounds(chainRoot);
            var axisStart = isWidthAxis ? chainBounds.X : chainBounds.Y;

            var extents = new Dictionary<DiyLayoutNode, double>();
            PopulateAxisExtents(chainRoot, isWidthAxis, extents);

            var growingNode = shrinkTowardStart ? splitNode.SecondChild : splitNode.FirstChild;
            DistributeAxisGrowth(growingNode, amount, shrinkTowardStart, isWidthAxis, extents);

            // The delta was already clamped to the summed capacities, so the units normally absorb
            // all of it; a unit that cannot give its share passes the rest on to the next.
            var remaining = amount;
            foreach (var unit in units) {
                if (remaining <= 0) {
                    break;
                }

                var shrink = Math.Min(remaining, ComputeAxisShrinkCapacity(unit, isWidthAxis));
                if (shrink > 0) {
                    DistributeAxisShrink(unit, shrink, !shrinkTowardStart, isWidthAxis, extents);
                }
                remaining -= shrink;
            }

            // Only the drag axis is rewritten; each pane keeps its cross-axis position and size.
            // Splitter rectangles and boundary leaves are then recomputed from the new pane
            // rectangles.
            PlaceAxisExtents(chainRoot, axisStart, isWidthAxis, extents, affectedNodes);
            RefreshSplittersFromPaneBounds();
        }

        /// <summary>
        /// Records the current axis size of every node in the subtree: a leaf's rectangle size (0
        /// if it has none) and, for a split, the union of its leaves, which includes the gaps.
        /// </summary>
        private double PopulateAxisExtents(DiyLayoutNode node, bool isWidthAxis, IDictionary<DiyLayoutNode, double> extents) {
            double extent;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                var bounds = _paneBounds.TryGetValue(node, out var paneBounds) ? paneBounds : default;
                extent = isWidthAxis ? bounds.Width : bounds.Height;
            } else {
                var subtreeBounds = GetSubtreeBounds(node);
                extent = isWidthAxis ? subtreeBounds.Width : subtreeBounds.Height;
                PopulateAxisExtents(node.FirstChild, isWidthAxis, extents);
                PopulateAxisExtents(node.SecondChild, isWidthAxis, extents);
            }

            extents[node] = extent;
            return extent;
        }

        /// <summary>
        /// Grows a node and passes the growth down. In a split along the same axis only the child
        /// at the moving edge grows, so panes away from the splitter keep their size; in a cross
        /// split both children grow by the full amount because they share the axis span.
        /// </summary>
        private void DistributeAxisGrowth(DiyLayoutNode node, double amount, bool growFromStartEdge, bool isWidthAxis, IDictionary<DiyLayoutNode, double> extents) {
            extents[node] = (extents.TryGetValue(node, out var current) ? current : 0) + amount;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                return;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis) {
                var edgeChild = growFromStartEdge ? node.FirstChild : node.SecondChild;
                DistributeAxisGrowth(edgeChild, amount, growFromStartEdge, isWidthAxis, extents);
                return;
            }

            DistributeAxisGrowth(node.FirstChild, amount, growFromStartEdge, isWidthAxis, extents);
            DistributeAxisGrowth(node.SecondChild, amount, growFromStartEdge, isWidthAxis, extents);
        }

        /// <summary>
        /// Shrinks a node and passes the shrink down. In a split along the same axis the child at
        /// the shrinking edge gives what it can and its sibling gives the rest: shrinking [P 100 |
        /// Q 150] by 80 from the start edge with minimum 40 takes 60 from P and 20 from Q. In a
        /// cross split both children shrink by the full amount.
        /// </summary>
        private void DistributeAxisShrink(DiyLayoutNode node, double amount, bool shrinkFromStartEdge, bool isWidthAxis, IDictionary<DiyLayoutNode, double> extents) {
            extents[node] = (extents.TryGetValue(node, out var current) ? current : 0) - amount;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                return;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis) {
                var edgeChild = shrinkFromStartEdge ? node.FirstChild : node.SecondChild;
                var otherChild = shrinkFromStartEdge ? node.SecondChild : node.FirstChild;
                var edgeShrink = Math.Min(amount, ComputeAxisShrinkCapacity(edgeChild, isWidthAxis));
                DistributeAxisShrink(edgeChild, edgeShrink, shrinkFromStartEdge, isWidthAxis, extents);
                DistributeAxisShrink(otherChild, amount - edgeShrink, shrinkFromStartEdge, isWidthAxis, extents);
                return;
            }

            DistributeAxisShrink(node.FirstChild, amount, shrinkFromStartEdge, isWidthAxis, extents);
            DistributeAxisShrink(node.SecondChild, amount, shrinkFromStartEdge, isWidthAxis, extents);
        }

        /// <summary>
        /// Lays the subtree out from axisStart and returns where it ends. Same-axis splits place
        /// the second child one gap after the first; cross splits start both children at axisStart
        /// and report the split's own extent, which growth and shrink left consistent with its
        /// children.
        /// </summary>
        private double PlaceAxisExtents(DiyLayoutNode node, double axisStart, bool isWidthAxis, IDictionary<DiyLayoutNode, double> extents, ISet<DiyLayoutNode> affectedNodes) {
            var extent = extents.TryGetValue(node, out var value) ? value : 0;
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                if (_paneBounds.TryGetValue(node, out var bounds)) {
                    // A negative extent is stored as a zero size; the returned end still uses the
                    // raw extent.
                    var size = Math.Max(0, extent);
                    _paneBounds[node] = isWidthAxis
                        ? new Rect(axisStart, bounds.Y, size, bounds.Height)
                        : new Rect(bounds.X, axisStart, bounds.Width, size);
                    affectedNodes.Add(node);
                }
                return axisStart + extent;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal == isWidthAxis) {
                var secondStart = PlaceAxisExtents(node.FirstChild, axisStart, isWidthAxis, extents, affectedNodes) + SplitterThickness;
                return PlaceAxisExtents(node.SecondChild, secondStart, isWidthAxis, extents, affectedNodes);
            }

            PlaceAxisExtents(node.FirstChild, axisStart, isWidthAxis, extents, affectedNodes);
            PlaceAxisExtents(node.SecondChild, axisStart, isWidthAxis, extents, affectedNodes);
            return axisStart + extent;
        }

        /// <summary>
        /// 把目标高度变化从目标面板所在边界一路传播到祖先分割线。
        ///
        /// 在原生垂直分割下，面板自身要变高，一般要沿着面板当前边界的邻居链反向借高度。
        /// </summary>
        internal HeightAdjustmentResult TryAdjustPaneHeight(
            DiyLayoutNode targetNode,
            double contentHeightDelta,
            out RatioSnapshot? snapshot) {
            snapshot = null;

            // Requests of 0.5 or less, including any request to shrink, count as done and capture
            // no snapshot.
            if (contentHeightDelta <= 0.5 || _root is null) {
                return HeightAdjustmentResult.Applied;
            }

            EnsureTopology(GetCurrentLayoutSize());

            if (!_paneBounds.TryGetValue(targetNode, out var targetBounds)) {
                return HeightAdjustmentResult.Unsupported;
            }

            // The snapshot is taken before any ratio changes so the caller can undo the adjustment
            // with RestoreRatios; it is left null on the early returns.
            snapshot = CaptureHeightRatioSnapshot();
            // A pane touching the bottom of the surface has nothing below it to borrow from, so
            // only the upper direction is tried; otherwise only the lower one.
            var direction = IsPaneAtLayoutBottom(targetBounds)
                ? VerticalHeightBorrowDirection.TowardUpperNeighbor
                : VerticalHeightBorrowDirection.TowardLowerNeighbor;

            return TryAdjustPaneHeightWithDirections(targetNode, contentHeightDelta, direction);
        }

        /// <summary>
        /// Unlike TryAdjustPaneHeight, the delta can be negative, so the pane may also shrink. Both
        /// directions are tried in order: a pane 200 high asked for 260 first borrows from below,
        /// and if that yields only 40, the remaining 20 is asked from above. No snapshot is taken.
        /// </summary>
        internal HeightAdjustmentResult TrySetPaneHeight(DiyLayoutNode targetNode, double desiredContentHeight) {
            if (_root is null) {
                return HeightAdjustmentResult.Unsupported;
            }

            EnsureTopology(GetCurrentLayoutSize());

            if (!_paneBounds.TryGetValue(targetNode, out var targetBounds)) {
                return HeightAdjustmentResult.Unsupported;
            }

            var contentHeightDelta = Math.Max(0, desiredContentHeight) - targetBounds.Height;
            return TryAdjustPaneHeightWithDirections(
                targetNode,
                contentHeightDelta,
                VerticalHeightBorrowDirection.TowardLowerNeighbor,
                VerticalHeightBorrowDirection.TowardUpperNeighbor);
        }

        /// <summary>
        /// Each direction receives only what is still missing relative to the starting height, so
        /// later directions finish what earlier ones could not; the loop stops as soon as less than
        /// half a unit remains.
        /// </summary>
        private HeightAdjustmentResult TryAdjustPaneHeightWithDirections(
            DiyLayoutNode targetNode,
            double contentHeightDelta,
            params VerticalHeightBorrowDirection[] directions) {

            if (!HasMeaningfulHeightDelta(contentHeightDelta)) {
                return HeightAdjustmentResult.Applied;
            }

            if (!_paneBounds.TryGetValue(targetNode, out var initialBounds)) {
                return HeightAdjustmentResult.Unsupported;
            }

            var initialHeight = initialBounds.Height;
            var movedAlongSomePath = false;

            foreach (var direction in directions) {
                if (!_paneBounds.TryGetValue(targetNode, out var beforeBounds)) {
                    break;
                }

                var currentParentDelta = beforeBounds.Height - initialHeight;
                var remainingParentDelta = contentHeightDelta - currentParentDelta;
                if (!HasMeaningfulHeightDelta(remainingParentDelta)) {
                    break;
                }

                var stepResult = TryAdjustPaneHeightCore(targetNode, remainingParentDelta, direction);
                if (stepResult is HeightAdjustmentResult.Applied or HeightAdjustmentResult.Constrained) {
                    movedAlongSomePath = true;
                }
            }

            if (!_paneBounds.TryGetValue(targetNode, out var finalBounds)) {
                return movedAlongSomePath
                    ? HeightAdjustmentResult.Constrained
                    : HeightAdjustmentResult.Unsupported;
            }

            var delta = finalBounds.Height - initialHeight;
            if (HasReachedRequestedHeightDelta(contentHeightDelta, delta)) {
                return HeightAdjustmentResult.Applied;
            }

            return movedAlongSomePath
                ? HeightAdjustmentResult.Constrained
                : HeightAdjustmentResult.Unsupported;
        }

        /// <summary>
        /// Repeats up to 12 times: find the nearest vertical split that can feed the target from
        /// the given side, move its splitter by what the boundary leaves allow, and re-lay out. It
        /// stops when no split is found, the allowed move is under half a unit, or a step moves the
        /// target by 0.1 or less.
        /// </summary>
        private HeightAdjustmentResult TryAdjustPaneHeightCore(
            DiyLayoutNode targetNode,
            double contentHeightDelta,
            VerticalHeightBorrowDirection direction) {

            if (!HasMeaningfulHeightDelta(contentHeightDelta)) {
                return HeightAdjustmentResult.Applied;
            }

            if (!_paneBounds.TryGetValue(targetNode, out var initialBounds)) {
                return HeightAdjustmentResult.Unsupported;
            }

            var initialHeight = initialBounds.Height;
            var remainingDelta = contentHeightDelta;
            var movedAny = false;
            const int maxAttemptCount = 12;

            for (var attempt = 0; attempt < maxAttemptCount && HasMeaningfulHeightDelta(remainingDelta); attempt++) {
                if (!TryFindVerticalHeightAdjustment(targetNode, remainingDelta, direction,
                        out var state, out var clampedDelta)) {
                    break;
                }

                // When the neighbour's boundary leaf is already at its minimum, its anchor pane is
                // first grown the same way, borrowing from further along, which gives this
                // splitter room to move; the delta is then clamped again.
                DiyLayoutNode? anchorLeafToGrow = null;
                if (remainingDelta > 0.5
                    && Math.Abs(clampedDelta) < 0.5
                    && TryPrimeBoundaryAnchorCapacity(state, remainingDelta, direction)) {
                    anchorLeafToGrow = ResolveBoundaryAnchor(state, direction);
                    clampedDelta = ClampVerticalHeightAdjustmentDelta(state, remainingDelta, direction);
                }

                if (Math.Abs(clampedDelta) < 0.5) {
                    break;
                }

                // Snapshot ALL pane bounds before mutating SplitRatio, so the sibling heights on the
                // target path can be restored afterwards.
                var beforeBounds = new Dictionary<DiyLayoutNode, Rect>(_paneBounds);
                // Progress is checked against the height before this step, while the remaining
                // delta is measured from the height at entry, so earlier steps are not counted
                // twice.
                var beforeHeight = _paneBounds[targetNode].Height;
                // Changing the ratio recompiles the whole tree, which would rescale nested
                // vertical splits; the next calls put sibling heights on the target's path back to
                // their earlier values so the change lands on the target.
                ApplySplitterRatioDelta(state, clampedDelta);
                PreserveTargetPathSiblingHeights(targetNode, state.SplitNode, beforeBounds);
                if (anchorLeafToGrow is not null) {
                    PreserveTargetPathSiblingHeights(anchorLeafToGrow, state.SplitNode, beforeBounds);
                }

                // Children are measured and arranged right away so the next attempt sees sizes
                // that match the new rectangles.
                ArrangeCurrentLayout(measureChildren: true);

                if (!_paneBounds.TryGetValue(targetNode, out var afterBounds)) {
                    break;
                }

                var parentContentDelta = afterBounds.Height - beforeHeight;
                if (!HasMovedTowardRequestedHeight(remainingDelta, parentContentDelta)) {
                    break;
                }

                movedAny = true;
                var movedSoFar = afterBounds.Height - initialHeight;
                remainingDelta = contentHeightDelta - movedSoFar;
            }

            InvalidateMeasure();
            InvalidateArrange();

            if (!_paneBounds.TryGetValue(targetNode, out var finalBounds)) {
                return movedAny
                    ? HeightAdjustmentResult.Constrained
                    : HeightAdjustmentResult.Unsupported;
            }

            var delta = finalBounds.Height - initialHeight;
            if (HasReachedRequestedHeightDelta(contentHeightDelta, delta)) {
                return HeightAdjustmentResult.Applied;
            }

            return movedAny
                ? HeightAdjustmentResult.Constrained
                : HeightAdjustmentResult.Unsupported;
        }

        /// <summary>
        /// Writes the captured ratios back, recompiles at the current size and re-lays out children
        /// at once, so the layout matches the snapshot before the next layout pass.
        /// </summary>
        internal void RestoreRatios(RatioSnapshot snapshot) {
            foreach (var (node, splitRatio) in snapshot.Entries) {
                node.SplitRatio = splitRatio;
            }

            RebuildFromTree(GetCurrentLayoutSize(), force: true);
            ArrangeCurrentLayout(measureChildren: true);
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Applies the MinPaneSize floor to the callback result: a callback returning 25 gives 40,
        /// one returning 120 gives 120.
        /// </summary>
        private double ResolveMinPaneSize(DiyLayoutNode node) {
            var resolved = _resolveMinPaneSize(node);
            return Math.Max(MinPaneSize, resolved);
        }

        private double ResolveMinPaneWidth(DiyLayoutNode node) {
            var resolved = _resolveMinPaneWidth(node);
            return Math.Max(MinPaneSize, resolved);
        }

        /// <summary>
        /// Compares against the current layout height with half a unit of tolerance.
        /// </summary>
        private bool IsPaneAtLayoutBottom(Rect targetBounds) {
            var layoutSize = GetCurrentLayoutSize();
            return targetBounds.Bottom >= (layoutSize.Height - 0.5);
        }

        private static bool HasMeaningfulHeightDelta(double delta) => Math.Abs(delta) > 0.5;

        /// <summary>
        /// A request of exactly zero is treated as growth. Progress must exceed 0.1 in the
        /// requested direction.
        /// </summary>
        private static bool HasMovedTowardRequestedHeight(double requestedDelta, double actualDelta) {
            return requestedDelta >= 0
                ? actualDelta > MinimumSplitterDragDelta
                : actualDelta < -MinimumSplitterDragDelta;
        }

        /// <summary>
        /// Overshoot counts as reached. For a request of 60, a change of 59.6 is reached and 59.4
        /// is not.
        /// </summary>
        private static bool HasReachedRequestedHeightDelta(double requestedDelta, double actualDelta) {
            return requestedDelta >= 0
                ? actualDelta >= requestedDelta - 0.5
                : actualDelta <= requestedDelta + 0.5;
        }

        /// <summary>
        /// After a split's ratio changes, every vertical split between it and the target would
        /// scale both its children; this walks down toward the target and resets each such split so
        /// its off-path child keeps its earlier height. It does nothing when the target is not
        /// under the adjusted split.
        /// </summary>
        private void PreserveTargetPathSiblingHeights(
            DiyLayoutNode targetNode,
            DiyLayoutNode adjustedSplitNode,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds) {

            DiyLayoutNode? targetPath = null;
            if (adjustedSplitNode.FirstChild is not null && ContainsNode(adjustedSplitNode.FirstChild, targetNode)) {
                targetPath = adjustedSplitNode.FirstChild;
            } else if (adjustedSplitNode.SecondChild is not null && ContainsNode(adjustedSplitNode.SecondChild, targetNode)) {
                targetPath = adjustedSplitNode.SecondChild;
            }

            if (targetPath is null) {
                return;
            }

            PreserveTargetPathSiblingHeightsCore(targetNode, targetPath, previousBounds);
            RebuildFromTree(GetCurrentLayoutSize(), force: true);
        }

        private void PreserveTargetPathSiblingHeightsCore(
            DiyLayoutNode targetNode,
            DiyLayoutNode currentNode,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds) {

            if (currentNode.Type == DiyLayoutNode.NodeType.Container
                || currentNode.FirstChild is null
                || currentNode.SecondChild is null) {
                return;
            }

            var targetInFirst = ContainsNode(currentNode.FirstChild, targetNode);
            var targetInSecond = ContainsNode(currentNode.SecondChild, targetNode);
            if (!targetInFirst && !targetInSecond) {
                return;
            }

            // Only vertical splits are reset; the tree is recompiled after each so the next level
            // down reads rectangles that already reflect the change above it.
            if (currentNode.Direction == DiyLayoutNode.SplitDirection.Vertical) {
                KeepVerticalSiblingHeight(currentNode, targetInFirst, previousBounds);
                RebuildFromTree(GetCurrentLayoutSize(), force: true);
            }

            PreserveTargetPathSiblingHeightsCore(
                targetNode,
                targetInFirst ? currentNode.FirstChild : currentNode.SecondChild,
                previousBounds);
        }

        /// <summary>
        /// Sets the split's ratio so the child not holding the target keeps its previous height.
        /// Target in the first child: first gets usable minus the old second height, e.g. usable
        /// 396 and old second 150 give 246 and a ratio of about 0.621. Target in the second child:
        /// the old first height is kept as is.
        /// </summary>
        private void KeepVerticalSiblingHeight(
            DiyLayoutNode splitNode,
            bool targetInFirst,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds) {

            if (splitNode.FirstChild is null || splitNode.SecondChild is null) {
                return;
            }

            // Requires every leaf under both children to have a rectangle, since GetSubtreeBounds
            // uses the dictionary indexer.
            var firstCurrent = GetSubtreeBounds(splitNode.FirstChild);
            var secondCurrent = GetSubtreeBounds(splitNode.SecondChild);
            var combined = firstCurrent.Union(secondCurrent);
            var usableHeight = Math.Max(1, combined.Height - SplitterThickness);

            if (targetInFirst) {
                if (!TryGetPreviousSubtreeBounds(splitNode.SecondChild, previousBounds, out var previousSecond)) {
                    return;
                }

                var keptHeight = usableHeight - previousSecond.Height;
                var clampedKeptHeight = Math.Clamp(keptHeight, MinPaneSize, Math.Max(MinPaneSize, usableHeight - MinPaneSize));
                splitNode.SplitRatio = Math.Clamp(clampedKeptHeight / usableHeight, 0.01, 0.99);
                return;
            }

            if (!TryGetPreviousSubtreeBounds(splitNode.FirstChild, previousBounds, out var previousFirst)) {
                return;
            }

            var firstRatio = previousFirst.Height / usableHeight;
            splitNode.SplitRatio = Math.Clamp(firstRatio, 0.01, 0.99);
        }

        /// <summary>
        /// Unions the earlier rectangles of whatever leaves existed; one side alone is enough, and
        /// false means no leaf under the node had a rectangle.
        /// </summary>
        private static bool TryGetPreviousSubtreeBounds(
            DiyLayoutNode node,
            IReadOnlyDictionary<DiyLayoutNode, Rect> previousBounds,
            out Rect bounds) {

            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                return previousBounds.TryGetValue(node, out bounds);
            }

            var hasFirst = TryGetPreviousSubtreeBounds(node.FirstChild, previousBounds, out var first);
            var hasSecond = TryGetPreviousSubtreeBounds(node.SecondChild, previousBounds, out var second);
            if (hasFirst && hasSecond) {
                bounds = first.Union(second);
                return true;
            }

            bounds = hasFirst ? first : second;
            return hasFirst || hasSecond;
        }

        /// <summary>
        /// Walks up from the target's parent, skipping side-by-side splits, and returns the first
        /// vertical split that holds the target on the requested side and has a compiled splitter.
        /// The returned delta is a splitter movement and may be 0; the caller decides what to do
        /// then.
        /// </summary>
        private bool TryFindVerticalHeightAdjustment(
            DiyLayoutNode targetNode,
            double delta,
            VerticalHeightBorrowDirection direction,
            out LayoutSplitterState state,
            out double clampedDelta) {
            for (var current = targetNode.Parent; current is not null; current = current.Parent) {
                if (current.Direction != DiyLayoutNode.SplitDirection.Vertical) {
                    continue;
                }

                var targetInFirst = current.FirstChild is not null && ContainsNode(current.FirstChild, targetNode);
                var targetInSecond = current.SecondChild is not null && ContainsNode(current.SecondChild, targetNode);

                if (direction == VerticalHeightBorrowDirection.TowardLowerNeighbor && targetInFirst
                    && TryGetSplitterState(current, out state)) {
                    clampedDelta = ClampVerticalHeightAdjustmentDelta(state, delta, direction);
                    return true;
                }

                if (direction == VerticalHeightBorrowDirection.TowardUpperNeighbor && targetInSecond
                    && TryGetSplitterState(current, out state)) {
                    clampedDelta = ClampVerticalHeightAdjustmentDelta(state, delta, direction);
                    return true;
                }
            }

            state = null!;
            clampedDelta = 0;
            return false;
        }

        private double ClampVerticalHeightAdjustmentDelta(
            LayoutSplitterState state,
            double delta,
            VerticalHeightBorrowDirection direction) {

            // Upward borrowing negates the request because growing a pane in the second child
            // means moving the splitter up, a negative movement.
            return direction switch {
                VerticalHeightBorrowDirection.TowardLowerNeighbor => ClampSplitterDelta(state, delta),
                VerticalHeightBorrowDirection.TowardUpperNeighbor => ClampSplitterDelta(state, -delta),
                _ => 0
            };
        }

        /// <summary>
        /// The anchor on the neighbour's side: the topmost-leftmost boundary leaf below the
        /// splitter when borrowing downward, above it when borrowing upward.
        /// </summary>
        private DiyLayoutNode ResolveBoundaryAnchor(
            LayoutSplitterState state,
            VerticalHeightBorrowDirection direction) {

            return direction == VerticalHeightBorrowDirection.TowardLowerNeighbor
                ? state.RightNode
                : state.LeftNode;
        }

        /// <summary>
        /// Grows the neighbour's anchor pane in the same direction, so it takes height from the
        /// pane beyond it; true when that moved anything, after which the original splitter has
        /// room to move.
        /// </summary>
        private bool TryPrimeBoundaryAnchorCapacity(
            LayoutSplitterState state,
            double delta,
            VerticalHeightBorrowDirection direction) {

            var anchorNode = ResolveBoundaryAnchor(state, direction);
            if (anchorNode is null) {
                return false;
            }

            var primingResult = TryAdjustPaneHeightCore(anchorNode, delta, direction);
            return primingResult is HeightAdjustmentResult.Applied or HeightAdjustmentResult.Constrained;
        }

        private bool TryGetSplitterState(DiyLayoutNode splitNode, out LayoutSplitterState state) {
            foreach (var item in _splitters) {
                if (ReferenceEquals(item.SplitNode, splitNode)) {
                    state = item;
                    return true;
                }
            }

            state = null!;
            return false;
        }

        /// <summary>
        /// Matches by reference and does not search below containers.
        /// </summary>
        private static bool ContainsNode(DiyLayoutNode root, DiyLayoutNode target) {
            if (ReferenceEquals(root, target)) {
                return true;
            }

            if (root.Type == DiyLayoutNode.NodeType.Container) {
                return false;
            }

            return (root.FirstChild is not null && ContainsNode(root.FirstChild, target))
                   || (root.SecondChild is not null && ContainsNode(root.SecondChild, target));
        }

        /// <summary>
        /// Walks from _root, not the full-page node, and records only vertical splits in pre-order;
        /// the walk stops at any node that is not a split.
        /// </summary>
        private RatioSnapshot CaptureHeightRatioSnapshot() {
            var entries = new List<(DiyLayoutNode Node, double SplitRatio)>();
            if (_root is not null) {
                CaptureHeightRatioSnapshot(_root, entries);
            }

            return new RatioSnapshot(entries);
        }

        private static void CaptureHeightRatioSnapshot(
            DiyLayoutNode node,
            List<(DiyLayoutNode Node, double SplitRatio)> entries) {

            if (node.Type != DiyLayoutNode.NodeType.Split) {
                return;
            }

            if (node.Direction == DiyLayoutNode.SplitDirection.Vertical) {
                entries.Add((node, node.SplitRatio));
            }

            if (node.FirstChild is not null) {
                CaptureHeightRatioSnapshot(node.FirstChild, entries);
            }

            if (node.SecondChild is not null) {
                CaptureHeightRatioSnapshot(node.SecondChild, entries);
            }
        }

        /// <summary>
        /// Turns a pixel movement into a ratio. Example: first side 200 high with the combined
        /// subtree 404 gives usable 400; a delta of +30 gives 230 and a ratio of 0.575. The first
        /// side is held to MinPaneSize..usable minus MinPaneSize before the ratio is taken.
        /// </summary>
        private void ApplySplitterRatioDelta(LayoutSplitterState state, double delta) {
            var node = state.SplitNode;
            if (node.FirstChild is null || node.SecondChild is null) {
                return;
            }

            var firstBounds = GetSubtreeBounds(node.FirstChild);
            var secondBounds = GetSubtreeBounds(node.SecondChild);
            var combined = firstBounds.Union(secondBounds);

            double usableSize;
            double currentPrimary;
            if (state.Orientation == SplitterOrientation.Horizontal) {
                usableSize = Math.Max(1, combined.Width - SplitterThickness);
                currentPrimary = firstBounds.Width;
            } else {
                usableSize = Math.Max(1, combined.Height - SplitterThickness);
                currentPrimary = firstBounds.Height;
            }

            var requestedPrimary = currentPrimary + delta;
            var clampedPrimary = Math.Clamp(requestedPrimary, MinPaneSize, Math.Max(MinPaneSize, usableSize - MinPaneSize));
            var ratio = Math.Clamp(clampedPrimary / usableSize, 0.01, 0.99);

            node.SplitRatio = ratio;
            // The forced recompile rebuilds every rectangle from ratios, which is why callers then
            // restore sibling heights on the target's path.
            RebuildFromTree(GetCurrentLayoutSize(), force: true);
        }

        /// <summary>
        /// Falls back to the last compiled size when the panel has no positive size yet, such as
        /// before its first arrange.
        /// </summary>
        private Size GetCurrentLayoutSize() {
            var size = Bounds.Size;
            return size.Width > 0 && size.Height > 0 ? size : _compiledSize;
        }

        /// <summary>
        /// Union of all leaf rectangles under the node, so it includes the gaps between them; every
        /// leaf must have a rectangle or the indexer throws.
        /// </summary>
        private Rect GetSubtreeBounds(DiyLayoutNode node) {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                return _paneBounds[node];
            }

            var first = GetSubtreeBounds(node.FirstChild);
            var second = GetSubtreeBounds(node.SecondChild);
            return first.Union(second);
        }

        /// <summary>
        /// Rebuilds splitter rectangles and boundary leaves from pane rectangles edited during a
        /// drag; the existing states are reused, so every split must already have one from the last
        /// compile.
        /// </summary>
        private void RefreshSplittersFromPaneBounds() {
            if (_root is null) {
                return;
            }

            var oldStates = _splitters.ToDictionary(item => item.SplitNode);
            _splitters.Clear();
            RebuildSplitters(_root, oldStates);
        }

        private Rect RebuildSplitters(DiyLayoutNode node, Dictionary<DiyLayoutNode, LayoutSplitterState> existing) {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                return _paneBounds[node];
            }

            var firstBounds = RebuildSplitters(node.FirstChild, existing);
            var secondBounds = RebuildSplitters(node.SecondChild, existing);
            var combined = firstBounds.Union(secondBounds);

            var state = existing[node];
            const double splitterVisualThickness = SplitterThickness;
            var handleLeadInset = SplitterThickness;
            // The gap is placed right after the first subtree's rectangles and spans the union of
            // both subtrees along its length, with the hit rectangle set as in CompileNode.
            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal) {
                var boundaryX = Math.Max(firstBounds.Right, combined.X);
                state.Orientation = SplitterOrientation.Horizontal;
                state.VisualBounds = new Rect(boundaryX, combined.Y, splitterVisualThickness, combined.Height);
                state.Bounds = new Rect(boundaryX - handleLeadInset, combined.Y, SplitterHitThickness, combined.Height);
            } else {
                var boundaryY = Math.Max(firstBounds.Bottom, combined.Y);
                state.Orientation = SplitterOrientation.Vertical;
                state.VisualBounds = new Rect(combined.X, boundaryY, combined.Width, splitterVisualThickness);
                state.Bounds = new Rect(combined.X, boundaryY - handleLeadInset, combined.Width, SplitterHitThickness);
            }

            state.LeftBoundaryNodes.Clear();
            state.RightBoundaryNodes.Clear();
            // Boundary leaves are chosen among all containers of each subtree, tested against the
            // new gap position.
            state.LeftBoundaryNodes.AddRange(FilterBoundaryLeaves(node.FirstChild.EnumerateContainers(), state.VisualBounds, isLeadingBoundary: true, state.Orientation));
            state.RightBoundaryNodes.AddRange(FilterBoundaryLeaves(node.SecondChild.EnumerateContainers(), state.VisualBounds, isLeadingBoundary: false, state.Orientation));
            state.LeftNode = PickBoundaryAnchor(state.LeftBoundaryNodes, node.FirstChild) ?? node.FirstChild;
            state.RightNode = PickBoundaryAnchor(state.RightBoundaryNodes, node.SecondChild) ?? node.SecondChild;

            _splitters.Add(state);
            return combined;
        }

        /// <summary>
        /// Converts the current pane rectangles back into split ratios so the next compile
        /// reproduces the dragged layout.
        /// </summary>
        private void SyncTreeRatios() {
            if (_root is null) {
                return;
            }

            SyncTreeRatios(_root);
        }

        /// <summary>
        /// Post-order: each split's ratio is the first subtree's size divided by the combined size
        /// minus the gap. Example: first side 230 wide and combined 504 give usable 500 and a ratio
        /// of 0.46, held to 0.01..0.99.
        /// </summary>
        private Rect SyncTreeRatios(DiyLayoutNode node) {
            if (node.Type == DiyLayoutNode.NodeType.Container || node.FirstChild is null || node.SecondChild is null) {
                return _paneBounds[node];
            }

            var firstBounds = SyncTreeRatios(node.FirstChild);
            var secondBounds = SyncTreeRatios(node.SecondChild);
            var combined = firstBounds.Union(secondBounds);

            if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal) {
                var usableWidth = Math.Max(1, combined.Width - SplitterThickness);
                node.SplitRatio = Math.Clamp(firstBounds.Width / usableWidth, 0.01, 0.99);
            } else {
                var usableHeight = Math.Max(1, combined.Height - SplitterThickness);
                node.SplitRatio = Math.Clamp(firstBounds.Height / usableHeight, 0.01, 0.99);
            }

            return combined;
        }
    }
}
