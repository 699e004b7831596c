/*
 * Adds two static sets of option-related quote field IDs and a private three-state scroll snapshot
 * phase to the partial grid widget class, which implements the listed grid, selection, scroll-bar,
 * notifier and configuration interfaces.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.MarketData;
namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <inheritdoc cref="ISecurityGrid"/>
    /// <inheritdoc cref="ISecuritySettable" />
    /// <inheritdoc cref="ISecuritySelectionReceiver"/>
    /// <inheritdoc cref="ISecurityGridSelectionInterface"/>
    /// <inheritdoc cref="ISecurityGridViewInterface"/>
    /// <inheritdoc cref="ISecurityGridScrollBar"/>
    /// <inheritdoc cref="ISecurityGridEventNotifier"/>
    /// <inheritdoc cref="IBoardTypeSettable"/>
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver,
        ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridEventNotifier,
        IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig
    {
        /// <summary>
        /// Nine option analytics field IDs, from volatilities and theoretical price to the Greeks;
        /// the next set is built on top of this one.
        /// </summary>
        private static readonly HashSet<uint> OptionArgumentFieldIds =
        [
            QuoteFields.implied_volatility.FieldID,
            QuoteFields.history_volatility.FieldID,
            QuoteFields.real_lever_ratio.FieldID,
            QuoteFields.theory_price.FieldID,
            QuoteFields.delta.FieldID,
            QuoteFields.gamma.FieldID,
            QuoteFields.rho.FieldID,
            QuoteFields.theta.FieldID,
            QuoteFields.vega.FieldID
        ];

        /// <summary>
        /// Spreads in all IDs of the set above and adds four more option valuation fields; because
        /// it is a HashSet, any repeated ID is kept once.
        /// </summary>
        private static readonly HashSet<uint> OptionalInitialOptionFieldIds =
        [
            .. OptionArgumentFieldIds,
            QuoteFields.lever_ratio.FieldID,
            QuoteFields.maturity_premia.FieldID,
            QuoteFields.inner_value.FieldID,
            QuoteFields.time_value.FieldID
        ];

        /// <summary>
        /// Because None is the first member, it is also the enum's default value.
        /// </summary>
        private enum ScrollSnapshotPhase
        {
            None,
            Active,
            Settled
        }
    }
}
