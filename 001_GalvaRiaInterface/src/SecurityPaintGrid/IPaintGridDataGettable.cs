/*
 * Returns a map from each cell model to its security for the requested quote fields.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    public interface IPaintGridDataGettable
    {
        public Dictionary<IPaintGridCellModel, Security> GetCellModels(List<QuoteField> fieldList);
    }
}
