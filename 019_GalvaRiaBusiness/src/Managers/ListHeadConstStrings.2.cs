/*
 * Holds fixed key strings such as "width" and "format". They are static readonly fields, not
 * const, so they cannot serve as switch case labels or attribute arguments.
 */
namespace GalvaRia.Business.Managers;

internal class ListHeadConstStrings
{
    public static readonly string Alignment = "Alignment";
    public static readonly string name = "name";
    public static readonly string ID = "id";
    public static readonly string color = "color";
    public static readonly string scheme = "scheme";
    public static readonly string IsChanged = "isChanged";
    public static readonly string Item = "item";
    public static readonly string format = "format";
    public static readonly string width = "width";
    public static readonly string count = "count";
}
