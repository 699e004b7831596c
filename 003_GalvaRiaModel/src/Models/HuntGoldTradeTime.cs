/*
 * One trading-time span, held as begin and close strings plus a type string.
 */
namespace GalvaRia.Model.Models
{
    public class HuntGoldTradeTime
    {
        public string? begin { get; set; }

        public string? close { get; set; }

        public string? type { get; set; }
    }
}
