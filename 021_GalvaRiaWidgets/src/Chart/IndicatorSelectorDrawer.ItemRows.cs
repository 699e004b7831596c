/*
 * Builds the visual rows of the indicator selector drawer: collapsible section headers, dividers,
 * the empty state and one bordered row per indicator with its tags and action buttons. When a row
 * is built with interaction, it is registered in the drawer's lookup maps and receives pointer
 * handlers. The drag-reorder handlers work as a chain. A left press on a row records the drag
 * fields and captures the pointer. A move past a small threshold starts the drag visual. Later
 * moves and the release go either to the items-host handlers (single-list reorder) or to the
 * sections-host handlers (cross-group custom reorder), which rebuild the order from the visual
 * children and commit it. All of these handlers share the `_favoriteDrag*` fields, and every exit
 * path clears them through ResetFavoriteDragState.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Grid
{
    /// <summary>
    /// Returns the header itself, or a vertical stack of a divider above the header when
    /// includeTopDivider is set. The header is always the registered sticky anchor, never the
    /// wrapper, so anchor lookups see the same control in both cases.
    /// </summary>
    private Control BuildSectionHeader(
        IndicatorSelectorSectionState section,
        bool includeTopDivider = false,
        bool registerForSticky = true)
    {
        // A transparent background keyed from the theme keeps the whole header area hit-testable,
        // so taps anywhere on it toggle the section, not only taps on the text.
        var headerHitArea = new Border
        {
            Height = SectionHeaderHeight,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        BorderExtension.SetBackgroundKey(headerHitArea, "Brush.Transparent");
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = SectionHeaderHeight
        };

        var titleText = new FxTextBlock
        {
            Text = section.Title,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Medium
        };
        titleText.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height20));
        TextBlockExtension.SetFontSizeKey(titleText, FontKeys.Small);
        TextBlockExtension.SetForegroundKey(titleText, "Brush.TextPrimary");
        contentGrid.Children.Add(titleText);

        var arrowIcon = CreateSectionToggleIcon(section.IsExpanded);
        Grid.SetColumn(arrowIcon, 1);
        contentGrid.Children.Add(arrowIcon);

        headerHitArea.Child = contentGrid;
        // A right press opens the group menu only for sections that allow group management. Every
        // other press falls through untouched to the Tapped handler below.
        headerHitArea.PointerPressed += (_, e) =>
        {
            if (!section.CanManageGroup
                || e.GetCurrentPoint(headerHitArea).Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
            {
                return;
            }

            // Marking the event handled keeps the right press from also reaching outer pointer
            // handlers while the menu opens.
            e.Handled = true;
            OpenCustomGroupContextMenu(headerHitArea, section.GroupKey);
        };
        headerHitArea.Tapped += (_, e) =>
        {
            e.Handled = true;
            ToggleSection(section);
        };
        // Non-sticky headers, such as copies built for another host, are left out of the anchor
        // list so sticky-header tracking only follows the real ones.
        if (registerForSticky)
        {
            _sectionHeaderAnchors.Add(new IndicatorSectionHeaderAnchor(section, headerHitArea));
        }

        if (!includeTopDivider)
        {
            return headerHitArea;
        }

        var wrapperPanel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        ThemeMetricExtension.SetSpacingMetric(wrapperPanel, ComponentMetricKeys.GapMd);
        wrapperPanel.Children.Add(BuildSectionDivider());
        wrapperPanel.Children.Add(headerHitArea);

        return wrapperPanel;
    }

    /// <summary>
    /// The main and vice chart-area groups keep their state in two dedicated fields. Every other
    /// group is keyed by GroupKey in a dictionary. The sections are then rebuilt, so the arrow icon
    /// and the visible rows reflect the new state.
    /// </summary>
    private void ToggleSection(IndicatorSelectorSectionState section)
    {
        if (section.IsChartAreaGroup)
        {
            if (section.IsMain)
            {
                _isMainExpanded = !_isMainExpanded;
            }
            else
            {
                _isViceExpanded = !_isViceExpanded;
            }
        }
        else
        {
            // A group with no stored entry counts as expanded. For example, a new key makes
            // TryGetValue return false, so isExpanded is true and the stored value becomes false,
            // meaning the first tap collapses the group.
            var isExpanded = !_indicatorGroupExpandedStates.TryGetValue(section.GroupKey, out var currentValue) || currentValue;
            _indicatorGroupExpandedStates[section.GroupKey] = !isExpanded;
        }
        RequestRefreshSections();
    }

    /// <summary>
    /// Offers rename and delete actions for the named custom group. Each one starts its async
    /// operation without awaiting it, so the menu closes at once and any failure stays inside the
    /// task.
    /// </summary>
    private void OpenCustomGroupContextMenu(Control placementTarget, string groupName)
    {
        var builder = new FxContextMenuBuilder(FxContextMenuVariant.Default);
        builder.AddItem("重命名分组", () => _ = RenameCustomIndicatorGroupAsync(groupName));
        builder.AddItem("删除分组", () => _ = DeleteCustomIndicatorGroupAsync(groupName));
        var contextMenu = builder.Build();
        contextMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        contextMenu.PlacementTarget = placementTarget;
        contextMenu.Open(placementTarget);
    }

    /// <summary>
    /// Only the vertical padding is set here. The message comes from the shared constant.
    /// </summary>
    private static GalvaRiaEmptyStatePanel BuildEmptyState()
    {
        return new GalvaRiaEmptyStatePanel(EmptyIndicatorSelectionMessage)
        {
            Padding = new Thickness(0, 16, 0, 8)
        };
    }

    /// <summary>
    /// One pixel high and excluded from hit testing, so it never steals a tap meant for the header
    /// below it.
    /// </summary>
    private static Control BuildSectionDivider()
    {
        var divider = new Border
        {
            Height = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false
        };
        BorderExtension.SetBackgroundKey(divider, "Brush.Divider04");
        return divider;
    }

    /// <summary>
    /// The arrow points up while expanded and down while collapsed. The inner glyph ignores hit
    /// testing, so presses land on the header.
    /// </summary>
    private static Control CreateSectionToggleIcon(bool isExpanded)
    {
        var icon = new Border
        {
            Width = 20,
            Height = 20,
            Padding = new Thickness(2)
        };
        BorderExtension.SetBackgroundKey(icon, "Brush.Transparent");
        icon.Child = new GalvaRiaIcon(
            isExpanded ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12,
            "Brush.IconSecondary",
            "Brush.IconActive")
        {
            Width = SectionToggleIconSize,
            Height = SectionToggleIconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        return icon;
    }

    /// <summary>
    /// With attachInteraction false the row is an inert copy: no hit testing, an arrow cursor, a
    /// no-op action callback, and hover styling always on. It also never enters the lookup maps, so
    /// it cannot replace the registered visual of the real row.
    /// </summary>
    private FxBorder BuildIndicatorItem(IndicatorSelectorItemState item, bool attachInteraction = true)
    {
        var row = new FxBorder
        {
            Height = IndicatorItemHeight,
            Cursor = new Cursor(attachInteraction && item.IsSelectable
                ? StandardCursorType.Hand
                : StandardCursorType.Arrow),
            Opacity = !item.IsSelectable && !item.IsDraft ? IndicatorUnavailableOpacity : IndicatorSelectableOpacity,
            IsHitTestVisible = attachInteraction,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(IndicatorItemHorizontalPadding, 0)
        };
        ThemeMetricExtension.SetCornerRadiusMetric(row, ComponentMetricKeys.RadiusSm);
        // In editor picker mode the active item is shown through the row background, because the
        // checkbox is hidden in that mode.
        BorderExtension.SetBackgroundKey(row, IsEditorPickerMode && item.IsActive ? "Brush.SurfaceButtonBase" : "Brush.SurfaceQuaternary");

        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var indicatorInfo = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = IndicatorItemInnerGap,
            ClipToBounds = true
        };

        // The checkbox is still built and stored in the visual state when hidden, so later code
        // that updates it does not need a null check.
        var checkboxHost = CreateIndicatorCheckboxHost(item.IsActive, item.IsSelectable);
        checkboxHost.IsVisible = !IsEditorPickerMode;
        indicatorInfo.Children.Add(checkboxHost);

        var typeTag = ShouldShowIndicatorTypeTag
            ? BuildIndicatorTypeTag(item.IsMain)
            : null;
        Control? statusTag = null;

        var name = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = item.IsActive ? FontWeight.Medium : FontWeight.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        name.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        TextBlockExtension.SetFontSizeKey(name, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(name, item.IsDraft ? "Brush.TextDisable" : "Brush.TextPrimary");
        // The current search text is passed along with the display name, so the name depends on
        // the query at the moment the row is built.
        SetIndicatorNameText(name, item.DisplayName, _searchBox.Text, item.IsDraft);
        indicatorInfo.Children.Add(name);

        if (typeTag != null)
        {
            indicatorInfo.Children.Add(typeTag);
        }

        var statusText = item.StatusLabel;
        // A status tag appears only when the item has a label and the source and label pass the
        // filter. Otherwise statusTag stays null and the wrap-width update skips it.
        if (statusText != null && ShouldShowIndicatorStatusTag(item.Source, statusText))
        {
            statusTag = BuildIndicatorStatusTag(statusText);
            indicatorInfo.Children.Add(statusTag);
        }

        Control? squareTag = item.IsUploadedToSquare
            ? BuildIndicatorMiniTag(SquareIndicatorSourceTitle, "Brush.Orange1", "Brush.Orange9")
            : null;
        if (squareTag != null)
        {
            indicatorInfo.Children.Add(squareTag);
        }

        // Caps every tag at the space left of the panel after the name. For example, a 200-wide
        // panel with a 150-wide name caps each tag at 50. If the name is 250 wide, the cap is
        // clamped to 0.
        void UpdateIndicatorTagWrapWidths() =>
            UpdateWrapWidthFloorMetric(indicatorInfo,
                name.Bounds.Width,
                 typeTag,
                  statusTag,
                  squareTag);

        // The cap has to be recomputed whenever the name, the panel or any tag changes size,
        // because each of them changes the space that is left over.
        name.SizeChanged += (_, _) => UpdateIndicatorTagWrapWidths();
        indicatorInfo.SizeChanged += (_, _) => UpdateIndicatorTagWrapWidths();
        if (typeTag != null)
        {
            typeTag.SizeChanged += (_, _) => UpdateIndicatorTagWrapWidths();
        }

        if (statusTag != null)
        {
            statusTag.SizeChanged += (_, _) => UpdateIndicatorTagWrapWidths();
        }

        if (squareTag != null)
        {
            squareTag.SizeChanged += (_, _) => UpdateIndicatorTagWrapWidths();
        }

        // Before the first layout pass all bounds are zero, so this first call caps the tags at 0.
        // The SizeChanged handlers raise the cap once layout has run.
        UpdateIndicatorTagWrapWidths();
        rowGrid.Children.Add(indicatorInfo);

        FxStackPanel? actionHost = null;
        var actionButtons = new List<FxButton>();
        // A null action list is treated as empty, so no action host is created and column 1 stays
        // empty.
        var itemActions = item.Actions ?? Array.Empty<IndicatorItemActionState>();
        if (itemActions.Count > 0)
        {
            actionHost = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            ThemeMetricExtension.SetSpacingMetric(actionHost, ComponentMetricKeys.GapSm);

            for (var actionIndex = 0; actionIndex < itemActions.Count; actionIndex++)
            {
                var action = itemActions[actionIndex];
                Action actionInvoker = attachInteraction
                    ? () => ExecuteIndicatorAction(item, action.Action)
                    : new Action(() =>
                    {
                        // 搜索结果自带的「添加」按钮不能冒泡复用原搜索行点击回调。
                    });
                var actionButton = CreateActionButton(action, actionInvoker);
                actionButtons.Add(actionButton);
                actionHost.Children.Add(actionButton);

                // A single divider goes after the first button, and only when at least two actions
                // exist. It is bound to the first button's opacity, so both fade together.
                if (actionIndex == 0 && itemActions.Count > 1)
                {
                    var divider = BuildIndicatorActionDivider();
                    divider.Bind(
                        OpacityProperty,
                        actionButton.GetObservable(OpacityProperty));
                    actionHost.Children.Add(divider);
                }
            }

            // Pointer presses on the action area are routed to the action handler, and taps are
            // marked handled. This keeps a button click from bubbling up to the row's Tapped
            // handler and toggling the indicator.
            if (attachInteraction)
            {
                actionHost.PointerPressed += OnIndicatorItemActionPointerPressed;
                actionHost.Tapped += (_, e) =>
                {
                    e.Handled = true;
                };
            }

            Grid.SetColumn(actionHost, 1);
            rowGrid.Children.Add(actionHost);
        }

        row.Child = rowGrid;

        if (attachInteraction)
        {
            var visualState = new IndicatorItemVisualState(
                row,
                checkboxHost,
                name,
                actionHost,
                actionButtons,
                item.IsSelectable);
            // Both maps are overwritten by key, so rebuilding a row for the same indicator id
            // replaces the earlier entry rather than adding a second one.
            _itemVisualsByIndicatorId[item.IndicatorId] = visualState;
            _indicatorIdsByRow[row] = item.IndicatorId;
            // In virtualized mode rows leave and re-enter the visual tree as they scroll, and
            // these handlers let the drawer track that.
            if (_isVirtualizedListActive)
            {
                row.DetachedFromVisualTree += OnIndicatorRowDetachedFromVisualTree;
                row.AttachedToVisualTree += OnIndicatorRowAttachedToVisualTree;
            }
            if (IsIndicatorReorderEnabled && !item.IsDraft)
            {
                // 草稿区本身没有长期排序语义，只复用项视觉，不挂载拖拽排序逻辑。
                AttachFavoriteDragHandlers(row, item);
            }

            // Stores the item on the row, because the shared pointer and tap handlers attached
            // next carry no item of their own.
            row.Tag = item;
            row.PointerEntered += OnIndicatorItemPointerChanged;
            row.PointerExited += OnIndicatorItemPointerChanged;
            row.Tapped += OnIndicatorItemTapped;
        }

        // Inert copies get no tooltip, because they never receive the pointer.
        if (attachInteraction && !item.IsSelectable)
        {
            SetIndicatorToolTip(row, GetIndicatorUnavailableReason(item));
        }

        ApplyItemHoverVisuals(
            row,
            actionHost,
            actionButtons,
            isHovered: !attachInteraction || string.Equals(_hoveredIndicatorId, item.IndicatorId, StringComparison.Ordinal),
            isSelected: IsEditorPickerMode && item.IsActive);
        return row;
    }

    /// <summary>
    /// 给当前默认常用指标行挂载排序拖拽手势。
    /// </summary>
    private void AttachFavoriteDragHandlers(FxBorder row, IndicatorSelectorItemState item)
    {
        // Each closure captures this row and item, so the handlers can tell which row a pointer
        // event belongs to.
        row.PointerPressed += (_, e) => OnFavoriteItemPointerPressed(row, item, e);
        row.PointerMoved += (_, e) => OnFavoriteItemPointerMoved(row, e);
        row.PointerReleased += (_, e) => OnFavoriteItemPointerReleased(row, e);
        row.PointerCaptureLost += (_, _) => OnFavoriteItemPointerCaptureLost(row);
    }

    /// <summary>
    /// 左键按住常用指标行开始计算当前容器是否出现真实拖拽，避免单纯点击也触发插入动画。
    /// </summary>
    private void OnFavoriteItemPointerPressed(FxBorder row, IndicatorSelectorItemState item, PointerPressedEventArgs e)
    {
        // Right and middle presses and presses that start on an action button never begin a drag.
        if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed
            || IsItemActionSource(e.Source))
        {
            return;
        }

        // Any state left over from an earlier gesture is cleared before the new gesture is
        // recorded.
        ResetFavoriteDragState();
        // Dragging needs the row's parent Panel as the items host. A row whose parent is not a
        // Panel cannot be dragged.
        _favoriteDragItemsHost = row.GetVisualParent<Panel>();
        if (_favoriteDragItemsHost == null)
        {
            return;
        }

        // With custom reorder the root is the sections host, so a drag can cross groups. Otherwise
        // the root is the row's own list. The group key stays null when the host was not
        // registered for reorder.
        _favoriteDragRootHost = IsCustomIndicatorReorderEnabled ? _sectionsHost : _favoriteDragItemsHost;
        _favoriteDraggingGroupKey = _reorderGroupKeys.TryGetValue(_favoriteDragItemsHost, out var groupKey)
            ? groupKey
            : null;
        _favoriteDragStartPoint = e.GetPosition(row);
        _favoriteDraggingRow = row;
        _favoriteDraggingIndicatorId = item.IndicatorId;
        _favoriteDraggingItem = item;
        _favoriteDraggingIsMain = item.IsMain;
        _favoriteDragPointer = e.Pointer;
        // Capturing the pointer keeps move and release events routed to this row even after the
        // pointer leaves it.
        e.Pointer.Capture(row);
    }

    /// <summary>
    /// 只有当前指针真实跨过拖拽阈值时才进入排序阶段，已经进入阶段后继续跟随鼠标。
    /// </summary>
    private void OnFavoriteItemPointerMoved(FxBorder row, PointerEventArgs e)
    {
        // Moves are ignored unless this row owns the current gesture and a start point and host
        // were recorded.
        if (_favoriteDraggingRow != row
            || _favoriteDragStartPoint is not Point dragStartPoint
            || _favoriteDragItemsHost == null)
        {
            return;
        }

        // If the left button is no longer down, for example because it was released outside the
        // window, the gesture is abandoned.
        if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
        {
            ResetFavoriteDragState(e.Pointer);
            return;
        }

        // The threshold uses the larger axis distance. A delta of (4, 5) gives 5, below 6, so
        // nothing happens. A delta of (7, 1) gives 7, so the drag starts.
        var dragDelta = e.GetPosition(row) - dragStartPoint;
        if (!_isFavoriteDragInProgress
            && Math.Max(Math.Abs(dragDelta.X), Math.Abs(dragDelta.Y)) < 6d)
        {
            return;
        }

        if (!_isFavoriteDragInProgress)
        {
            BeginFavoriteDragVisual(row, e);
        }

        // The move is marked handled only once past the threshold. Smaller jitter still reaches
        // other handlers.
        e.Handled = true;
    }

    /// <summary>
    /// 未进入排序阶段的普通单击直接恢复默认态，让原有点击子项关闭抽屉的行为保持不变。
    /// </summary>
    private void OnFavoriteItemPointerReleased(FxBorder row, PointerReleasedEventArgs e)
    {
        if (_favoriteDraggingRow != row)
        {
            return;
        }

        // During an active drag the row handler leaves the state untouched, so the host-level
        // release handler can still read it and commit the order.
        if (_isFavoriteDragInProgress)
        {
            return;
        }

        ResetFavoriteDragState(e.Pointer);
    }

    /// <summary>
    /// 用原容器内的鼠标位移驱动“其他项让位”和浮动行占位评估，
    /// 当前循环桥接层会在提交阶段把通用 UI 状态吸收到业务状态。
    /// </summary>
    private void OnFavoriteItemsHostPointerMoved(object? sender, PointerEventArgs e)
    {
        // Custom reorder is handled by the sections-host handlers instead, and this handler steps
        // aside so the two do not both move the row.
        if (IsCustomIndicatorReorderEnabled)
        {
            return;
        }

        if (sender is not Panel itemsHost
            || _favoriteDragItemsHost != itemsHost
            || !_isFavoriteDragInProgress
            || _favoriteDraggingRow == null)
        {
            return;
        }

        if (!e.GetCurrentPoint(itemsHost).Properties.IsLeftButtonPressed)
        {
            ResetFavoriteDragState(e.Pointer);
            return;
        }

        var pointerPosition = e.GetPosition(itemsHost);
        // The ghost is positioned in sections-host coordinates. If the translation fails, the
        // ghost stays where it was, but the row placeholder still moves.
        var rootPointerPosition = itemsHost.TranslatePoint(pointerPosition, _sectionsHost);
        if (rootPointerPosition.HasValue)
        {
            UpdateFavoriteDragGhost(rootPointerPosition.Value);
        }

        // The drop index comes only from the vertical position inside this list.
        var dropIndex = FindFavoriteDropIndex(itemsHost, pointerPosition.Y);
        MoveFavoriteDragRow(itemsHost, dropIndex);
        e.Handled = true;
    }

    /// <summary>
    /// 这里只做“确认当前占位结果并恢复显示”，业务提交继续留在当前循环的桥接层统一处理。
    /// </summary>
    private void OnFavoriteItemsHostPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (IsCustomIndicatorReorderEnabled)
        {
            return;
        }

        if (sender is not Panel itemsHost
            || _favoriteDragItemsHost != itemsHost
            || _favoriteDraggingRow == null)
        {
            return;
        }

        if (!_isFavoriteDragInProgress)
        {
            // 单击时松手不应吞掉事件，让原有点击子项关闭抽屉的行为继续触发。
            ResetFavoriteDragState(e.Pointer);
            return;
        }

        e.Handled = true;
        // Suppressing the tap stops the release that ends the drag from also counting as a tap on
        // the row.
        SuppressItemTapForCurrentGesture();
        // The order and the main flag are read before the reset, so the commit uses the values
        // from this gesture whatever the reset does to the fields.
        var orderedIndicatorIds = BuildFavoriteSectionOrder(itemsHost);
        // Both the trend list and the favorite list are committed through the trend path.
        var isTrendReorder = IsTrendReorderEnabled || IsFavoriteReorderEnabled;
        var draggingIsMain = _favoriteDraggingIsMain;
        ResetFavoriteDragState(e.Pointer);
        CommitIndicatorOrder(orderedIndicatorIds, isTrendReorder, draggingIsMain);
    }

    /// <summary>
    /// 捕获失效时立即恢复当前行默认态，避免残留被拖拽缩放样式。
    /// </summary>
    private void OnFavoriteItemsHostPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (IsCustomIndicatorReorderEnabled)
        {
            return;
        }

        if (sender is not Panel itemsHost
            || _favoriteDragItemsHost != itemsHost
            || _favoriteDraggingRow == null)
        {
            return;
        }

        if (!_isFavoriteDragInProgress)
        {
            ResetFavoriteDragState();
            return;
        }

        // Losing capture during an active drag still commits the order shown at that moment,
        // rather than discarding the move.
        var orderedIndicatorIds = BuildFavoriteSectionOrder(itemsHost);
        var isTrendReorder = IsTrendReorderEnabled || IsFavoriteReorderEnabled;
        var draggingIsMain = _favoriteDraggingIsMain;
        // No pointer is passed here, unlike the release path.
        ResetFavoriteDragState();
        CommitIndicatorOrder(orderedIndicatorIds, isTrendReorder, draggingIsMain);
    }

    /// <summary>
    /// 右侧已启用指标分组支持所有可见组跨组拖拽, 统一在外层容器坐标里替换指针发布链。
    /// </summary>
    private void OnCustomGroupsHostPointerMoved(object? sender, PointerEventArgs e)
    {
        // Runs only while a cross-group drag rooted at the sections host is active.
        if (!IsCustomIndicatorReorderEnabled
            || _favoriteDragRootHost != _sectionsHost
            || !_isFavoriteDragInProgress
            || _favoriteDraggingRow == null)
        {
            return;
        }

        if (!e.GetCurrentPoint(_sectionsHost).Properties.IsLeftButtonPressed)
        {
            ResetFavoriteDragState(e.Pointer);
            return;
        }

        var pointerPosition = e.GetPosition(_sectionsHost);
        UpdateFavoriteDragGhost(pointerPosition);

        // The target group is found under the pointer. When no group is there, only the ghost
        // moves and the placeholder keeps its last position.
        var targetHost = FindCustomReorderHost(pointerPosition);
        if (targetHost != null)
        {
            var targetRootOrigin = targetHost.TranslatePoint(new Point(0, 0), _sectionsHost);
            if (targetRootOrigin.HasValue)
            {
                // The pointer is shifted into the target's coordinates. For example, a target
                // origin of (0, 120) and a pointer at (30, 150) give Y = 30 inside that group.
                var pointerPositionInTarget = pointerPosition - targetRootOrigin.Value;
                MoveFavoriteDragRow(
                    targetHost,
                    FindFavoriteDropIndex(targetHost, pointerPositionInTarget.Y));
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// 自定义分组拖拽提交仍由当前统一命令收尾, 这里从所有可视分组重建最终布局。
    /// </summary>
    private void OnCustomGroupsHostPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!IsCustomIndicatorReorderEnabled
            || _favoriteDragRootHost != _sectionsHost
            || _favoriteDraggingRow == null)
        {
            return;
        }

        if (!_isFavoriteDragInProgress)
        {
            ResetFavoriteDragState(e.Pointer);
            return;
        }

        e.Handled = true;
        SuppressItemTapForCurrentGesture();
        // The layout is read from the visual hosts before the reset, so it captures where the
        // placeholder ended up.
        var (orderedGroupNames, orderedGroupIndicatorIds) = BuildCustomGroupLayoutFromVisualHosts();
        // 先把还开着的源 host 视觉刷成空态, 勾选处理会关闭抽屉, 关之前把视觉捞干净。
        RefreshCustomGroupEmptyStates();
        ResetFavoriteDragState(e.Pointer);
        // The commit is started without awaiting it, so the release handler returns at once.
        _ = CommitCustomIndicatorGroupLayoutAsync(orderedGroupNames, orderedGroupIndicatorIds);
    }

    /// <summary>
    /// Caps each tag at the width the panel has left beside the indicator name, so a tag never
    /// pushes past the row's edge.
    /// </summary>
    private static void UpdateWrapWidthFloorMetric(StackPanel panel, double nameWidth, params Control?[] tags)
    {
        // A panel narrower than the name gives 0 rather than a negative width.
        var available = Math.Max(0, panel.Bounds.Width - nameWidth);
        foreach (var tag in tags)
        {
            if (tag != null)
            {
                tag.MaxWidth = available;
            }
        }
    }
}
