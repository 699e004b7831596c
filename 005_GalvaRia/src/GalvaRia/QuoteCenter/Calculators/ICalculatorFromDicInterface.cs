using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.Calculators
{
    /// <summary>
    /// Calculator based on historical quote dictionaries.
    /// </summary>
    public interface ICalculatorFromDicInterface
    {
        /// <summary>
        /// Calculate a field from historical quote dictionaries.
        /// </summary>
        /// <param name="security">Security to calculate.</param>
        /// <param name="data">Historical quote dictionaries.</param>
        /// <returns>Calculated value.</returns>

        object Calculator(Security security, Dictionary<Security, Dictionary<QuoteField, object>> data);
    }
}
