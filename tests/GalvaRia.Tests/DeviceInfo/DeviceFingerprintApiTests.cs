/*
 * Drives DeviceFingerprintApi's device-code request synchronously through a registered HTTP
 * callback. The callback answers the public-key request with a freshly generated RSA key and every
 * other request with a canned JSON reply, and it captures the body of the data post. The tests
 * check the success callback's fields and the post's form, the error code for each malformed or
 * failed reply, and that a failing RSA encrypt hook ends in DeviceRetUnknow. The HTTP callback is
 * process-wide, so the class shares the CurrentUser collection.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using DevicePlatform;
using Xunit;

namespace GalvaRia.Tests.DeviceInfo;

[Collection("CurrentUser")] // AuthCenter, built by the tests there, sets the same process-wide HTTP callback
public class DeviceFingerprintApiTests
{
    /// <summary>
    /// Builds a get_pubkey reply from a new 1024-bit RSA public key, writing the modulus and
    /// exponent as hex strings.
    /// </summary>
    private static string PublicKeyXml()
    {
        using var rsa = RSA.Create(1024);
        var key = rsa.ExportParameters(false);
        return $"<get_pubkey><ret code=\"0\" msg=\"\"/><item rsa_version=\"fp1\" modulus=\"{Convert.ToHexString(key.Modulus!)}\" publicExponent=\"{Convert.ToHexString(key.Exponent!)}\"/></get_pubkey>";
    }

    private static (int Ret, string Text, string Post) Request(string deviceReply)
    {
        var publicKey = PublicKeyXml();
        var post = string.Empty;
        // Public-key requests get the generated key, and every other request type gets
        // deviceReply. Only a data request's ANSI content is kept as post.
        DeviceFingerprintApi.RegisterHttpRequestFunc((data, count, url, content, method, type) =>
        {
            if (type == DeviceRequestType.DeviceRequestTypeData)
            {
                post = Marshal.PtrToStringAnsi(content) ?? string.Empty;
            }
            var bytes = Encoding.UTF8.GetBytes(type == DeviceRequestType.DeviceRequestTypePublicKey ? publicKey : deviceReply);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            return 0;
        });

        // The value -100 means neither callback ran. The success callback sets 0, and the failure
        // callback sets its code and JSON.
        int ret = -100;
        string text = string.Empty;
        // With bAsync false, ret and text are read right after the call, which relies on a
        // callback having already run by then.
        DeviceFingerprintApi.RequestDeviceFingerprint("user1", "pass 1",
            (id, device, pass, time) => { ret = 0; text = Marshal.PtrToStringAnsi(device) + "|" + Marshal.PtrToStringAnsi(pass) + "|" + time; },
            (id, code, json) => { ret = code; text = Marshal.PtrToStringAnsi(json) ?? string.Empty; },
            bAsync: false);
        return (ret, text, post);
    }

    [Fact]
    public void DeviceCodeReplyIsNotifiedAfterPublicKeyAndEncryptedPost()
    {
        // This reply carries pass_code P, device_code D and expires_time 99. The success callback
        // joins them as device|pass|time, which gives "D|P|99".
        var (ret, text, post) = Request("{\"code\":\"200\",\"data\":{\"pass_code\":\"P\",\"device_code\":\"D\",\"expires_time\":99}}");

        Assert.Equal(0, ret);
        Assert.Equal("D|P|99", text);
        Assert.StartsWith("user_id=user1&source_type=pc&protocol=fp1&collections=", post);
        // The password "pass 1" ends the post URL-encoded, with its space written as %20.
        Assert.EndsWith("&pass_code=pass%201", post);
    }

    [Fact]
    public void DeviceCodeReplyFieldsAreCheckedForPresenceAndType()
    {
        // A numeric pass_code gives the type error, and a missing device_code gives the lack
        // error. Code 500 gives the reply error, and an empty pass_code string gives the data
        // error.
        Assert.Equal((int)DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonTyperror,
            Request("{\"code\":\"200\",\"data\":{\"pass_code\":5,\"device_code\":\"D\",\"expires_time\":99}}").Ret);
        Assert.Equal((int)DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonLackerror,
            Request("{\"code\":\"200\",\"data\":{\"pass_code\":\"P\",\"expires_time\":99}}").Ret);
        Assert.Equal((int)DeviceRet.DeviceRetErrorReqDevicecodeReplyError,
            Request("{\"code\":\"500\",\"msg\":\"no\"}").Ret);
        Assert.Equal((int)DeviceRet.DeviceRetErrorReqDevicecodeReplyDataError,
            Request("{\"code\":\"200\",\"data\":{\"pass_code\":\"\",\"device_code\":\"D\",\"expires_time\":99}}").Ret);
    }

    [Fact]
    public void FailedAesKeyEncryptionIsNotifiedAsFailure()
    {
        // The hook returns -1 for every call, so the request cannot encrypt its key and must
        // report DeviceRetUnknow.
        DeviceFingerprintApi.RegisterRsaEncryptFunc((buffer, count, content, modulus, exponent) => -1);
        try
        {
            Assert.Equal((int)DeviceRet.DeviceRetUnknow, Request("{}").Ret);
        }
        finally
        {
            // Unregisters the failing hook even when the assertion fails, so later requests in
            // this process use the default encryption again.
            DeviceFingerprintApi.RegisterRsaEncryptFunc(null!);
        }
    }
}
