/*
 * Keeps one TCP connection to a quote server and exchanges BinaryPack packets over it.
 * ConnectServerAsync opens the socket, through TcpConnector when one is set, publishes it under
 * ConnectLock and starts a long-running reading loop. That loop reads a 13-byte header, decodes
 * the body length, reads the body and raises DataPackReceived, inline or on the thread pool
 * depending on size. SendPackAsync writes whole packets on the caller's thread. Read and send
 * failures end in DisconnectCore, which clears the shared connection state under ConnectLock and
 * raises Disconnected at most once per connection.
 */
using System.Net;
using System.Net.Sockets;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCore
{
    /// <summary>
    /// 是一个全新设计的网络通讯协议逻辑
    /// </summary>
    public class BinaryPackClient
    {
        /// <summary>
        /// These statics are shared by every client instance: reading-loop disconnects from all
        /// connections are counted together in two-second windows.
        /// </summary>
        private static readonly TimeSpan ReadingLoopDisconnectAggregateWindow = TimeSpan.FromSeconds(2);
        private static readonly object ReadingLoopDisconnectAggregateLock = new();
        private static DateTime _readingLoopDisconnectWindowStartUtc = DateTime.MinValue;
        private static string _readingLoopDisconnectFirstReason = string.Empty;
        private static int _readingLoopDisconnectCount;

        /// <summary>
        /// 连接超时，单位毫秒
        /// </summary>
        public static int ConnectTimeout { get; set; } = 5000;

        /// <summary>
        /// 发送超时，单位毫秒
        /// </summary>
        public static int SendTimeout { get; set; } = 3000;

        /// <summary>
        /// 接收超时，单位毫秒
        /// </summary>
        public static int ReceiveTimeout { get; set; } = 2000;

        /// <summary>
        /// 请求响应超时，单位毫秒
        /// </summary>
        public static int ResponseTimeout { get; set; } = 3000;

        #region Internal TCP Connector

        /// <summary>
        /// Internal connection strategy override for tests and advanced integrations.
        /// Product code should keep this unset and use the real TCP connector.
        /// </summary>
        public static Func<string, int, int, Task<TcpClient>>? TcpConnector { get; set; }

        #endregion

        #region Pack

        /// <summary>
        /// All Network Client already Receiving Packages size limit.
        /// When the single package size beyond this limit,
        ///     The TCP Receiving Loop will continue not be blocked.
        ///     HandleDataReceived method will push this limit beyond package Invoked in Task event handling manner.
        /// Default Value: 2048 bytes
        /// </summary>
        public int AsyncLimitSize { get; set; } = 2048;

        #endregion

        #region InnerFiled

        /// <summary>
        /// 连接锁
        /// </summary>
        private object ConnectLock { get; } = new();
        /// <summary>
        /// Set once a disconnect has been handled and Disconnected raised; only a successful
        /// connect resets it, so later disconnect calls on the same connection return early.
        /// </summary>
        private bool IsDisconnectedEventTriggered = false;
        /// <summary>
        /// Internal do not use this object property in subclass.
        /// use thread-safe <see cref="IsConnected">this IsConnected </see> instead.
        /// </summary>
        public TcpClient? tcp_client { get; private set; }
        /// <summary>
        /// ConnectLock is a Monitor lock and so is reentrant, which lets ConnectServerAsync read
        /// this while already holding it. A null client or an exception from Connected both read as
        /// false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (ConnectLock)
                {
                    try
                    {
                        // tcp_client.Connected 本身是线程安全的 ，这里同时 lock 一次，性能影响非常小。
                        return tcp_client is null ? false : tcp_client.Connected;
                    }
                    catch (Exception)
                    {
                        // 直接返回 false ，这是一个安全的场景
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// IsConnecting and IsDisconnecting are only read and written under ConnectLock.
        /// </summary>
        private bool IsConnecting { get; set; }
        private bool IsDisconnecting { get; set; }
        public IPEndPoint? CurrentEndPoint { get; private set; }
        internal Task? ReadingLoopTask { get; private set; }

        #endregion InnerFiled

        #region Connect

        public async Task ConnectServerAsync(string host, int port)
        {
            bool hasExistingClient;
            // The check and the IsConnecting flag are set in one locked step, so a concurrent
            // second call returns at once instead of opening a parallel socket. Every failure is
            // logged and swallowed, so callers learn the outcome only through IsConnected.
            lock (ConnectLock)
            {
                if (IsConnecting || IsConnected)
                {
                    return;
                }

                IsConnecting = true;
                // Remembered so that a failed attempt can still close and report an earlier client
                // object.
                hasExistingClient = tcp_client is not null;
            }

            TcpClient? connectedClient = null;
            try
            {
                connectedClient = await CreateTCPConnection(host, port, ConnectTimeout);
                if (connectedClient is not null && connectedClient.Connected)
                {
                    // 5M 接收缓冲区。
                    connectedClient.ReceiveBufferSize = 5242880;
                    // Static values in milliseconds are applied once here, so later changes only
                    // affect new connections.
                    connectedClient.SendTimeout = SendTimeout;
                    // IPAddress.Parse needs host to be an IP address literal; a host name throws
                    // FormatException, and the catch below then disposes the new client.
                    CurrentEndPoint = new IPEndPoint(IPAddress.Parse(host), port);

                    // Publishing the client, resetting the disconnect flags and starting the
                    // reading loop happen in one locked step. Clearing connectedClient afterwards
                    // hands the client to the class, so the catch block cannot dispose a live
                    // connection.
                    lock (ConnectLock)
                    {
                        tcp_client = connectedClient;
                        IsDisconnecting = false;
                        IsDisconnectedEventTriggered = false;
                        ReadingLoopTask = CreateReadingLoopTask(connectedClient);
                        connectedClient = null;
                    }
                    ProtocolLog.LogInfo($"连接{host}:{port}成功");
                }
                else
                {
                    connectedClient?.Dispose();
                    connectedClient = null;
                    if (hasExistingClient)
                    {
                        // IsConnecting is cleared before Disconnected can run, so a handler that
                        // calls ConnectServerAsync again is not turned away by the IsConnecting
                        // check.
                        SetConnectingState(false);
                        ForceDisconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                connectedClient?.Dispose();
                connectedClient = null;
                bool needForceDisconnect;
                lock (ConnectLock)
                {
                    // tcp_client is checked as well because the exception can come after the new
                    // client was published.
                    needForceDisconnect = hasExistingClient || tcp_client is not null;
                }

                if (needForceDisconnect)
                {
                    SetConnectingState(false);
                    ForceDisconnect();
                }
                ProtocolLog.LogError($"BinaryPackClient.ConnectServerAsync failed: target={host}:{port}, ex={ex}");
            }
            finally
            {
                // Covers every path that entered the try block; the early return above never set
                // IsConnecting.
                SetConnectingState(false);
            }
        }

        private void SetConnectingState(bool isConnecting)
        {
            lock (ConnectLock)
            {
                IsConnecting = isConnecting;
            }
        }

        private async Task<TcpClient> CreateTCPConnection(string host, int port, int connectTimeout)
        {
            // A configured TcpConnector replaces the direct connect and the timeout handling
            // below; it receives the timeout in milliseconds.
            var connector = TcpConnector;
            if (connector is not null)
            {
                return await connector(host, port, connectTimeout).ConfigureAwait(false);
            }

            // The socket family follows the parsed address, so an IPv6 literal gets an IPv6
            // socket.
            var family = IPAddress.Parse(host).AddressFamily;
            var tcp_client = family == AddressFamily.InterNetworkV6
                ? new TcpClient(AddressFamily.InterNetworkV6)
                : new TcpClient();
            // Cancels the connect after connectTimeout milliseconds; the when filter turns only
            // that cancellation into a TimeoutException.
            using var connectTimeoutTokenSource = new CancellationTokenSource(connectTimeout);
            try
            {
                await tcp_client.ConnectAsync(host, port, connectTimeoutTokenSource.Token).ConfigureAwait(false);
                return tcp_client;
            }
            catch (OperationCanceledException) when (connectTimeoutTokenSource.IsCancellationRequested)
            {
                // The unfinished client is disposed on both failure paths, as the caller never
                // receives it.
                tcp_client.Dispose();
                ProtocolLog.LogError($"QuoteCore TCP connect timeout: target={host}:{port}, route=direct, timeout={connectTimeout}ms");
                throw new TimeoutException($"TCP connect timeout: {host}:{port}, timeout={connectTimeout}ms");
            }
            catch (Exception ex)
            {
                tcp_client.Dispose();
                LogConnectFailure(host, port, ex);
                throw;
            }
        }

        private static void LogConnectFailure(string host, int port, Exception ex)
        {
            if (ex is SocketException socketException)
            {
                // Socket errors are logged with their numeric code and enum name, other exceptions
                // with their type name.
                ProtocolLog.LogError($"QuoteCore TCP connect failed: target={host}:{port}, route=direct, socketError={(int)socketException.SocketErrorCode}/{socketException.SocketErrorCode}, message={socketException.Message}");
                return;
            }

            ProtocolLog.LogError($"QuoteCore TCP connect failed: target={host}:{port}, route=direct, exType={ex.GetType().Name}, message={ex.Message}");
        }
        #endregion Connect

        #region DisConnect

        /// <summary>
        /// 强制关闭连接.
        /// </summary>
        public void ForceDisconnect()
        {
            DisconnectCore(force: true);
        }

        /// <summary>
        /// 正常关闭连接.
        /// </summary>
        public void Disconnect()
        {
            DisconnectCore(force: false);
        }

        private void DisconnectCore(bool force)
        {
            DisconnectCore(force, null);
        }

        private void DisconnectCurrentClient(TcpClient expectedClient)
        {
            DisconnectCore(force: false, expectedClient);
        }

        private void DisconnectCore(bool force, TcpClient? expectedClient)
        {
            TcpClient? clientToClose;
            bool raiseDisconnectedEvent;
            lock (ConnectLock)
            {
                // An expectedClient that is no longer current belongs to an earlier connection: it
                // is only closed, without touching shared state or raising Disconnected, so a
                // stale reading loop or send cannot tear down a newer connection. A null
                // expectedClient always targets the current client.
                if (expectedClient is not null && !ReferenceEquals(tcp_client, expectedClient))
                {
                    clientToClose = expectedClient;
                    raiseDisconnectedEvent = false;
                }
                else
                {
                    // force skips only the IsDisconnecting check; once Disconnected was raised for
                    // this connection, even ForceDisconnect returns here. On a client that never
                    // connected, the first call still raises Disconnected with nothing to close.
                    if (IsDisconnectedEventTriggered || (!force && IsDisconnecting))
                    {
                        return;
                    }

                    IsDisconnecting = true;
                    clientToClose = tcp_client;
                    tcp_client = null;
                    ReadingLoopTask = null;
                    IsDisconnectedEventTriggered = true;
                    raiseDisconnectedEvent = true;
                }
            }

            // Closing and the event run outside ConnectLock, so handlers do not run while other
            // threads wait for the lock. Closing the socket makes a Read blocked in the reading
            // loop fail, which ends that loop.
            try
            {
                clientToClose?.Close();
            }
            catch (Exception ex)
            {
                ProtocolLog.LogError("QuoteCore DisconnectCore close socket failed: exType=" + ex.GetType().Name + ", message=" + ex.Message);
            }

            if (raiseDisconnectedEvent)
            {
                try
                {
                    // Handler exceptions are logged here so they do not escape into the reading
                    // loop or SendPackAsync.
                    this.Disconnected?.Invoke(this);
                }
                catch (Exception ex)
                {
                    ProtocolLog.LogError("QuoteCore DisconnectCore disconnected callback failed: exType=" + ex.GetType().Name + ", message=" + ex.Message);
                }
            }
        }

        #endregion

        #region RunLoop

        public delegate void DisconnectedEventHandler(BinaryPackClient pack);
        public event DisconnectedEventHandler? Disconnected;

        /// <summary>
        /// 异步开始读取数据包的任务
        /// </summary>
        /// <returns></returns>
        private Task CreateReadingLoopTask(TcpClient readingClient)
        {
            // LongRunning asks for a dedicated thread, since the loop blocks on synchronous reads
            // for the whole connection.
            return Task.Factory.StartNew(() => { this.StartReadingLoop(readingClient); }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// 通过反复尝试接收的方式获得指定数量的数据，如果某次得到的数据尺寸等于 0，则是通道关闭的，返回 0
        /// </summary>
        /// <param name="networkStream"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private int ForceReadFullSize(NetworkStream networkStream, byte[] buffer, int offset, int count)
        {
            // remainingCount counts bytes read so far. A zero-byte Read means the peer closed the
            // stream: partial data is dropped and 0 returned. A count of 0 also returns 0.
            var remainingCount = 0;
            while (remainingCount != count)
            {
                var nowOffset = offset + remainingCount;
                var maxAcceptCount = count - remainingCount; // MaxOffset - currOffset = Max total Size  -  Total accept count.
                var singleCount = networkStream.Read(buffer, nowOffset, maxAcceptCount);
                if (singleCount == 0)
                {
                    return 0;
                }

                remainingCount += singleCount;
            }

            return remainingCount;
        }

        /// <summary>
        /// 接收指定长度的包体，包体内存随实际到达的数据逐步扩展，直到达到包头声明的长度。如果某次得到的数据尺寸等于 0，则是通道关闭的，返回 0
        /// </summary>
        private int ForceReadBody(NetworkStream networkStream, BinaryPack pack, int bodySize)
        {
            var received = 0;
            while (received < bodySize)
            {
                // When the allocated body space is full before bodySize is reached, it doubles,
                // capped at bodySize; the long cast keeps capacity * 2 from overflowing. Example:
                // bodySize 12,000,000 from a 5,242,880 start grows to 10,485,760, then 12,000,000.
                var capacity = pack.FullBytesLength - pack.BodyStartIndex;
                if (received == capacity)
                {
                    pack.ResizeBody((int)Math.Min((long)capacity * 2, bodySize));
                    capacity = pack.FullBytesLength - pack.BodyStartIndex;
                }

                // FullBytes is re-read on each pass because ResizeBody can replace the array.
                var currentRead = networkStream.Read(pack.FullBytes, pack.BodyStartIndex + received, capacity - received);
                if (currentRead == 0)
                {
                    return 0;
                }

                received += currentRead;
            }

            return received;
        }

        private int ForceReadFullSize(NetworkStream networkStream, Span<byte> buffer)
        {
            var remainingCount = 0;
            while (remainingCount != buffer.Length)
            {
                var currentRead = networkStream.Read(buffer.Slice(remainingCount));
                if (currentRead == 0)
                {
                    return 0;
                }

                remainingCount += currentRead;
            }

            return remainingCount;
        }

        /// <summary>
        /// 循环等待并处理数据的接收
        /// </summary>
        /// <param name="currentClient"></param>
        private void StartReadingLoop(TcpClient? currentClient)
        {
            NetworkStream? networkStream = null;
            // Allocated once on this thread's stack and overwritten by every header read.
            Span<byte> headBytes = stackalloc byte[BinaryPack.GarvitiaHeadLength];

            try
            {
                if (currentClient is null || !currentClient.Connected)
                {
                    LogReadingLoopDisconnect("tcp_client unavailable before GetStream");
                    // With a null client, DisconnectCore skips the stale-client check and
                    // disconnects whatever connection is current.
                    DisconnectCurrentClient(currentClient!);
                    return;
                }

                networkStream = currentClient.GetStream();
                while (true)
                {
                    // 每一个网络的数据包由两个部分组成，一个是固定长度的13字节的包头，然后是指定长度的包体。
                    // 1.1 尝试获得包头的字节的数组。包头包括：4 个字节的起始标记，然后 8 字节的包体长度表达，最后 1 个字节的类型标记。这13个字节完成了包的描述。
                    var actualReadHeadSize = ForceReadFullSize(networkStream, headBytes);

                    //1.2 记录包到达的时间并检查接收到的数据的长度。
                    var currentReceivedPackArrivedTime = DateTime.Now;
                    // The arrival time above is taken once the header is complete, before the body
                    // is read.
                    if (actualReadHeadSize == 0)
                    {
                        LogReadingLoopDisconnect("actual_read_head_size == 0");
                        DisconnectCurrentClient(currentClient);
                        return;
                    }

                    //1.3 从实际上获得到的包头中解析真实的数据包长度。
                    // 超过 AsyncLimitSize 的数据包将采用异步任务的事件触发。
                    var targetBodySize = BinaryPack.ParseBodyLength(headBytes);
                    // A non-hex digit, a zero length or a length whose first digit sets the sign
                    // bit all give 0 or less and end the connection.
                    if (targetBodySize <= 0)
                    {
                        LogReadingLoopDisconnect("target_body_size <= 0" );
                        DisconnectCurrentClient(currentClient);
                        return;
                    }

                    //1.4 根据头部数据长度创建本次接收的二进制数据包，包体空间随实际到达的数据逐步扩展。
                    var receivedPack = BinaryPack.AllocateForReceive(headBytes, Math.Min(targetBodySize, Math.Max(currentClient.ReceiveBufferSize, 1)));

                    //2.0 执行数据的接收操作接收指定长度的数据包的包体数据并填充到对应的Bytes数据中。
                    var actualReadBodySize = ForceReadBody(networkStream, receivedPack, targetBodySize);
                    // Initial body capacity is the declared size capped at ReceiveBufferSize,
                    // which is 5 MB after connect. ResizeBody calls inside ForceReadBody rewrite
                    // the length digits in lowercase; copying the received header back restores it
                    // exactly as it arrived.
                    headBytes.CopyTo(receivedPack.FullBytes);

                    //2.1 Body 长度的强制检查逻辑
                    if (actualReadBodySize <= 0)
                    {
                        LogReadingLoopDisconnect("actual_read_body_size <= 0");
                        DisconnectCurrentClient(currentClient);
                        return;
                    }

                    //2.2 将数据包推送的外部，将数据包的Body内值在接收是直接填充。
                    if (targetBodySize is not 4)
                    {
                        // Bodies of exactly four bytes are read off the stream but never passed to
                        // DataPackReceived.
                        HandleDataReceived(new PackReceivedEventArgs()
                        {
                            ReceivedPack = receivedPack,
                            ReceivedTime = currentReceivedPackArrivedTime
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when a Read throws, including after another thread closed the socket; if
                // that disconnect already cleared tcp_client, this call only closes the stale
                // client and raises nothing.
                LogReadingLoopDisconnect("StartReadingLoop error", ex);
                DisconnectCurrentClient(currentClient);
            }
            finally
            {
                // The loop only ends through the returns above or an exception, and the stream is
                // closed on each of them.
                networkStream?.Close();
                networkStream = null;
            }
        }

        private static void LogReadingLoopDisconnect(string reason, Exception? ex = null)
        {
            var now = DateTime.UtcNow;
            lock (ReadingLoopDisconnectAggregateLock)
            {
                // A window starts at its first event and lasts two seconds. Example: five
                // disconnects inside one window log the first reason in full, one burst-detected
                // line at the second, then nothing; the summary with count=5 appears only when a
                // later disconnect opens a new window.
                if (now - _readingLoopDisconnectWindowStartUtc > ReadingLoopDisconnectAggregateWindow)
                {
                    if (_readingLoopDisconnectCount > 1)
                    {
                        ProtocolLog.LogInfo($"StartReadingLoop disconnect burst summary: count={_readingLoopDisconnectCount}, windowMs={(int)ReadingLoopDisconnectAggregateWindow.TotalMilliseconds}");
                    }

                    _readingLoopDisconnectWindowStartUtc = now;
                    _readingLoopDisconnectFirstReason = reason;
                    _readingLoopDisconnectCount = 1;
                    ProtocolLog.LogInfo(ex is null ? reason + ",Trigger Disconnect!" : $"{reason}:{ex}");
                    return;
                }

                _readingLoopDisconnectCount++;
                if (_readingLoopDisconnectCount == 2)
                {
                    ProtocolLog.LogInfo("StartReadingLoop disconnect burst detected: firstReason=" + _readingLoopDisconnectFirstReason + ", suppressing repeated same-window details");
                }
            }
        }

        #endregion

        #region Recv Send

        /// <summary>
        /// 处理接收到的数据包。
        /// </summary>
        public event PackReceivedEventHandler? DataPackReceived;
        public delegate void PackReceivedEventHandler(PackReceivedEventArgs e);

        /// <summary>
        /// 处理收到的数据包
        /// </summary>
        /// <param name="prea"></param>
        private void HandleDataReceived(PackReceivedEventArgs prea)
        {
            // FullBytesLength includes the 13-byte header: with the default 2048, a 2035-byte body
            // is handled inline and a 2036-byte body on the thread pool. Inline handlers block
            // further reads until they return; pooled ones let reading continue, so their order
            // against later packets is not fixed.
            if (prea.ReceivedPack.FullBytesLength > AsyncLimitSize)
            {
                Task.Run(() =>
                {
                    try
                    {
                        DataPackReceived?.Invoke(prea);
                    }
                    catch (Exception ex)
                    {
                        ProtocolLog.LogError("QuoteCore HandleDataReceived async callback failed: exType=" + ex.GetType().Name + ", message=" + ex.Message);
                    }
                });
            }
            else
            {
                try
                {
                    DataPackReceived?.Invoke(prea);
                }
                catch (Exception ex)
                {
                    ProtocolLog.LogError("QuoteCore HandleDataReceived callback failed: exType=" + ex.GetType().Name + ", message=" + ex.Message);
                }
            }
        }

        public struct PackTimeStamps
        {
            public DateTime BeforeSendDateTime { get; set; }
            public DateTime AfterSendDateTime { get; set; }
        }

        public PackTimeStamps SendPackAsync(BinaryPack pack)
        {
            ArgumentNullException.ThrowIfNull(pack);
            // The guard reads the length declared in the header and throws before the try block,
            // so this exception reaches the caller and the connection stays open.
            if (pack.BodyLength > 196608)
            {
                ProtocolLog.LogWarn($"QuoteCore BinaryPack rejected by transport safety guard: payloadBytes={pack.BodyLength}, limitBytes={196608}");
                throw new InvalidOperationException($"BinaryPack body exceeds the safety limit of {196608} bytes.");
            }

            TcpClient? currentClient = null;
            try
            {
                var dateTimestamps = new PackTimeStamps
                {
                    BeforeSendDateTime = DateTime.Now,
                };

                // Only the reference is taken under the lock; the write runs outside it, so a
                // concurrent disconnect can close the socket mid-write, which lands in the catch.
                lock (ConnectLock)
                {
                    currentClient = tcp_client;
                }

                if (currentClient is null || !currentClient.Connected)
                {
                    // With no live connection nothing is sent, yet both timestamps are filled as
                    // on success.
                    dateTimestamps.AfterSendDateTime = DateTime.Now;
                    return dateTimestamps;
                }

                var openedStream = currentClient.GetStream();
                if (!openedStream.CanWrite)
                {
                    //发送关闭异常改为关闭连接
                    dateTimestamps.AfterSendDateTime = DateTime.Now;
                    DisconnectCurrentClient(currentClient);
                    return dateTimestamps;
                }

                // Sends the whole array, which after ResizeBody or FillBody holds exactly header
                // plus body.
                openedStream.Write(pack.FullBytes, 0, pack.FullBytes.Length);
                dateTimestamps.AfterSendDateTime = DateTime.Now;
                return dateTimestamps;
            }
            catch (Exception ex)
            {
                ProtocolLog.LogError($"SendPackAsync Error,Tigger Disconnect! ex={ex}");
                if (currentClient is null)
                {
                    Disconnect();
                }
                else
                {
                    // Passing the captured client means a failed send tears down only the
                    // connection it used.
                    DisconnectCurrentClient(currentClient);
                }
                // Failure returns default timestamps, with both times at DateTime's default value.
                return default;
            }
        }

        #endregion
    }
}
