/*
 * Pairs an item type with an optional Security and a text content.
 */
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Business
{
    public class ExpItemInfo
    {
        public ExpItemType ItemType { get; set; }
        public Security? Security { get; set; }
        public string Content { get; set; }
    }
}
