/*
 * Pairs a security with its display data; Empty uses the model's bad-security sentinel.
 */
using GalvaRia.Model;


namespace GalvaRia.Widgets.FutureSecurityList
{
    internal readonly record struct SecurityRowState(Security Security, SecurityRowDisplay Display)
    {
        public static SecurityRowState Empty { get; } = new(Security.BadSecurity, SecurityRowDisplay.Empty);
    }
}
