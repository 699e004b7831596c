/*
 * Returns cell models paired with their Security, built for the quote fields passed in.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    public interface IPaintGridDataGettable
    {
        /// <summary>
        /// 获取用来显示的优先自选报价的信息
        /// </summary>
        Dictionary<IPaintGridCellModel, Security> GetCellModels(List<QuoteField> fieldList);
    }
}
