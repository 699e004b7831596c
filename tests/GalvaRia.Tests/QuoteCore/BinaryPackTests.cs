/*
 * Checks the BinaryPack head layout and how ParseBodyLength reads a body length from a head.
 */
using System.Text;
using GalvaRia.QuoteCore;
using Xunit;

namespace GalvaRia.Tests.QuoteCore;

public class BinaryPackTests
{
    [Fact]
    public void HeadCarriesTheBodyLengthAsEightHexDigits()
    {
        var pack = new BinaryPack();
        pack.FillBody(new byte[300]);

        // 300 is 0x12c, written as eight lower-case hex digits at offset 4.
        Assert.Equal("0000012c", Encoding.ASCII.GetString(pack.FullBytes, 4, 8));
        Assert.Equal(0x09, pack.FullBytes[12]);
        var head = pack.FullBytes.AsSpan(0, BinaryPack.GarvitiaHeadLength);
        Assert.Equal(300, BinaryPack.ParseBodyLength(head));
        var received = BinaryPack.AllocateForReceive(head, 300);
        Assert.Equal(300, received.BodyLength);
        // 313 is the 13-byte head plus the 300-byte body.
        Assert.Equal(313, received.FullBytesLength);

        // A non-hex digit, a length that wraps negative or a short head all read as no body.
        byte[] Head(string digits) => [0xFD, 0xFD, 0xFD, 0xFD, .. Encoding.ASCII.GetBytes(digits), 0x09];
        // Head builds a 13-byte head in the same layout: four lead bytes, eight digits and 0x09;
        // "z" is not a hex digit.
        Assert.Equal(0, BinaryPack.ParseBodyLength(Head("0000z12c")));
        Assert.Equal(0, BinaryPack.ParseBodyLength(Head("80000000")));
        Assert.Equal(0, BinaryPack.ParseBodyLength(Head("0000012c").AsSpan(0, 11)));
    }
}
