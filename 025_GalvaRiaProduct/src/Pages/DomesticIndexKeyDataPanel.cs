/*
 * Stacks a market-overview widget above a stock-key-data widget in a two-row grid, passes security
 * changes and refresh requests to both, and disposes them only once. After disposal, both security
 * changes and refreshes are ignored.
 */
using Avalonia.Controls;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>国内指数界面载入并驱动指数概览与指数重点数据。</summary>
internal sealed class DomesticIndexKeyDataPanel : FxGrid, Interface.Selection.ISecuritySettable, Interface.Selection.ISecuritySelectionReceiver, Interface.DiyPage.IDiyPanelRefreshable, Interface.IControlLifecycleBoundary, IDisposable
{
    private readonly Widget _overview = ModuleHost.CreateWidget(WidgetKeys.MarketOverview), _fields = ModuleHost.CreateWidget(WidgetKeys.StockKeyData);
    private bool _disposed;
    private Model.Security _security = Model.Security.BadSecurity;

    public DomesticIndexKeyDataPanel()
    {
        // The overview row takes its content's height and the key-data row fills the rest.
        RowDefinitions = new RowDefinitions("Auto,*");
        Children.Add(_overview);
        Grid.SetRow(_fields, 1);
        Children.Add(_fields);
        ServiceLocator.GetService<IQuoteHeaderPreferences>().Attach(_fields);
    }

    public Model.Security security
    {
        get => _security;
        set
        {
            // The disposed check keeps disposed widgets from receiving a security, and the
            // equality check avoids pushing the same security twice.
            if (_disposed || _security == value) return;
            _security = value;
            // A widget gets the security only if it implements ISecuritySettable; any other widget
            // is left as it is.
            if (_overview is Interface.Selection.ISecuritySettable overview) overview.security = value;
            if (_fields is Interface.Selection.ISecuritySettable fields) fields.security = value;
        }
    }

    public void RefreshPanel()
    {
        if (_disposed) return;
        _overview.RestartDataFeed();
        _fields.RestartDataFeed();
    }

    /// <summary>
    /// Releasing the control tree goes through Dispose, so both paths share the same one-time
    /// guard.
    /// </summary>
    public void ReleaseControlTree() => Dispose();

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before any teardown, so a second call returns at once.
        _disposed = true;
        Children.Clear();
        _overview.Dispose();
        _fields.Dispose();
    }
}
