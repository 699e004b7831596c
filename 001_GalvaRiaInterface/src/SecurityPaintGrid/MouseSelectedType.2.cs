/*
 * Three enums with no explicit values, so each member equals its position from zero and the first
 * member is each enum's default.
 */
namespace GalvaRia.Interface.SecurityPaintGrid
{
    public enum MouseSelectedType
    {
        None,
        ColumnHeader,
        ColumnSplitter,
        Row
    }

    public enum OptionKindType
    {
        All,
        Call,
        Put
    }

    public enum OptionType
    {
        All,
        InTheMoneyOption,
        OutOfTheMoneyOption,
        FlatValeOption
    }
}
