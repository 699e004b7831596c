/*
 * Defines the Generic bridge variant: no allowed root hosts, legacy protocol and legacy handlers
 * both off.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaGenericWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// One shared empty collection, reused on every AllowedRootHosts read.
    /// </summary>
    private static readonly IReadOnlyCollection<string> NoProductionHosts = Array.Empty<string>();

    public override string Name => "Generic";

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoProductionHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override bool AreLegacyHandlersEnabled => false;
}
