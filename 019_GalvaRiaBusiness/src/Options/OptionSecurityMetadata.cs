/*
 * Defines two immutable holders for option data: one bundles an option with its underlying
 * security, filter market, kind, section key and serial flag, and the other pairs a security with
 * a serial flag and a display string.
 */
using GalvaRia.Model;
using System.Linq;

namespace GalvaRia.Business.Options
{
    public sealed class OptionSecurityMetadata
    {
        public Security OptionSecurity { get; init; } = Security.BadSecurity;
        public Security TargetSecurity { get; init; } = Security.BadSecurity;
        public Market FilterMarket { get; init; } = Market.BadMarket;
        public string OptionKind { get; init; } = string.Empty;
        public string SectionKey { get; init; } = string.Empty;
        public bool IsSerial { get; init; }
    }

    public sealed class OptionTargetMonthModel
    {
        public OptionTargetMonthModel(Security security, bool isSerial)
        {
            Security = security;
            IsSerial = isSerial;
        }

        public Security Security { get; }
        public bool IsSerial { get; }

        public string DisplayText
        {
            get => GetMonthFromCode(Security.Code.ToString());
        }

        /// <summary>
        /// Keeps only the digit characters, in order, so "ab12c3" gives "123"; null or empty input
        /// gives an empty string.
        /// </summary>
        private static string GetMonthFromCode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsDigit).ToArray());
        }
    }
}
