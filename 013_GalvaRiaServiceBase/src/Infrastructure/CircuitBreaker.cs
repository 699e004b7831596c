/*
 * Counts recent failures and trips when the newest errorCount of them fall within errorTime
 * milliseconds, then blocks execution until recoveryTime milliseconds have passed since tripping.
 * Callers report each failure through SetErrorCount and check IsAllowExecute before running. Both
 * take the same lock. The getter is the only place the breaker resets, clearing the recorded
 * failures once the recovery time has elapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace GalvaRia.ServiceBase.Infrastructure;

/// <summary>
/// 熔断器
/// </summary>
public class CircuitBreaker
{
    /// <summary>间隔时间</summary>
    private int _errorTime;
    /// <summary>错误数</summary>
    private int _errorCount;
    /// <summary>恢复时间</summary>
    private int _recoveryTime;
    /// <summary>是否熔断</summary>
    private bool _isFused =false;

    /// <summary> 是否允许回调的标志位 </summary>
    public bool IsAllowExecute
    {
        get
        {
            lock (_lockTrader)
            {
                if (_isFused)
                {
                    // Reading the property has a side effect: the first read after recovery closes
                    // the breaker and discards the failure history, so earlier errors cannot trip
                    // it again straight away.
                    if ((DateTime.Now - _lastFusingTime).TotalMilliseconds > _recoveryTime)
                    {
                        _errorDateTimes.Clear();
                        _isFused = false;
                        return true;
                    }
                    return false;
                }
                return true;
            }
        }
    }

    /// <summary> 上次熔断时间 </summary>
    private DateTime _lastFusingTime = DateTime.Now;

    /// <summary>
    /// 判断熔断的列表
    /// </summary>
    private List<DateTime> _errorDateTimes = new List<DateTime>();

    /// <summary>
    /// 熔断器锁
    /// </summary>
    private readonly object _lockTrader = new object();


    /// <summary>
    /// 熔断器
    /// </summary>
    /// <param name="errorTime">间隔（单位：ms）超过这个时间则归零重新统计</param>
    /// <param name="errorCount">错误数</param>
    /// <param name="recoveryTime">恢复时间 单位：ms</param>
    public CircuitBreaker(int errorTime=1000, int errorCount= 3, int recoveryTime = 3000)
    {
        _errorTime = errorTime;
        _errorCount = errorCount;
        _recoveryTime = recoveryTime;
    }

    /// <summary>
    /// 记录失败回调调用次数。
    /// </summary>
    public void SetErrorCount()
    {
        lock (_lockTrader)
        {
            _errorDateTimes.Add(DateTime.Now);
            if (!_isFused && IsMetFuseCondition()) // 已经是熔断状态就不进行重复熔断
            {
                _isFused = true;
                _lastFusingTime = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// 判断是否满足熔断条件
    /// </summary>
    /// <returns>是否熔断</returns>
    private bool IsMetFuseCondition()
    {
        if (this._errorDateTimes.Count >= this._errorCount)
        {
            // Only the newest _errorCount timestamps are compared. With the defaults, errors at 0,
            // 400 and 900 ms span 900 ms, which is under 1000, so the breaker trips. Errors at 0,
            // 600 and 1200 ms span 1200 ms and do not trip it.
            var enumSkipList = this._errorDateTimes.Skip(Math.Max(0, this._errorDateTimes.Count - this._errorCount));
            return ((enumSkipList.Last() - enumSkipList.First()).TotalMilliseconds < this._errorTime);
        }
        else
        {
            return false;
        }
    }
}
