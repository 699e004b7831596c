namespace GalvaRia.Product
{
    /// <summary>One primary tab of the market workspace.</summary>
    public sealed record MarketWorkspaceTab(string Id, string Title, bool HasDropdown)
    {
        /// <summary>The text shown in the navigation bar.</summary>
        public string NavigationTitle => Title;

        /// <summary>The stock tab shows the three-column detail workspace; the others a full page.</summary>
        public bool UsesThreeColumnLayout => Id == MarketWorkspaceModel.StockTabId;
    }

    /// <summary>The places of the market workspace frame that the content factory fills.</summary>
    public enum MarketWorkspaceSlot
    {
        TabContent,
        DetailWorkspace
    }

    /// <summary>Where a trade action of the market workspace leads.</summary>
    public enum MarketTradeRoute
    {
        None,
        Order,
        CancelOrders,
        OpenAccountUnavailable
    }

    /// <summary>One index of the market workspace's index strip, as display text.</summary>
    public sealed record MarketWorkspaceIndex(string Name, string Price, string Change, string ChangePercent, string Amount);
}
