/*
 * Contribution reply given as a list of field-to-value rows.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface IContributionReplyData
{
    List<Dictionary<QuoteField, FieldValue>> data { get; }
}
