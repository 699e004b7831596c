using GalvaRia.Model;

namespace GalvaRia.QuoteCenter.Calculators
{
    /// <summary>
    /// Calculator implemented as a self-contained quote field calculator.
    /// </summary>
    public interface ICalculatorInterface
    {
        /// <summary>
        /// Calculate a field value.
        /// </summary>
        /// <param name="security">Security to calculate.</param>
        /// <returns>Calculated value.</returns>
        object Calculator(Security security);

        /// <summary>
        /// Get the quote field produced by this calculator.
        /// </summary>
        /// <returns>Calculated quote field.</returns>
        QuoteField GetCalcField();
    }
}
