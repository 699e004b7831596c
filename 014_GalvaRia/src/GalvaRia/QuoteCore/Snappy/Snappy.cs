namespace GalvaRia.QuoteCore.Snappy
{
    /// <summary>
    /// Snappy block format (no stream framing) for quote payloads and pushed data, handed on to
    /// the Snappier package.
    /// </summary>
    public static class Snappy
    {
        public static byte[] Compress(byte[] data)
        {
            return global::Snappier.Snappy.CompressToArray(data);
        }

        public static class PublicSnappyDecompressor
        {
            /// <summary>
            /// Decompresses the Snappy block that occupies count bytes of data from offset.
            /// </summary>
            public static byte[] Decompress(byte[] data, int offset, int count)
            {
                return global::Snappier.Snappy.DecompressToArray(data.AsSpan(offset, count));
            }
        }
    }
}
