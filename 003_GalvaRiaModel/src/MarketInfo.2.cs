/*
 * A plain, mutable description of a market: an old id, a name, a short prompt, shares per unit and
 * decimal digits.
 */
namespace GalvaRia.Model;

public class MarketInfo
{

    public short OldID {get;set;}

    public string Name {get;set;}

    public string ShortPrompt {get;set;}

    public uint ShareCountPerUnit {get;set;}

    public uint DecimalDigits {get;set;}

}
