namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget
{
    /// <summary>
    /// The owner and row that the row-level handlers in PositionWidget.RowActionHandlers.cs act on.
    /// </summary>
    private sealed partial class PositionRowActions
    {
        internal PositionRowActions(PositionWidget owner, PositionGridRow row)
        {
            Owner = owner;
            Row = row;
        }

        internal PositionWidget Owner { get; }

        internal PositionGridRow Row { get; }

        /// <summary>Selects this row in the owner's grid before an operation runs on it.</summary>
        private void ActivateRow() => Owner._grid.SelectedItem = Row;
    }
}
