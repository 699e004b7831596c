/*
 * Option filter choices, first by call or put side and then by moneyness category.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public enum OptionKindType { All, Call, Put }

public enum OptionType { All, InTheMoneyOption, OutOfTheMoneyOption, FlatValeOption }
