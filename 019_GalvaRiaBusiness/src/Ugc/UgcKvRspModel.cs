/*
 * One module from a UGC query: name, raw fields JSON, and version.
 */
namespace GalvaRia.Business.Ugc;

public class UgcKvRspModel(string module, string json, int version)
{
    public string Module { get; set; } = module;
    public string JsonString { get; set; } = json;
    public int Version { get; set; } = version;
}
