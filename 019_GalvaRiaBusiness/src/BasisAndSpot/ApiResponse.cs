/*
 * Reply envelope: an integer code, a message and per-contract entries.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.BasisAndSpot;

public class ApiResponse
{
    public int Code { get; set; }
    public string Msg { get; set; }
    public List<ContractData> Data { get; set; }
}
