/*
 * Holds a list of ConditionItem entries along with a success message and a success code.
 */
namespace GalvaRia.Model.Models
{
    public class FuturesCondition
    {
        public List<ConditionItem> listitem { get; set; }
        public string successmsg { get; set; }
        public string successcode { get; set; }
    }
}
