/*
 * Measures how quickly a counter's trade gateway addresses accept a connection, or picks whichever
 * one answers first. Start goes through the counter's API entries one at a time. For each entry it
 * connects a fresh TradeCaller and blocks on a monitor until the connected callback pulses it or
 * five seconds pass. It then reports the elapsed milliseconds, or -1, through ConnectResult.
 * StartAsync instead connects up to ten entries at once and returns the entry whose address
 * reports a connection first. Stop affects only Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter
{
    public class ApiTestSpeed
    {
        /// <summary>
        /// Arguments are the API id, the connect time in milliseconds (or -1 on timeout or
        /// exception), and whether the entry is the last one in the list.
        /// </summary>
        public event Action<int, int, bool>? ConnectResult;
        /// <summary>
        /// Shared by Start and Adapter_OnConnected, so the wait in Start and the pulse from the
        /// connected callback use the same monitor.
        /// </summary>
        private readonly object objLock = new object();
        private Counter _counter;
        private List<TradeCaller> tradeCallers = new List<TradeCaller>();

        /// <summary>
        /// Holds the first address reported as connected during StartAsync; it is reset to empty
        /// each time StartAsync begins.
        /// </summary>
        private string ip = string.Empty;
        public ApiTestSpeed(Counter counter)
        {
            _counter = counter;
        }

        private bool isStop = false;
        public void Start()
        {
            isStop = false;

            if (_counter == null || _counter.ApiInfos == null || _counter.ApiInfos.Count == 0)
                return;

            foreach (var api in _counter.ApiInfos)
            {
                if (isStop)
                    return;
                var isLast = _counter.ApiInfos.FindIndex(x => x.ApiID == api.ApiID) == _counter.ApiInfos.Count - 1;
                try
                {
                    using (TradeCaller tradeCaller = new TradeCaller())
                    {
                        tradeCaller.Load(_counter.CounterType, null);
                        tradeCaller.OnConnected += Adapter_OnConnected;
                        tradeCaller.AdapterCfg = new TradeAdapterCfg()
                        {
                            Address = api.TradeIP,
                            AuthFile = _counter.AuthFile
                        };
                        if (_counter.Extension != null)
                            tradeCaller.AdapterCfg.TradeAdapterCfgEx = GetTradeAdapterCfgEx(_counter.Extension);

                        lock (objLock)
                        {
                            long ts = DateTime.Now.Ticks;
                            // Connect is called while the lock is held; Monitor.Wait then releases
                            // the lock so the callback on another thread can enter and pulse.
                            tradeCaller.Connect();

                            if (System.Threading.Monitor.Wait(objLock, 5000) == false)
                            {
                                ConnectResult?.Invoke(api.ApiID, -1, isLast);
                                // On timeout the loop moves to the next entry, and leaving the
                                // using block still disposes this caller.
                                continue;
                            }

                            // Ticks are 100 ns each, so dividing by 10000 gives milliseconds: a
                            // gap of 1,234,567 ticks reports 123.
                            int result = (int)(DateTime.Now.Ticks - ts) / 10000;
                            ConnectResult?.Invoke(api.ApiID, result, isLast);
                        }
                        tradeCaller.OnConnected -= Adapter_OnConnected;
                    }
                }
                catch
                {
                    ConnectResult?.Invoke(api.ApiID, -1, isLast);
                }
            }
        }

        private void Adapter_OnConnected(BrokerAccount account, string ip)
        {
            lock (objLock)
                System.Threading.Monitor.Pulse(objLock);
        }

        public ApiInfo StartAsync()
        {
            tradeCallers = new List<TradeCaller>();
            ip = string.Empty;

            try
            {
            // Only the first ten entries are tried, and all of them connect at the same time.
            foreach (var api in _counter.ApiInfos.Take(10))
            {
                var tradeCaller = new TradeCaller();
                tradeCallers.Add(tradeCaller);
                tradeCaller.Load(_counter.CounterType, null);
                tradeCaller.OnConnected += Adapter_OnConnected1;

                tradeCaller.AdapterCfg = new TradeAdapterCfg()
                {
                    Address = api.TradeIP,
                    AuthFile = _counter.AuthFile
                };
                if (_counter.Extension != null)
                    tradeCaller.AdapterCfg.TradeAdapterCfgEx = GetTradeAdapterCfgEx(_counter.Extension);

                tradeCaller.Connect();
            }
            
            int i = 0;
            // Polls every 20 ms up to 240 times, so the calling thread is blocked for at most
            // about 4.8 seconds waiting for the first connection.
            while (string.IsNullOrEmpty(ip) && i < 240)
            {
                i++;
                System.Threading.Thread.Sleep(20);
            }
            }
            finally
            {
            // Every caller, the winner included, is disposed whether the wait ended with a
            // connection, a timeout or an exception.
            foreach (var caller in tradeCallers)
                caller.Dispose();
            }

            // If nothing connects in time, or no entry's TradeIP equals the reported address, the
            // first entry is returned as the fallback.
            if (string.IsNullOrEmpty(ip))
                return _counter.ApiInfos[0];

            var apiInfo = _counter.ApiInfos.Find(o => o.TradeIP.Equals(ip));
            return apiInfo ?? _counter.ApiInfos[0];
        }

        private TradeAdapterCfgEx GetTradeAdapterCfgEx(CounterEx counterEx)
        {
            return new TradeAdapterCfgEx()
            {
                SafeMode = counterEx.SafeMode,
                CommunicatePwd = counterEx.Password,  
            };
        }

        /// <summary>
        /// Keeps only the first address reported; later connections from the other callers do not
        /// replace it.
        /// </summary>
        private void Adapter_OnConnected1(BrokerAccount account, string ip)
        {
            if (string.IsNullOrEmpty(this.ip))
                this.ip = ip;
        }

        /// <summary>
        /// Start checks this flag before each entry, so the attempt already in progress still
        /// finishes and reports.
        /// </summary>
        public void Stop()
        {
            this.isStop = true;
        }
    }
}
