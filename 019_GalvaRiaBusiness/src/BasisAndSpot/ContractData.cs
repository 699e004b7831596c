/*
 * Groups the basis rows belonging to one contract under its name.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.BasisAndSpot;

public class ContractData
{
    public string Contract { get; set; }
    public List<BasisData> BasisContractList { get; set; }
}
