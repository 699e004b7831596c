using System.Text;

namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// Decodes the Base64 text fields (names, messages) of SDK replies. Text that is not Base64 is
    /// returned as its own UTF-8 bytes, so plain text still reads through.
    /// </summary>
    public static class GarvitiaBase64Codec
    {
        public static byte[] Decode(string encodeText)
        {
            if (string.IsNullOrEmpty(encodeText))
            {
                return Array.Empty<byte>();
            }
            var buffer = new byte[encodeText.Length];
            return Convert.TryFromBase64String(encodeText, buffer, out var written)
                ? buffer.AsSpan(0, written).ToArray()
                : Encoding.UTF8.GetBytes(encodeText);
        }
    }
}
