/*
 * Reports exceptions to APM through APMImport.AddApmLog, and the quote and trade entry points
 * first write a local fatal log. Those calls put the exception in a bounded static queue. A
 * background loop, started by the static constructor, drains that queue every 200 ms. Each
 * dequeued exception is cut to the first 190 characters of its ToString text and uploaded only the
 * first time that prefix appears in the process. AddUnhandledException skips the queue and dedup
 * and uploads at once, while AddErrorLog posts free-form messages as an apm_error record.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.Logging
{
    /// <summary>
    /// 性能监控类-异常部分
    /// </summary>
    public class APMException
    {
        /// <summary>
        /// Callers fill this through AddExceptionQueue on their own threads, and only the
        /// background loop empties it, so both sides use it without a lock.
        /// </summary>
        private static readonly ConcurrentQueue<ExceptionInformation> _queueException =
            new ConcurrentQueue<ExceptionInformation>();

        /// <summary>
        /// Holds the 190-character exception prefixes already uploaded; only the keys matter, and
        /// the stored byte is always 0. Nothing removes entries, so each distinct prefix is
        /// uploaded at most once per process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _errors =
            new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Count is checked against this before each enqueue, which bounds how many exceptions can
        /// wait between two drains.
        /// </summary>
        private static readonly int _maxExceptionCount = 500;
        private static readonly int _uploadInterval = 200;
        /// <summary>
        /// Once set, nothing in this class clears it, so every later AddExceptionQueue call returns
        /// without queueing.
        /// </summary>
        private static bool _isQueueFull = false;

        static APMException()
        {
            // The consumer loop starts the first time any member of this class is touched; the
            // constructor does not wait on the returned task, and the loop runs for the life of
            // the process.
            CreateConsumeExceptionTask();
        }

        static async Task CreateConsumeExceptionTask()
        {
            await Task.Run(async () =>
            {
                while (true)
                {
                    // The loop waits first and then drains everything queued, so an exception is
                    // uploaded up to about 200 ms after it is queued; the loop has no exit
                    // condition.
                    await Task.Delay(_uploadInterval);
                    while (_queueException.TryDequeue(out var item))
                    {
                        UploadExceptionToAPM(item.Exception, item.Subname, item.AuxiliaryInfo);
                    }
                }
            });
        }

        static void AddExceptionQueue(Exception ex, string subname, string auxiliaryInfo = "")
        {
            if (!_isQueueFull)
            {
                // Count is a snapshot, so concurrent callers can push the queue slightly past 500
                // before one of them sees the limit.
                if (_queueException.Count < _maxExceptionCount)
                {
                    _queueException.Enqueue(new ExceptionInformation
                    {
                        AuxiliaryInfo = auxiliaryInfo,
                        Exception = ex,
                        Subname = subname
                    });
                }
                else if (!_isQueueFull)
                {
                    // The first caller to see the queue full sets the flag and reports the
                    // overflow once, both locally and as a business error; the exception that hit
                    // the limit is itself dropped.
                    _isQueueFull = true;
                    LogHelper.Quote.LogInfo($"AddExceptionQueue : ExceptionQueue Full");
                    APMQuoteBusiness.APMBusinessError("APMExceptionQueueFull", "APMUploadException","异常上报消息队列堆积");
                }
            }
        }
        
        /// <summary>
        /// 异常上报接口, 添加本地log记录功能
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="subname"></param>
        /// <param name="auxiliaryInfo"></param>
        public static void AddQuoteExceptionAndLocal(Exception ex, string subname, string auxiliaryInfo = "")
        {
            // A null exception is ignored: nothing is logged locally and nothing is queued.
            if (ex != null)
            {
                if (string.IsNullOrEmpty(auxiliaryInfo))
                {
                    LogHelper.Quote.LogFatal($"fullCallstack:{ex}");
                }
                else
                {
                    LogHelper.Quote.LogFatal($"Auxiliary ErrorInfo:{auxiliaryInfo} \r\n fullCallstack:{ex}");
                }
                // The local log is written synchronously, while the APM upload happens later on
                // the background loop and can still be skipped by the queue limit, the
                // KeyNotFoundException filter or the dedup set.
                AddExceptionQueue(ex, subname, auxiliaryInfo);
            }
        }
        /// <summary>
        /// Works the same as AddQuoteExceptionAndLocal, except that the fatal entry goes to the
        /// trade log.
        /// </summary>
        public static void AddTradeExceptionAndLocal(Exception ex, string subname, string auxiliaryInfo = "")
        {
            if (ex != null)
            {
                if (string.IsNullOrEmpty(auxiliaryInfo))
                {
                    LogHelper.Trade.LogFatal($"fullCallstack:{ex}");
                }
                else
                {
                    LogHelper.Trade.LogFatal($"Auxiliary ErrorInfo:{auxiliaryInfo} \r\n fullCallstack:{ex}");
                }
                AddExceptionQueue(ex, subname, auxiliaryInfo);
            }
        }

        
        /// <summary>
        /// Uploads immediately on the caller's thread with the caller's business name, bypassing
        /// the queue, the KeyNotFoundException filter and the dedup set.
        /// </summary>
        public static void AddUnhandledException(string business, string subname, Exception ex)
        {
            AddException(business, subname, ex, "");
        }
        
        private static void UploadExceptionToAPM(Exception ex, string subname, string auxiliaryInfo = "")
        {
            // KeyNotFoundException is never uploaded on the queued path, although the Add*AndLocal
            // methods have already written it to the local log.
            if (ex != null && ex is not System.Collections.Generic.KeyNotFoundException)
            {
                var exceptionMessage = ex.ToString();
                // Dedup key: a 500-character ToString text keeps only characters 0 to 189, so two
                // exceptions that match across that span count as one.
                var curErrStr = exceptionMessage.Length > 190? exceptionMessage.Substring(0, 190) : exceptionMessage;
                // TryAdd returns false for a prefix already seen, so repeats are dropped silently.
                if (_errors.TryAdd(curErrStr, 0))
                {
                    AddException("Exception", subname, ex, auxiliaryInfo);
                }
            }
        }
        #region apm
        private static void AddException(string business, string subname, Exception exception, string auxiliaryInfo = "")
        {
            if (exception == null) return;
            try
            {
                JsonObject jObject = new JsonObject();
                jObject.Add("LogTime", $"{DateTime.Now}");
                jObject.Add("Message", exception.Message);
                jObject.Add("Type", exception.GetType().ToString());
                jObject.Add("Source", exception.Source);
                jObject.Add("AuxiliaryInfo", auxiliaryInfo);
                var exceptionMessage = exception.ToString();
                // This is the same 190-character head as the dedup key, sent as CallstackHead
                // alongside the full text.
                var curErrStr = exceptionMessage.Length > 190? exceptionMessage.Substring(0, 190) : exceptionMessage;
                jObject.Add("CallstackHead", curErrStr);
                jObject.Add("ToString", exceptionMessage);
                if (exception.InnerException != null)
                {
                    jObject.Add("InnerException", exception.InnerException.ToString());
                }
                var keyStack = GetKeyStack(exception);
                // The feature hash is the lower-case MD5 of the first ToString line, which holds
                // the type and message. Reports sharing that line therefore group together
                // whatever their stacks.
                var featureMd5 = Md5Helper.GetMD5String(keyStack).ToLower();
                jObject.Add("KeyCallstacka", keyStack);
                jObject.Add("featureMd5a", featureMd5);
                jObject.Add("ProductVersion", ApplicationHelper.GetExeVersion());
                var extData = jObject.ToJsonString();

                APMImport.AddApmLog("pc-exception", "apm_exception", business, subname, "", extData);
            }
            catch (Exception apmEx)
            {
                LogHelper.Quote.LogFatal($"{apmEx}");
            }
        }
        #endregion
        #region 记录其他错误信息给APM
        public static void AddErrorLog(string business, string subName, string errorCode = "", params string[] msgs)
        {
            var jsonObject = new JsonObject();
            jsonObject.Add("LogTime", $"{DateTime.Now}");
            // Only the first four messages are kept, under the keys msg, msg1, msg2 and msg3. With
            // six messages, i reaches 3 after msg3 is added and the loop breaks, so msgs[4] and
            // msgs[5] are not sent.
            for (int i = 0; i < msgs.Length; i++)
            {
                var key = (i == 0) ? "msg" : $"msg{i}";
                jsonObject.Add(key, msgs[i]);
                if (i >= 3)
                {
                    break;
                }
            }

            var data = jsonObject.ToJsonString();
            // The caller's errorCode is part of AddApmLog's throttle key, so each code is
            // rate-limited separately.
            APMImport.AddApmLog("pc-bussiness", "apm_error", business, subName, errorCode, data);
        }

        #endregion

        private static string GetKeyStack(Exception ex)
        {
            // Where the platform newline is \r\n, the returned first line keeps a trailing '\r',
            // and that character also goes into the MD5.
            var messageStackTrace = ex.ToString()?.Split('\n');
            if (messageStackTrace != null && messageStackTrace.Length != 0)
            {
                return messageStackTrace[0];
            }
            return null;
        }
    }
}
