/*
 * Holds one shared DataResponse callback; assigning null installs a no-op instead, so Handler can
 * always be invoked without a null check.
 */
using System;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.QuoteCore.Snappy;

namespace App.Core
{
    static class ResponseHandlers
    {
        public static Action<DataResponse> Handler
        {
            get
            {
                return handler;
            }
            set
            {
                handler = value ?? (response => { });
            }
        }

        // -----------

        private static Action<DataResponse> handler = response => { };
    }
}
