/*
 * Checks the byte layout that AuthTokenPackBuilder and AuthPassportCodec produce for login: a
 * fixed header, then an encoded block of login fields, and the Passport64 value's header,
 * signature, passport and terminator.
 */
using System.Text;
using GalvaRia.AuthCore;
using Xunit;

namespace GalvaRia.Tests.AuthCore;

public class AuthTokenPackTests
{
    [Fact]
    public void TokenPackCarriesStaticAreaThenLengthPrefixedLoginFields()
    {
        var pack = AuthTokenPackBuilder.Build(new AuthTokenPackOptions
        {
            UserId = "u1", Passport64 = "P64", Qsid = "800", ProductValue = "prod", AppVersion = "1.0", MacAddress = "mac"
        });

        // "A", language length as [len, 0], "zh_CN.GBK", then the dynamic length low byte first.
        Assert.Equal((byte)'A', pack[0]);
        // The language length is 9 for zh_CN.GBK, and it is stored as a low byte followed by a
        // zero high byte.
        Assert.Equal(9, pack[1]);
        Assert.Equal(0, pack[2]);
        Assert.Equal("zh_CN.GBK", Encoding.ASCII.GetString(pack, 3, 9));
        // The dynamic length is a little-endian 16-bit value, and it must cover every byte after
        // offset 14.
        var length = pack[12] | (pack[13] << 8);
        // The login block is encoded, so it is read back through the codec rather than as plain
        // ASCII.
        var text = AuthPassportCodec.DecodeAuthTokenText(pack[14..]);
        Assert.Equal(pack.Length - 14, length);
        Assert.Equal(
            "Ask=login\nC-Version=prod1.0\nUserName=u1\nC-Language=zh_CN.GBK\nQsid=800\nPassport64=P64\nVerifyType=1\nMac64="
            + Convert.ToBase64String(Encoding.ASCII.GetBytes("mac")), text);
    }

    [Fact]
    public void Passport64PutsHeaderSignaturePassportAndTerminatorInOrder()
    {
        // The "a=1|b=2" passport becomes CRLF-terminated lines, and the hex signature "0A0B"
        // becomes the two bytes 0x0A and 0x0B.
        var value = Convert.FromBase64String(AuthPassportCodec.MakePassport64Value("a=1|b=2", "0A0B"));
        var passport = Encoding.ASCII.GetBytes("a=1\r\nb=2\r\n");

        // The expected length is a 5-byte header, 2 signature bytes, the passport and one zero
        // terminator; the header's contents are not asserted.
        Assert.Equal(5 + 2 + passport.Length + 1, value.Length);
        Assert.Equal(new byte[] { 0x0A, 0x0B }, value[5..7]);
        Assert.Equal(passport, value[7..^1]);
        Assert.Equal(0, value[^1]);
    }
}
