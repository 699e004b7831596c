/*
 * Lists the two order fields, price and quantity, that can be edited in place.
 */
namespace GalvaRia.Trade.Widgets.Common
{
    /// <summary>
    /// 报单列表就地编辑的列键（报价/数量）。
    /// </summary>
    public enum OrderInlineEditMode
    {
        Price,
        Quantity
    }
}
