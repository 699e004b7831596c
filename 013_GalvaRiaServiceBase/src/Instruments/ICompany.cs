/*
 * Interface for a company record: its category, identifiers, name, app ID and counter list.
 */
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.Instruments;

public interface ICompany
{
    string Category { get; set; }
    string CompanyID { get; set; }
    string CompanyName { get; set; }
    List<Counter> CounterList { get; set; }
    string AppID { get; set; }
}
