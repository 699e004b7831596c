/*
 * Defines the "Generic" bridge environment. It lists no allowed root hosts and turns off both the
 * legacy protocol and the legacy handlers.
 */
using System;

namespace GalvaRia.CompositeControl
{
    internal sealed class GalvaRiaGenericWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        /// <summary>
        /// Shared empty host list, so the generic environment allows no production root host.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyCollection<string> NoProductionHosts = Array.Empty<string>();

        public override string Name => "Generic";

        protected override System.Collections.Generic.IReadOnlyCollection<string> AllowedRootHosts => NoProductionHosts;
        protected override bool IsLegacyProtocolEnabled => false;
        protected override bool AreLegacyHandlersEnabled => false;
    }
}
