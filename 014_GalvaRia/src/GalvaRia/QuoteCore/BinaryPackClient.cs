/*
 * Keeps one TCP connection to a quote server and moves binary packs over it in both directions.
 * ConnectServerAsync opens the socket and starts a long-running receive task. That task reads a
 * fixed-length head, reads the body whose length the head gives, and raises DataPackReceived for
 * each pack. SendPackAsync writes a pack synchronously on whatever client is current. If it is
 * called before a connection exists, it returns timestamps and sends nothing. Connection state is
 * shared under _lock, and every close path goes through checkconnclose, which raises Disconnected
 * once per connection.
 */
using System.Net;
using System.Net.Sockets;
using App.Interop;

namespace GalvaRia.QuoteCore;

/// <summary>
/// An instance holds at most one live TcpClient at a time, while TcpConnector and the timeouts are
/// static and shared by every instance.
/// </summary>
public class BinaryPackClient
{
    #region 公开事件
    /// <summary>
    /// 断开连接事件
    /// </summary>
    /// <param name="pack">断开连接的Pack对象</param>
    public delegate void DisconnectedEventHandler(BinaryPackClient pack);
    /// <summary>
    /// Pack接收事件
    /// </summary>
    /// <param name="e">接收数据包的事件参数</param>
    public delegate void PackReceivedEventHandler(PackReceivedEventArgs e);

    /// <summary>
    /// 断开连接事件
    /// </summary>
    public event DisconnectedEventHandler? Disconnected;

    /// <summary>
    /// Pack接收事件
    /// </summary>
    public event PackReceivedEventHandler? DataPackReceived;
    #endregion

    #region 公开静态属性
    /// <summary>
    /// 可选的 TCP 建连实现。
    /// 为 null（默认）时使用 System.Net.Sockets.TcpClient。
    /// 设置后所有 BinaryPackClient 实例都会走该委托。
    /// </summary>
    public static Func<string, int, int, Task<System.Net.Sockets.TcpClient>>? TcpConnector { get; set; }

    /// <summary>
    /// 连接超时时间（毫秒），默认5秒
    /// </summary>
    public static int ConnectTimeout { get; set; } = 5000;

    /// <summary>
    /// 发送超时时间（毫秒），默认3秒
    /// </summary>
    public static int SendTimeout { get; set; } = 3000;

    /// <summary>
    /// 接收超时时间（毫秒），默认2秒
    /// </summary>
    public static int ReceiveTimeout { get; set; } = 2000;

    /// <summary>
    /// 响应超时时间（毫秒），默认3秒
    /// </summary>
    public static int ResponseTimeout { get; set; } = 3000;
    #endregion

    #region 属性
    /// <summary>
    /// 连接进行中标志
    /// </summary>
    private bool _forceDisconnect = false;

    /// <summary>
    /// 断开事件已触发标志
    /// </summary>
    private bool _disconnectNotified = false;

    /// <summary>
    /// 异步处理阈值（字节数），接收Pack数据超过该值才使用异步方式调用事件，默认2048字节
    /// </summary>
    public int AsyncLimitSize { get; set; } = 2048;

    /// <summary>
    /// TCP客户端连接
    /// </summary>
    public TcpClient? tcp_client { get; private set; } = null;

    /// <summary>
    /// 当前是否已连接到服务器（线程安全）
    /// </summary>
    public bool IsConnected
    {
        // Connected reports the socket state as of its last I/O, so a silently dropped peer can
        // still read as connected until a read or write fails.
        get
        {
            lock (_lock)
            {
                try
                {
                    if (tcp_client == null) return false;
                    return tcp_client.Connected;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// 连接断开处理标记
    /// </summary>
    private bool _connectionClosed = false;

    /// <summary>
    /// 线程安全锁，保护连接状态和TcpClient对象的并发访问
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// 当前连接的远程端点信息
    /// </summary>
    public IPEndPoint? CurrentEndPoint { get; private set; } = null;

    /// <summary>
    /// 后台接收任务
    /// </summary>
    internal Task? ReceiveTask { get; private set; } = null;

    /// <summary>
    /// 连接日志限频间隔
    /// </summary>
    private static readonly TimeSpan ConnectionLogInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// 连接日志限频锁
    /// </summary>
    private static readonly object connectionLogLock = new object();

    /// <summary>
    /// 上一次输出连接日志的时间
    /// </summary>
    private static DateTime lastConnectionLogTime = DateTime.MinValue;

    /// <summary>
    /// 上一次输出的连接日志
    /// </summary>
    private static string lastConnectionLog = string.Empty;

    /// <summary>
    /// 间隔内连接日志的次数
    /// </summary>
    private static int suppressedConnectionLogs;
    #endregion

    #region 公共方法
    /// <summary>
    /// 连接指定服务器 <paramref name="host"/> 服务器Ip地址
    /// <paramref name="port"/> 服务器端口
    /// </summary>
    /// <param name="host"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    public async Task ConnectServerAsync(string host, int port)
    {
        bool hadClient;

        lock (_lock)
        {
            // Returns at once, without waiting, if a connect is already running or the socket is
            // connected. The nested IsConnected lock is allowed because Monitor locks are
            // reentrant.
            if (_forceDisconnect || IsConnected)
            {
                return;
            }

            // 保证只有一个连接线程
            _forceDisconnect = true;

            // Records whether an earlier client exists, so the failure paths know there is a
            // leftover connection to tear down.
            hadClient = tcp_client != null;
        }

        TcpClient? newClient = null;

        try
        {
            try
            {
                // 尝试连接服务器
                newClient = await CreateAndConnectTcpClientAsync(host, port, ConnectTimeout);

                // An injected connector may hand back null or an unconnected client, and both fall
                // to the else branch.
                if (newClient != null && newClient.Connected)
                {
                    // 5 * 1024 * 1024 = 5,242,880 bytes. SendTimeout bounds the synchronous Write
                    // in SendPackAsync.
                    newClient.ReceiveBufferSize = 5 * 1024 * 1024;
                    newClient.SendTimeout = SendTimeout;

                    // 设置当前服务器地址和端口
                    CurrentEndPoint = new IPEndPoint(IPAddress.Parse(host), port);

                    // 启动接收线程
                    lock (_lock)
                    {
                        // The client and the flags are swapped under one lock so checkconnclose
                        // never sees a new client with the old closed/notified flags. Resetting
                        // _disconnectNotified lets this connection announce its own disconnect.
                        tcp_client = newClient;
                        _connectionClosed = false;
                        _disconnectNotified = false;
                        ReceiveTask = StartReceiveLoop(newClient);
                        // Cleared so the catch below cannot dispose a client the receive task now
                        // uses.
                        newClient = null; // Task 已接管
                    }

                    ProtocolLog.WriteInfo($"连接服务器 {host}:{port} 成功");
                }
                else
                {
                    newClient?.Dispose();

                    // 清理残留连接资源
                    if (hadClient)
                    {
                        // force skips the _connectionClosed check but not _disconnectNotified, so
                        // a client whose disconnect was already announced is not closed or
                        // announced twice.
                        suspend_disconnect(false);
                        ForceDisconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // 释放残留的未完成连接
                newClient?.Dispose();

                bool needClose;
                lock (_lock)
                {
                    // Rechecked under the lock because tcp_client may have been set before the
                    // exception was thrown.
                    needClose = hadClient || tcp_client != null;
                }

                if (needClose)
                {
                    suspend_disconnect(false);
                    ForceDisconnect();
                }

                ProtocolLog.WriteError($"连接服务器 {host}:{port} 时发生异常: {ex}");
            }
        }
        finally
        {
            // Runs on every exit, including exceptions, so a later call can try to connect again.
            suspend_disconnect(false);
        }

        return;
    }

    /// <summary>
    /// 设置连接进行中标志
    /// </summary>
    /// <param name="suspend"></param>
    private void suspend_disconnect(bool suspend)
    {
        lock(_lock)
        {
            _forceDisconnect = suspend;
        }
    }
    #endregion

    #region 内部私有方法
    /// <summary>
    /// 创建TCP客户端并根据IP地址族自动匹配IPv4/IPv6
    /// </summary>
    /// <param name="host">服务器IP地址字符串</param>
    /// <param name="port">服务器端口</param>
    /// <param name="timeoutMs">连接超时时间（毫秒）</param>
    /// <returns>已连接的TcpClient实例</returns>
    private async Task<TcpClient?> CreateAndConnectTcpClientAsync(string host, int port, int timeoutMs)
    {
        // 注入点优先生效
        var injected = TcpConnector;
        // An injected connector takes precedence. It receives timeoutMs and must enforce it
        // itself, and its exceptions propagate unchanged.
        if (injected != null)
        {
            return await injected(host, port, timeoutMs).ConfigureAwait(false);
        }

        // 根据IP地址类型选择TCP客户端
        var tcpClient = IPAddress.Parse(host).AddressFamily == AddressFamily.InterNetworkV6
            ? new TcpClient(AddressFamily.InterNetworkV6)
            : new TcpClient();

        // 连接超时控制
        using var connectCts = new CancellationTokenSource(timeoutMs);

        try
        {
            // When the token fires after timeoutMs, ConnectAsync throws
            // OperationCanceledException. The filter below turns only that case into
            // TimeoutException.
            await tcpClient.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
            return tcpClient;
        }
        catch (OperationCanceledException) when (connectCts.IsCancellationRequested)
        {
            // The client is disposed before throwing, so callers never receive a half-open socket.
            tcpClient.Dispose();
            ProtocolLog.WriteError($"连接服务器 {host}:{port} 超时 (>{timeoutMs}ms)");
            throw new TimeoutException($"连接服务器 {host}:{port} 超时 (>{timeoutMs}ms)");
        }
        catch (Exception ex)
        {
            tcpClient.Dispose();
            LogConnectFailure(host, port, ex);
            throw;
        }
    }

    /// <summary>记录 TCP 连接失败的根因诊断（SocketErrorCode 数值与名称）。</summary>
    private static void LogConnectFailure(string host, int port, Exception ex)
    {
        // For example, a refused connection is logged with both the numeric SocketErrorCode and
        // its enum name.
        if (ex is System.Net.Sockets.SocketException se)
        {
            ProtocolLog.WriteError($"连接服务器 {host}:{port} 失败: SocketException {(int)se.SocketErrorCode}({se.SocketErrorCode}) — {se.Message}");
        }
        else
        {
            ProtocolLog.WriteError($"连接服务器 {host}:{port} 失败: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// 强制断开连接
    /// </summary>
    public void ForceDisconnect()
    {
        // force=true closes even when _connectionClosed is already set. Disconnect below does not.
        checkconnclose(true);
    }

    /// <summary>
    /// 断开连接
    /// </summary>
    public void Disconnect()
    {
        checkconnclose(false);
    }

    /// <summary>
    /// 检查连接并关闭
    /// </summary>
    /// <param name="force">是否强制关闭</param>
    private void checkconnclose(bool force)
    {
        checkconnclose(force, null);
    }

    /// <summary>
    /// 关闭接收线程或发送方持有的连接
    /// </summary>
    /// <param name="receiveClient">调用方持有的TCP连接引用</param>
    private void checkconnclose(TcpClient? receiveClient)
    {
        checkconnclose(false, receiveClient);
    }

    /// <summary>
    /// 检查连接并关闭（跳过已被替换的连接的断开通知）
    /// </summary>
    /// <param name="force">是否强制关闭</param>
    /// <param name="receiveClient">调用方持有的TCP连接引用，为null时关闭当前连接</param>
    private void checkconnclose(bool force, TcpClient? receiveClient)
    {
        TcpClient? client;
        bool notify;

        lock (_lock)
        {
            // A caller holding a client that is no longer current, for example an old receive loop
            // after a reconnect, closes only that socket and raises no event.
            if (receiveClient != null && !ReferenceEquals(tcp_client, receiveClient))
            {
                // 已被替换的旧连接：只关闭，不通知
                client = receiveClient;
                notify = false;
            }
            else
            {
                // This guard keeps Disconnected to one call per connection until
                // ConnectServerAsync resets the flags.
                if (_disconnectNotified || (!force && _connectionClosed))
                {
                    return;
                }

                _connectionClosed = true;
                client = tcp_client;
                // Detached under the lock so IsConnected turns false and SendPackAsync no longer
                // picks this client.
                tcp_client = null;
                ReceiveTask = null;
                _disconnectNotified = true;
                notify = true;
            }
        }

        try
        {
            // Close runs outside the lock. The receive loop's own later checkconnclose(client)
            // then sees tcp_client no longer matching and takes the close-only branch.
            client?.Close();
        }
        catch (Exception ex)
        {
            ProtocolLog.WriteError($"关闭连接时发生异常：{ex.GetType().Name} - {ex.Message}");
        }

        if (notify)
        {
            // Handler exceptions are logged and not rethrown, so a failing subscriber cannot break
            // the close path.
            try { Disconnected?.Invoke(this); }
            catch (Exception ex) { ProtocolLog.WriteError($"Disconnected 事件回调异常：{ex.GetType().Name} - {ex.Message}"); }
        }
    }
    #endregion

    #region 接收处理
    /// <summary>
    /// 启动后台接收任务
    /// </summary>
    /// <param name="client">当前连接的 TcpClient 实例</param>
    /// <returns>接收任务</returns>
    private Task StartReceiveLoop(TcpClient? client)
    {
        // LongRunning asks for a dedicated thread, because the loop blocks on synchronous reads
        // for the life of the connection.
        return Task.Factory.StartNew(() => ReceiveHandleStuff(client), TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// 从 NetworkStream 精准读取固定长度的数据
    /// 由于 TCP 是流式协议，一次 Read 调用不保证返回所有请求的字节
    /// 此方法循环读取直到获得指定数量的字节或连接断开
    /// </summary>
    private int March(NetworkStream stream, byte[] buffer, int start, int size)
    {
        // Loops until size bytes arrive. If the peer closes partway, it returns 0 and the partial
        // data is dropped.
        int got = 0;
        while (got != size)
        {
            int n = stream.Read(buffer, start + got, size - got);
            if (n == 0)
            {
                // 连接已断开
                return 0;
            }
            got += n;
        }

        return got;
    }

    /// <summary>
    /// Span 重载：从 NetworkStream 精准读取 buffer.Length 长度的数据到 buffer 中。
    /// 多次读取直到塞满 buffer 或对端关闭。
    /// </summary>
    private int March(NetworkStream stream, Span<byte> buffer)
    {
        int got = 0;
        // An empty span also returns 0, which callers treat as closed. The body read is reached
        // only with bodyLength > 0.
        while (got < buffer.Length)
        {
            int n = stream.Read(buffer[got..]);
            if (n == 0)
            {
                return 0;
            }
            got += n;
        }
        return got;
    }

    /// <summary>
    /// Bound to the client it was started with, not to tcp_client, so after a reconnect an old loop
    /// closes only its own socket.
    /// </summary>
    private void ReceiveHandleStuff(TcpClient? client)
    {
        NetworkStream? networkStream = null;
        // 头部读取缓冲区
        Span<byte> headBuffer = stackalloc byte[BinaryPack.GarvitiaHeadLength];

        try
        {
            // 连接未建立→直接结束
            if (client == null || !client.Connected)
            {
                RecordThrottledConnectionLog("ReceiveHandle 连接未建立，直接退出");
                checkconnclose(client);
                return;
            }

            networkStream = client.GetStream();

            while (true)
            {
                int n = March(networkStream, headBuffer);
                // Taken right after the head arrives and before the body is read, so ReceivedTime
                // excludes the body transfer.
                DateTime receiveTime = DateTime.Now;
                if (n == 0)
                {
                    RecordThrottledConnectionLog("ReceiveHandle 读取返回 0（对端优雅关闭）");
                    checkconnclose(client);
                    return;
                }

                // 从头部读取包体长度并据此分配接收缓冲区
                int bodyLength = BinaryPack.ParseBodyLength(headBuffer);
                // A zero or negative length from the head ends the loop and closes the connection,
                // since the stream cannot be resynchronised.
                if (bodyLength <= 0)
                {
                    RecordThrottledConnectionLog("ReceiveHandle 无效的包体长度");
                    checkconnclose(client);
                    return;
                }

                var body = BinaryPack.AllocateForReceive(headBuffer, bodyLength);
                // Body bytes are read straight into FullBytes starting at BodyStartIndex, filling
                // exactly bodyLength bytes.
                int m = March(networkStream, body.FullBytes.AsSpan(body.BodyStartIndex, bodyLength));
                if (m <= 0)
                {
                    // Leaves the loop and falls through to the log and close after it.
                    break;
                }
                else
                {
                    // Packs with a body of exactly 4 bytes are consumed from the stream but never
                    // raised to DataPackReceived.
                    if (bodyLength != 4)
                    {
                        PackReceivedEventArgs packReceive = new()
                        {
                            ReceivedPack = body,
                            ReceivedTime = receiveTime
                        };
                        OnPackReceived(packReceive);
                    }
                }
            }

            RecordThrottledConnectionLog("ReceiveHandle 读取失败，连接将退出");
            checkconnclose(client);
            return;
        }
        catch (Exception ex)
        {
            RecordThrottledConnectionLog("ReceiveHandle 异常", ex);
            checkconnclose(client);
            return;
        }
        finally
        {
            // Closes the stream on every exit path, including the early returns and exceptions.
            if (networkStream != null)
                networkStream.Close();
        }
    }

    /// <summary>
    /// 限频记录连接日志：间隔（2 秒）内重复的日志只计数，间隔结束后汇总输出次数。
    /// </summary>
    private static void RecordThrottledConnectionLog(string label, Exception? ex = null)
    {
        DateTime now = DateTime.UtcNow;

        lock (connectionLogLock)
        {
            // The window is measured from the last printed entry. For example, calls at 0s, 0.5s
            // and 1s print the label, then one suppression notice, and the third call only counts,
            // leaving the counter at 3. A call after 2s first prints the count of 3, then the new
            // label.
            if (now - lastConnectionLogTime > ConnectionLogInterval)
            {
                if (suppressedConnectionLogs > 1)
                    ProtocolLog.WriteInfo($"同样的重发 {suppressedConnectionLogs} 次（<= {(int)ConnectionLogInterval.TotalMilliseconds}mS）");

                lastConnectionLogTime = now;
                lastConnectionLog = label;
                suppressedConnectionLogs = 1;

                string message = ex == null ? label + " 重发中..." : $"{label} {ex}";
                ProtocolLog.WriteInfo(message);
            }
            else
            {
                suppressedConnectionLogs++;
                // Only the second call in a window prints a notice, and it names the first label
                // even if later labels differ.
                if (suppressedConnectionLogs == 2)
                    ProtocolLog.WriteInfo("日志抑制：" + lastConnectionLog + " 重发中...");
            }
        }
    }
    #endregion

    #region 数据包收发
    /// <summary>
    /// 触发数据包接收事件，包长超过 AsyncLimitSize 时异步调用
    /// </summary>
    /// <param name="e">接收数据包的事件参数</param>
    private void OnPackReceived(PackReceivedEventArgs e)
    {
        // With the default 2048, a 3000-byte pack is raised on the thread pool so reading
        // continues. Smaller packs run inline and hold up reading until handlers return, so large
        // packs can reach handlers out of arrival order.
        if (e.ReceivedPack.FullBytesLength > AsyncLimitSize)
        {
            Task.Run(() =>
            {
                try
                {
                    DataPackReceived?.Invoke(e);
                }
                catch (Exception ex)
                {
                    ProtocolLog.WriteError($"DataPackReceived 事件回调异常：{ex.GetType().Name} - {ex.Message}");
                }
            });
        }
        else
        {
            try
            {
                DataPackReceived?.Invoke(e);
            }
            catch (Exception ex)
            {
                ProtocolLog.WriteError($"DataPackReceived 事件回调异常：{ex.GetType().Name} - {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 发送数据包
    /// </summary>
    /// <param name="pack">要发送的数据包</param>
    /// <returns>包含发送前和发送后时间戳的结构体</returns>
    public PackTimeStamps SendPackAsync(BinaryPack pack)
    {
        ArgumentNullException.ThrowIfNull(pack, nameof(pack));

        // 发送前提：Pack 体大小不得超过 192KB
        if (pack.BodyLength > 196608)
        {
            ProtocolLog.WriteWarn($"尝试发一物奇大属性指示：{pack.BodyLength} 字切 > 196608 上限");
            throw new InvalidOperationException($"发一物奇大属性指示，属性上限 {196608} 字切");
        }

        TcpClient? client = null;

        try
        {
            DateTime sendTime = DateTime.Now;
            var packTimeStamps = new PackTimeStamps { BeforeSendDateTime = sendTime };

            // 持锁读取当前连接
            lock (_lock)
            {
                // The reference is copied under the lock and used outside it. A concurrent close
                // then makes Write throw, and the catch handles that.
                client = tcp_client;
            }

            // 未连接：直接返回
            if (client == null || !client.Connected)
            {
                packTimeStamps.AfterSendDateTime = DateTime.Now;
                return packTimeStamps;
            }

            var networkStream = client.GetStream();
            if (!networkStream.CanWrite)
            {
                packTimeStamps.AfterSendDateTime = DateTime.Now;
                // Passing the client closes a stale one without notifying, or closes and announces
                // the current one.
                checkconnclose(client);
                return packTimeStamps;
            }

            networkStream.Write(pack.FullBytes, 0, pack.FullBytes.Length);
            packTimeStamps.AfterSendDateTime = DateTime.Now;

            return packTimeStamps;
        }
        catch (Exception ex)
        {
            ProtocolLog.WriteError($"发送数据包时发生异常：{ex}");

            // 发送失败则关闭连接
            if (client == null)
            {
                // If the failure came before the client reference was taken, the current
                // connection is closed instead.
                Disconnect();
            }
            else
            {
                checkconnclose(client);
            }

            // Failure returns both timestamps as default DateTime values.
            return default;
        }
    }

    /// <summary>
    /// 发包时间戳，保存发包前和发包后的时刻。
    /// </summary>
    public struct PackTimeStamps
    {
        private DateTime sendBefore;
        private DateTime sendAfter;
        /// <summary>发送前的时间戳</summary>
        public DateTime BeforeSendDateTime { readonly get => sendBefore; set => sendBefore = value; }
        /// <summary>发送后的时间戳</summary>
        public DateTime AfterSendDateTime { readonly get => sendAfter; set => sendAfter = value; }
    }
    #endregion
}
/// <summary>
/// Pack接收事件参数
/// </summary>
public class PackReceivedEventArgs
{
    /// <summary>
    /// The same instance goes to every handler, and for large packs it is read on a thread-pool
    /// thread.
    /// </summary>
    private BinaryPack receivedPack;
    private DateTime receivedTime;
    /// <summary>接收到的数据包</summary>
    public BinaryPack ReceivedPack { get => receivedPack; set => receivedPack = value; }
    /// <summary>接收到数据包的时间戳</summary>
    public DateTime ReceivedTime { get => receivedTime; set => receivedTime = value; }
}
