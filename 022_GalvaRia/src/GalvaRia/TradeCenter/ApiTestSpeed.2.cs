/*
 * Measures how long each configured trade API address of a counter takes to connect. Start tries
 * the addresses one at a time on the calling thread. For each, it connects a disposable
 * TradeCaller and blocks on a shared monitor until OnConnected pulses it or five seconds pass.
 * StartAsync instead connects up to ten addresses at once, polls for the first address reported as
 * connected, disposes every caller and returns the matching ApiInfo. Stop sets a flag that Start
 * checks before each address.
 */
namespace GalvaRia.TradeCenter;

using System.Linq;
using System.Threading;
using GalvaRia.Model;

/// <summary>
/// API连接速度测试
/// </summary>
public class ApiTestSpeed
{
    private Counter Counter;
    /// <summary>
    /// Stop sets this and Start clears it. Start checks it only between addresses, so a wait
    /// already in progress runs until it ends.
    /// </summary>
    private bool IsCancel;
    /// <summary>
    /// Monitor shared by Start and OnConnected: Start holds it while connecting and waiting, and
    /// OnConnected pulses it.
    /// </summary>
    private readonly object _sync = new();
    private List<TradeCaller> TradeCallerList = new List<TradeCaller>();
    /// <summary>
    /// The first address reported by any caller during StartAsync; empty means none has connected
    /// yet.
    /// </summary>
    private string ConnectedTradeIP = String.Empty;


    /// <summary>
    /// API连接测试构造函数
    /// </summary>
    /// <param name="counter">交易通道</param>
    public ApiTestSpeed(Counter counter)
    {
        Counter = counter;
    }

    /// <summary>
    /// The arguments are the ApiID, the elapsed milliseconds (or -1 on timeout or failure), and
    /// whether this was the last address in the list.
    /// </summary>
    public event Action<int,int,bool>? ConnectResult;

    /// <summary>
    /// 开始测试
    /// </summary>
    public void Start()
    {
        IsCancel = false;

        if (Counter?.ApiInfos is null || Counter.ApiInfos.Count == 0)
        {
            return;
        }

        foreach (var api in Counter.ApiInfos)
        {
            if (IsCancel) return;

            // True only when the first entry with this ApiID sits at the final index; with three
            // entries, only the one at index 2.
            bool isLastOne = Counter.ApiInfos.FindIndex(c => c.ApiID == api.ApiID) == Counter.ApiInfos.Count - 1;

            try
            {

                using var tradecaller = new TradeCaller();
                tradecaller.Load(Counter.CounterType);
                tradecaller.OnConnected += this.OnConnected;
                tradecaller.AdapterCfg = new TradeAdapterCfg()
                {
                    Address = api.TradeIP,
                    AuthFile = Counter.AuthFile
                };
                //4.0版本添加TradeAdapterCfgEx，后续版本可直接创建实例将设置赋值
                if (Counter.Extension != null)
                {
                    tradecaller.AdapterCfg.TradeAdapterCfgEx = GenCounterParms(Counter.Extension);
                }

                // The lock is taken before Connect so a fast connected callback cannot pulse
                // before Wait starts. Wait releases the lock while waiting, which lets OnConnected
                // enter.
                lock (_sync)
                {
                    long startTick = DateTime.Now.Ticks;
                    tradecaller.Connect();

                    if (!Monitor.Wait(_sync, 5000)) // 超时
                    {
                        this.ConnectResult?.Invoke(api.ApiID, -1, isLastOne);
                        continue; // 超时继续测试下一个
                    }

                    // Ticks are 100 ns each, so dividing by 10000 gives milliseconds: a difference
                    // of 1,250,000 ticks reports 125.
                    int time = (int)(DateTime.Now.Ticks - startTick) / 10000;
                    this.ConnectResult?.Invoke(api.ApiID, time, isLastOne);
                }
                //轮训若发送本次连接成功则,释放连接资源
                tradecaller.OnConnected -= this.OnConnected;

            }
            catch // 有些可能连接不了
            {
                // An exception from loading, configuring or connecting reports -1 for this
                // address, and the loop moves on.
                this.ConnectResult?.Invoke(api.ApiID, -1, isLastOne);
            }
        }
    }

    private void OnConnected(BrokerAccount brokerAccount, string address)
    {
        lock (_sync)
        {
            // Pulse requires owning the monitor, hence the lock; it wakes Start's Wait.
            Monitor.Pulse(_sync);
        }
    }

    /// <summary>
    /// 异步开始测试速度
    /// </summary>
    public ApiInfo StartAsync()
    {
        this.TradeCallerList = new List<TradeCaller>();
        this.ConnectedTradeIP = string.Empty;

        try
        {
        // Only the first ten addresses are tried.
        foreach (var item in this.Counter.ApiInfos.Take(10))
        {
            TradeCaller tradeCaller = new TradeCaller();
            this.TradeCallerList.Add(tradeCaller);

            tradeCaller.Load(this.Counter.CounterType);
            tradeCaller.OnConnected += OnConnectedHander;
            tradeCaller.AdapterCfg = new TradeAdapterCfg()
            {
                Address = item.TradeIP,
                AuthFile = this.Counter.AuthFile
            };
            if (Counter.Extension != null)
            {
                tradeCaller.AdapterCfg.TradeAdapterCfgEx = GenCounterParms(Counter.Extension);
            }


            tradeCaller.Connect();
        }

        var time = 0;
        // 240 polls of 20 ms give the roughly 4.8 second limit; the loop ends early once
        // OnConnectedHander records an address.
        while (string.IsNullOrEmpty(ConnectedTradeIP) && time < 240) // 等待4.8S
        {
            time++;
            Thread.Sleep(20);
        }

        }
        finally
        {
        // 释放资源
        foreach (var item in this.TradeCallerList)
        {
            // Runs even if loading or connecting one caller throws, disposing every caller added
            // so far.
            item.Dispose();
        }
        }

        // 返回最快地址的
        if (string.IsNullOrEmpty(ConnectedTradeIP) || this.Counter.ApiInfos.Find(this.FindApi) == null)
        {
            // If nothing connected in time, or the address matches no entry, the first entry is
            // returned.
            return this.Counter.ApiInfos[0];
        }

        return this.Counter.ApiInfos.Find((c) =>
        {
            return c.TradeIP.Equals(ConnectedTradeIP);
        })!;
    }


    private TradeAdapterCfgEx GenCounterParms(CounterEx counterEx)
    {
        return new TradeAdapterCfgEx()
        {
            SafeMode = counterEx.SafeMode,
            CommunicatePwd = counterEx.Password,
        };
    }

    private void OnConnectedHander(BrokerAccount bizAccount, string address)
    {
        // Only the first reported address is kept, so the earliest caller to connect wins.
        if (string.IsNullOrEmpty(ConnectedTradeIP)) ConnectedTradeIP = address;
    }

    /// <summary>
    /// 取消
    /// </summary>
    public void Stop()
    {
        IsCancel = true;
    }

    /// <summary>
    /// 查找api
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    private bool FindApi(ApiInfo item)
    {
        return item.TradeIP.Equals(ConnectedTradeIP);
    }
}
