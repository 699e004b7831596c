/*
 * Pairs an expression item type with its security and text content.
 */
using GalvaRia.Model;

namespace GalvaRia.Business;

public class ExpItemInfo
{
    public ExpItemType ItemType { get; set; }

    public Security Security { get; set; }

    public string Content { get; set; }
}
