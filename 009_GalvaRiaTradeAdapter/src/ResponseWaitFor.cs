/*
 * Pairs asynchronous responses with the threads that wait for them, using a string request ID as
 * the key. A producer either stores a complete result with AddWhole, or feeds pieces with StepAdd
 * and then calls ComplateStepAdd, which gathers them into a list and hands it to AddWhole. A
 * consumer calls WaitFor with the same ID and polls until the entry appears or the timeout passes,
 * removing it so each result is read once. Partial pieces are guarded by partLocker, completed
 * results by the reader-writer lock.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace GalvaRia.TradeAdapter
{
    public class ResponseWaitFor
    {
        //返回结果,根据请求的ID索引
        private readonly ConcurrentDictionary<string, ResultInfo> responseDict = new ConcurrentDictionary<string, ResultInfo>();

        //分步骤返回结果,根据ID索引，传入ID，后续会一直查找ID并合并结果到一起
        private readonly Dictionary<string, List<object>> stepResponseDict = new Dictionary<string, List<object>>();

        //读写锁
        private readonly ReaderWriterLockSlim responseLocker = new ReaderWriterLockSlim();

        private readonly object partLocker = new object();

        //是否使用读写器锁
        private bool _isUseReadWriterLock;

        public ResponseWaitFor()
        {
            _isUseReadWriterLock = true;
        }

        #region Step and Add
        /// <summary>
        /// 添加部分应答结果
        /// </summary>
        /// <param name="id">应答ID</param>
        /// <param name="value">应答结果，可以多次调用此接口，将多个响应数据添加到此ID下</param>
        /// <returns></returns>
        public bool StepAdd(string id, object value)
        {
            if (string.IsNullOrWhiteSpace(id) || value == null)
                return false;

            lock (partLocker)
            {
                // Pieces for one ID keep their arrival order, since each is appended to that ID's
                // list under the lock.
                if (stepResponseDict.ContainsKey(id))
                {
                    stepResponseDict[id].Add(value);
                }
                else
                {
                    List<object> thisStepResponse = new List<object>();
                    thisStepResponse.Add(value);
                    stepResponseDict.Add(id, thisStepResponse);
                }
            }
            return true;
        }

        /// <summary>
        /// 最后一步完成了好添加所有应答结果
        /// </summary>
        /// <typeparam name="T">应答结果类型</typeparam>
        /// <param name="id">应答ID</param>
        /// <param name="errorNo">应答结果</param>
        /// <param name="errorMsg">应答结果消息</param>
        public void ComplateStepAdd<T>(string id, int errorNo, string errorMsg)
        {
            List<object> thisStepResponse = null;
            lock (partLocker)
            {
                // The list is taken out under the lock, so later StepAdd calls for the same ID
                // start a fresh list rather than joining this result.
                if (stepResponseDict.ContainsKey(id))
                {
                    thisStepResponse = stepResponseDict[id];
                    stepResponseDict.Remove(id);
                }
            }

            // With no pieces the result is stored with null data; with pieces, each is cast to T,
            // which throws InvalidCastException if one is of another type.
            List<T> resultlist = null;

            if (thisStepResponse != null)
            {
                resultlist = thisStepResponse.Select(s => (T)s).ToList();
            }
            // AddWhole infers List<T> as its type here, so the waiter must call WaitFor<List<T>>
            // for the data to come through; any other type gets only the error number and message.
            AddWhole(id, errorNo, errorMsg, resultlist);
        }
        #endregion

        /// <summary>
        /// 添加应答结果
        /// </summary>
        /// <typeparam name="T">应答结果类型</typeparam>
        /// <param name="id">应答ID</param>
        /// <param name="errorNo">应答结果</param>
        /// <param name="errorMsg">应答结果消息</param>
        public bool AddWhole<T>(string id, int errorNo, string errorMsg, T value = default)
        {
            if (string.IsNullOrWhiteSpace(id))
                return false;

            if (_isUseReadWriterLock)
            {
                responseLocker.EnterWriteLock();
                try
                {
                    ResultInfo<T> lf_temp = new ResultInfo<T>(errorNo, errorMsg, default(T))
                    {
                        Data = value,
                    };

                    // A second result for the same ID replaces the first, so an earlier answer
                    // that no waiter has taken is lost.
                    if (!responseDict.ContainsKey(id))
                        responseDict.TryAdd(id, lf_temp);
                    else
                        responseDict[id] = lf_temp;

                    return true;
                }
                finally
                {
                    responseLocker.ExitWriteLock();
                }
            }
            else
            {
                ResultInfo<T> lf_temp = new ResultInfo<T>(errorNo, errorMsg, default(T))
                {
                    Data = value,
                };
                responseDict[id] = lf_temp;
                return true;
            }
        }

        /// <summary>
        /// 等待添加的应答结果
        /// </summary>
        /// <typeparam name="T">应答结果类型</typeparam>
        /// <param name="id">应答ID</param>
        /// <param name="timeout">超时时间,单位:毫秒</param>
        /// <returns>应答结果，如果超时返回默认类型，函数返回类型的构造函数的ErrorNo将为-2,并且ErrorMsg为： 交易等待应答超时</returns>
        public ResultInfo<T> WaitFor<T>(string id, int timeout = 5000, string functionName = "", bool ignoreTimeout = false)
        {
            if (string.IsNullOrWhiteSpace(id) || timeout <= 0)
                return new ResultInfo<T>(-1, "交易等待应答时参数错误", default(T));

            int waitMillisecond = 20;
            // The wait is split into 20 ms polls: a timeout of 5000 gives 250 checks, about 5 s,
            // while a timeout under 20 gives zero checks and goes straight to the timeout result.
            for (var i = 0; i < timeout / waitMillisecond; i++)
            {
                if (_isUseReadWriterLock)
                {
                    responseLocker.EnterUpgradeableReadLock();
                    try
                    {
                        if (!responseDict.ContainsKey(id))
                        {
                            // Not here yet: the sleep comes below, once the lock is released, so
                            // other waiters and the writers are not held back for the 20 ms.
                        }
                        else
                        {
                            var ret = responseDict[id];
                            try
                            {
                                // ReaderWriterLockSlim allows upgrading from the upgradeable read
                                // lock to the write lock, and only one thread can hold the
                                // upgradeable lock at a time, so two waiters on the same ID cannot
                                // both take the entry.
                                responseLocker.EnterWriteLock();
                                _ = responseDict.TryRemove(id, out _);
                            }
                            finally
                            {
                                responseLocker.ExitWriteLock();
                            }

                            // If the stored entry was added with another type, the data is dropped
                            // and only ErrorNo and ErrorMsg are passed on.
                            return (ret as ResultInfo<T>) ?? new ResultInfo<T>(ret.ErrorNo, ret.ErrorMsg, default(T));
                        }
                    }
                    finally
                    {
                        responseLocker.ExitUpgradeableReadLock();
                    }
                    Thread.Sleep(waitMillisecond);
                }
                else
                {
                    if (!responseDict.ContainsKey(id))
                    {
                        //没获取到就继续获取
                        Thread.Sleep(waitMillisecond);
                        continue;
                    }
                    else
                    {
                        var ret = responseDict[id];
                        _ = responseDict.TryRemove(id, out _);

                        return (ret as ResultInfo<T>) ?? new ResultInfo<T>(ret.ErrorNo, ret.ErrorMsg, default(T));
                    }
                }
            }

            if (!string.IsNullOrEmpty(functionName))
            {
                AdapterLogger.Warn("WaitFor Timeout:" + functionName);//仅警告即可，不影响其他程序继续执行
            }

            // With ignoreTimeout a missing answer is reported as success, code 0 with default
            // data, so the caller cannot tell it apart from a real empty reply.
            if(ignoreTimeout)
                return new ResultInfo<T>(0, "OK", default(T));
            return new ResultInfo<T>(-2, "交易等待应答超时", default(T));
        }

        /// <summary>
        /// 清除交易未完成时
        /// </summary>
        public void Clear()
        {
            // Both dictionaries are emptied, discarding partial pieces and results no waiter has
            // taken yet; waiters still polling run on to their timeout unless the result is added
            // again.
            lock (partLocker)
            {
                if (stepResponseDict.Count > 0)
                {
                    stepResponseDict.Clear();
                }
                if (responseDict.Count > 0)
                {
                    responseDict.Clear();
                }
            }
        }
    }
}
