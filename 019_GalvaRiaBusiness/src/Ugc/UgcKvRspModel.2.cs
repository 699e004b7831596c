/*
 * Carries one module returned by a UGC query: its name, its raw fields text and the server's
 * version number.
 */
using System;

namespace GalvaRia.Business.Ugc
{
    public class UgcKvRspModel
    {
        public string Module { get; set; }
        public string JsonString { get; set; }
        public int Version { get; set; }

        public UgcKvRspModel(string module, string json, int version)
        {
            Module = module;
            JsonString = json;
            Version = version;
        }
    }
}
