/*
 * Holds per-response state: the loaded body, its lazily decompressed payload, two decoded-file
 * caches with the options that built them, and a fallback instance id of -1.
 */
using System;
using System.Collections.Generic;
using App.Core;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract partial class ProtocolDataResponseV2 : DataResponse
    {
        private IReadOnlyList<QuoteDecodedFile>? m_CachedFiles;

        private IReadOnlyList<QuoteDecodedFile>? m_CachedVFiles;

        private QuoteDecodeOptions m_CachedDecodeOptions;

        private QuoteDecodeOptions m_CachedVDecodeOptions;

        private Byte[]? m_DecompressedData;

        private BinaryResponse? m_Message;

        private Int32 m_nInstanceID = -1;
    }
}
