namespace GalvaRia.QuoteCore
{
    /// <summary>
    /// One instance per packet. The reading loop sets ReceivedTime right after the header arrives,
    /// before the body is read.
    /// </summary>
    public class PackReceivedEventArgs
    {
        public BinaryPack ReceivedPack { get; set; }

        /// <summary>
        /// The time that the received pack arrived.
        /// Note: This time is the time that this whole pack completed received.
        ///     Beforehand calculate the single or multiple read IO operation time, it self has no meaning.
        /// </summary>
        public DateTime ReceivedTime { get; set; }
    }
}
