/*
 * Persisted record pairing a module name with its last stored version number.
 */
using System;

namespace GalvaRia.Business.Ugc;

internal class ModuleModel
{
    public string Module { get; set; }
    public int Version { get; set; }
}
