/*
 * Formats each diagnostic line with a tag, a local timestamp and an event name, and sends it to
 * Trace, to the console and to an optional Logger set by the host. Error entries join a context
 * string to the exception's type name and message. Callback delegates and enums used with
 * pointer-based native arguments are also declared here.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace DevicePlatform
{
    public static class DeviceFingerprintLog
    {
        /// <summary>
        /// Receives every formatted line when it is set. While it is null, lines go only to Trace
        /// and the console.
        /// </summary>
        public static Action<string>? Logger { get; set; }

        /// <summary>
        /// Returns the value unchanged when it fits. A longer value keeps its first maxLength
        /// characters and gets "..." added, so 300 characters become 256 plus "...". Null comes
        /// back as an empty string.
        /// </summary>
        internal static string Truncate(string value, int maxLength = 256)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value[..maxLength] + "...";
        }

        internal static string DescribeException(Exception exception)
        {
            return exception.GetType().Name + ": " + exception.Message;
        }

        internal static void LogError(string eventName, Exception exception, string? context = null)
        {
            // For example, the context "jsonLength=10" gives
            // "jsonLength=10;exception=JsonException: ..."; without a context only the exception
            // part is written.
            WriteEntry(eventName, string.IsNullOrEmpty(context) ? "exception=" + DescribeException(exception) : context + ";exception=" + DescribeException(exception));
        }

        internal static void WriteEntry(string eventName, string message)
        {
            // The "O" format writes the local time in round-trip form with its offset.
            var line = $"[DeviceFingerprintCompare][DevicePlatform][{DateTime.Now:O}][{eventName}] {message}";
            Trace.WriteLine(line);
            try
            {
                // Console errors are swallowed, so a failed console write does not stop the Logger
                // call.
                Console.WriteLine(line);
            }
            catch
            {
            }
            Logger?.Invoke(line);
        }
    }


    public delegate void DeviceNotifyCallback(int reqId, nint deviceFingerprint, nint pass, uint timeStamp);
    public delegate void DeviceNotifyFailedCallback(int reqId, int retCode, nint jsonErrInfo);

    public enum DeviceRequestType
    {
        DeviceRequestTypePublicKey,
        DeviceRequestTypeData,
    }
    /// <summary>
    /// Negative means unknown and zero means success. The values 1 to 4 are public-key request
    /// errors, and 5 to 10 are device-code request errors.
    /// </summary>
    public enum DeviceRet : int
    {
        DeviceRetUnknow = -1,           // 未知error
        DeviceRetOk = 0,                // 成功
        // HTTP请求公钥错误
        DeviceRetErrorReqPublickeyReplyXmlerror = 1,    // xml解析错误
        DeviceRetErrorReqPublickeyReplyXmlLackerror = 2,    // 字段缺失
        DeviceRetErrorReqPublickeyReplyDataError = 3,    // 获取data数据无效
        DeviceRetErrorReqPublickeyReplyError = 4,    // 请求公钥错误

        // HTTP请求Devicecode错误
        DeviceRetErrorReqDevicecodeReplyJsonerror = 5,    // json解析错误
        DeviceRetErrorReqDevicecodeReplyJsonnull = 6,    // json Null错误
        DeviceRetErrorReqDevicecodeReplyJsonLackerror = 7,    // 字段缺失
        DeviceRetErrorReqDevicecodeReplyJsonTyperror = 8,    // 字段类型错误
        DeviceRetErrorReqDevicecodeReplyDataError = 9,    // 获取data数据无效
        DeviceRetErrorReqDevicecodeReplyError = 10,   // 请求devicecode错误
    }
    public enum HttpRequestMethod
    {
        HttpRequestMethodGet,
        HttpRequestMethodPost,
    }
    public delegate int HttpRequestCallback(nint data, int count, nint url, nint content, HttpRequestMethod requestMethod, DeviceRequestType requestType);
    public delegate int RsaEncryptCallback(nint encryptPtr, int count, nint preContent, nint rsaModulus, nint rsaExponent);
}
