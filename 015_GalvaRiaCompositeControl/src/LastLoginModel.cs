/*
 * Last-used login record: name, company, counter and API ids.
 */
namespace GalvaRia.CompositeControl
{
    public class LastLoginModel
    {
        public string Name { get; set; }
        public string CompanyID { get; set; }
        public int CounterID { get; set; }
        public int ApiID { get; set; }
    }
}
