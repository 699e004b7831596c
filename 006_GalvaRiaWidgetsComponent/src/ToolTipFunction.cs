/*
 * Shows a delayed tooltip over the security-name cell of the grid, using the cell text, the
 * arbitrage tip text, or the latest note when the pointer is over the note badge. On a mouse move
 * a target is resolved. If it differs from the pending one, ResetPendingTooltip records it and
 * replaces the cancellation source. After the delay the content is fetched and shown on the UI
 * thread, but only if the target is still the pending one. The pending fields are shared by the
 * move handler, HideToolTip and Dispose, and are guarded by _tooltipLock. Mouse leave, invalid
 * targets, errors and disposal all go through HideToolTip, which clears the pending state and
 * cancels any wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Threading;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Notes;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.SecurityPaintGrid;
using MarketTypeExtension = GalvaRia.ServiceBase.MarketData.MarketTypeExtension;
using QuoteFields = GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.Widgets.Component;

internal class ToolTipFunction : PaintGridFunctionBase, IDisposable
{
    public override PaintGridComponentType ComponentType => PaintGridComponentType.SecurityNameToolTip;

    private readonly object _tooltipLock = new();
    /// <summary>
    /// Source for the current delayed wait; when a newer target replaces it, the older wait is
    /// cancelled.
    /// </summary>
    private CancellationTokenSource? _tooltipCancellationTokenSource;
    private Security _pendingSecurity = Security.BadSecurity;
    private Rect _pendingAnchorRect;
    private string _pendingContentSeed = string.Empty;
    private bool _pendingIsNoteBadgeContent;
    /// <summary>
    /// Tells "no target" apart from a target whose fields equal the reset values that HideToolTip
    /// writes.
    /// </summary>
    private bool _hasPendingTarget;
    private bool _isDisposed;
    private readonly INoteService? _noteService = ServiceLocator.GetService<INoteService>();
    /// <summary>
    /// Delay in milliseconds before the content is fetched; a new target within this time cancels
    /// the earlier wait.
    /// </summary>
    private const int ToolTipDelayMs = 120;
    /// <summary>
    /// Cell and badge rects grow by 1 on every side for hit testing. For example, a cell at
    /// (100,20,80,18) is tested as (99,19,82,20).
    /// </summary>
    private const double ToolTipCellHitTestTolerance = 1;
    private const double ToolTipVerticalOffset = 4;

    public ToolTipFunction()
        : base([PaintGridEventType.MouseMove, PaintGridEventType.MouseLeave], false)
    {
    }

    public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
    {
        switch (type)
        {
            case PaintGridEventType.MouseLeave:
                HideToolTip();
                break;
            case PaintGridEventType.MouseMove:
                // The discarded task catches its own exceptions, so no error is lost by not
                // awaiting it.
                _ = HandleToolTipVisibilityAsync(e);
                break;
        }
    }

    public override void RemoveComponent()
    {
        Dispose();
    }

    private bool TryGetToolTipTarget(
        MouseMoveArgs? mouseMoveArgs,
        out Security security,
        out Rect anchorRect,
        out string contentSeed,
        out bool isNoteBadgeContent)
    {
        security = Security.BadSecurity;
        anchorRect = default;
        contentSeed = string.Empty;
        isNoteBadgeContent = false;

        if (_isDisposed || mouseMoveArgs == null || DataProvider == null || !IsSecurityGridVisible)
        {
            return false;
        }

        if (Security.IsNullOrBad(mouseMoveArgs.SelectedSecurity) ||
            mouseMoveArgs.SecurityNameCellModel == null)
        {
            return false;
        }

        if (!DataProvider.HeaderOrderedColumns.Contains(QuoteFields.security_name))
        {
            return false;
        }

        var securityNameCellRect = mouseMoveArgs.SecurityNameCellModel.CurrentCellRect;
        var securityNameHitRect = securityNameCellRect.Inflate(ToolTipCellHitTestTolerance);
        // A default rect means the cell has no layout yet, so there is nothing to anchor to.
        if (securityNameCellRect == default || !securityNameHitRect.Contains(mouseMoveArgs.MousePoint))
        {
            return false;
        }

        var noteBadgeRect = mouseMoveArgs.SecurityNameCellModel.SecurityNameNoteBadgeRect;
        var noteBadgeHitRect = noteBadgeRect == default
            ? default
            : noteBadgeRect.Inflate(ToolTipCellHitTestTolerance);
        // The badge is tested inside the cell test, so over the badge it wins over the name. Blank
        // badge text yields no target, and the caller then hides the tooltip.
        if (noteBadgeRect != default && noteBadgeHitRect.Contains(mouseMoveArgs.MousePoint))
        {
            var badgeText = mouseMoveArgs.SecurityNameCellModel.SecurityNameNoteBadgeText;
            if (string.IsNullOrWhiteSpace(badgeText))
            {
                return false;
            }

            security = mouseMoveArgs.SelectedSecurity;
            anchorRect = noteBadgeRect;
            contentSeed = badgeText;
            isNoteBadgeContent = true;
            return true;
        }

        security = mouseMoveArgs.SelectedSecurity;
        anchorRect = securityNameCellRect;
        contentSeed = mouseMoveArgs.SecurityNameCellModel.DisplayText;
        isNoteBadgeContent = false;
        return true;
    }

    /// <summary>
    /// Cancels and disposes the old source outside the lock, so cancellation callbacks never run
    /// while the lock is held.
    /// </summary>
    private CancellationToken ResetPendingTooltip(
        Security security,
        Rect anchorRect,
        string contentSeed,
        bool isNoteBadgeContent)
    {
        CancellationTokenSource? previousTokenSource = null;
        CancellationTokenSource newTokenSource;
        lock (_tooltipLock)
        {
            previousTokenSource = _tooltipCancellationTokenSource;
            _tooltipCancellationTokenSource = new CancellationTokenSource();
            _pendingSecurity = security;
            _pendingAnchorRect = anchorRect;
            _pendingContentSeed = contentSeed;
            _pendingIsNoteBadgeContent = isNoteBadgeContent;
            _hasPendingTarget = true;
            newTokenSource = _tooltipCancellationTokenSource;
        }

        previousTokenSource?.Cancel();
        previousTokenSource?.Dispose();
        return newTokenSource.Token;
    }

    /// <summary>
    /// The target matches only when all four parts are equal, with strings compared ordinally.
    /// </summary>
    private bool IsSamePendingTarget(
        Security security,
        Rect anchorRect,
        string contentSeed,
        bool isNoteBadgeContent)
    {
        lock (_tooltipLock)
        {
            return _hasPendingTarget &&
                   _pendingSecurity.Equals(security) &&
                   _pendingAnchorRect.Equals(anchorRect) &&
                   string.Equals(_pendingContentSeed, contentSeed, StringComparison.Ordinal) &&
                   _pendingIsNoteBadgeContent == isNoteBadgeContent;
        }
    }

    private async Task HandleToolTipVisibilityAsync(DataGridBaseEventArgs args)
    {
        try
        {
            if (!TryGetToolTipTarget(
                    args as MouseMoveArgs,
                    out var security,
                    out var anchorRect,
                    out var contentSeed,
                    out var isNoteBadgeContent))
            {
                HideToolTip();
                return;
            }

            // Moves that stay on the same target do not restart the delay.
            if (IsSamePendingTarget(security, anchorRect, contentSeed, isNoteBadgeContent))
            {
                return;
            }

            var cancellationToken = ResetPendingTooltip(
                security,
                anchorRect,
                contentSeed,
                isNoteBadgeContent);

            // On cancellation this throws OperationCanceledException, which is caught silently
            // below.
            await Task.Delay(ToolTipDelayMs, cancellationToken);

            var toolTipContent = await GetToolTipContent(security, contentSeed, isNoteBadgeContent);
            // Rechecked after the content await, because the arbitrage lookup can take time and a
            // newer target or a hide may happen meanwhile.
            if (cancellationToken.IsCancellationRequested ||
                !IsSamePendingTarget(security, anchorRect, contentSeed, isNoteBadgeContent))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(toolTipContent))
            {
                HideToolTip();
                return;
            }

            // The token is passed as well, so a cancel before dispatch skips showing.
            await Dispatcher.UIThread.InvokeAsync(
                // ReSharper disable once AccessToModifiedClosure
                // ReSharper disable once AccessToDisposedClosure
                () => ShowToolTipInternal(toolTipContent, anchorRect),
                DispatcherPriority.Background,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            HideToolTip();
            APMException.AddQuoteExceptionAndLocal(ex, "ShowToolTip");
        }
    }

    private void ShowToolTipInternal(string toolTipContent, Rect anchorRect)
    {
        try
        {
            var toolTipTarget = GetToolTipTarget();
            if (_isDisposed || toolTipTarget == null)
            {
                return;
            }

            var placementRect = ToTopLevelPlacementRect(anchorRect);
            // Closing first makes the tooltip reopen with the new content and placement.
            ToolTip.SetIsOpen(toolTipTarget, false);
            ToolTip.SetTip(toolTipTarget, toolTipContent);
            ToolTip.SetPlacement(toolTipTarget, PlacementMode.Custom);
            ToolTip.SetCustomPopupPlacementCallback(
                toolTipTarget,
                placement => PlaceToolTip(placement, placementRect));
            ToolTip.SetHorizontalOffset(toolTipTarget, 0);
            ToolTip.SetVerticalOffset(toolTipTarget, 0);
            ToolTip.SetIsOpen(toolTipTarget, true);
        }
        catch (Exception ex)
        {
            HideToolTip();
            APMException.AddQuoteExceptionAndLocal(ex, nameof(ShowToolTipInternal));
        }
    }

    /// <summary>
    /// Opens below the anchor, 4 units down; if there is no room it slides horizontally and
    /// vertically and may flip above.
    /// </summary>
    private static void PlaceToolTip(
        CustomPopupPlacement placement,
        Rect cellRect)
    {
        placement.AnchorRectangle = cellRect;
        placement.Anchor = PopupAnchor.Bottom;
        placement.Gravity = PopupGravity.Bottom;
        placement.Offset = new Point(0, ToolTipVerticalOffset);
        placement.ConstraintAdjustment =
            PopupPositionerConstraintAdjustment.SlideX |
            PopupPositionerConstraintAdjustment.FlipY |
            PopupPositionerConstraintAdjustment.SlideY;
    }

    /// <summary>
    /// Builds a 1-wide rect at the source's horizontal center and top edge, with the same height,
    /// in top-level coordinates. For example, (100,20,80,18) becomes (140,20,1,18) before
    /// translation. If the translation fails, the untranslated point is kept.
    /// </summary>
    private Rect ToTopLevelPlacementRect(Rect sourceRect)
    {
        var target = SecurityGridWidget;
        var sourceControl = Containers?.GetRowsPanel() ??
                            (Containers?.GetMainGrid() as Control);
        var topLevel = target == null ? null : TopLevel.GetTopLevel(target);
        var rowBottomCenter = new Point(sourceRect.X + sourceRect.Width / 2, sourceRect.Y);
        if (sourceControl != null && topLevel != null)
        {
            rowBottomCenter =
                sourceControl.TranslatePoint(rowBottomCenter, topLevel) ??
                rowBottomCenter;
        }

        return new Rect(rowBottomCenter.X, rowBottomCenter.Y, 1, sourceRect.Height);
    }

    private Control? GetToolTipTarget()
    {
        return SecurityGridWidget;
    }

    /// <summary>
    /// Works even when nothing is pending; in that case it only closes the tooltip.
    /// </summary>
    private void HideToolTip()
    {
        CancellationTokenSource? tokenSource = null;
        lock (_tooltipLock)
        {
            tokenSource = _tooltipCancellationTokenSource;
            _tooltipCancellationTokenSource = null;
            _pendingSecurity = Security.BadSecurity;
            _pendingAnchorRect = default;
            _pendingContentSeed = string.Empty;
            _pendingIsNoteBadgeContent = false;
            _hasPendingTarget = false;
        }

        tokenSource?.Cancel();
        tokenSource?.Dispose();

        var toolTipTarget = GetToolTipTarget();
        if (toolTipTarget != null)
        {
            ToolTip.SetIsOpen(toolTipTarget, false);
        }

        if (SecurityGridWidget != null && SecurityGridWidget != toolTipTarget)
        {
            ToolTip.SetIsOpen(SecurityGridWidget, false);
        }
    }

    /// <summary>
    /// Badge hover uses the note, arbitrage markets ask the manager, and any other market shows the
    /// cell text.
    /// </summary>
    private async Task<string> GetToolTipContent(
        Security security,
        string contentSeed,
        bool isNoteBadgeContent)
    {
        if (isNoteBadgeContent)
        {
            return BuildNoteToolTipContent(security, contentSeed);
        }

        var market = security.Market;
        if (MarketTypeExtension.IsDiyArbitrageMarket(market))
        {
            return await DiyArbitrageContractManager.GetInFixShowTip(security);
        }

        return contentSeed;
    }

    private string BuildNoteToolTipContent(Security security, string fallbackText)
    {
        // Without a note service, null is passed to the formatter along with the fallback text.
        var note = _noteService?.GetLatestNote(security);
        return SecurityNameNoteBadgeFormatter.BuildToolTipContent(note, fallbackText);
    }

    /// <summary>
    /// Repeated calls return early. The flag is set before hiding, so TryGetToolTipTarget rejects
    /// any later move.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        HideToolTip();
    }
}
