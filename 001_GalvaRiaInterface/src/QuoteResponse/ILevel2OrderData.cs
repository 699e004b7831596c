/*
 * Level 2 order reply given as a list of field-to-value rows.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface ILevel2OrderData
{
    List<Dictionary<QuoteField, FieldValue>> data { get; }
}
