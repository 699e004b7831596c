/*
 * Supplies the low-level helpers the protocol code relies on: reading fixed-layout structs out of
 * received byte buffers, slicing and joining byte arrays, a GBK encoding registered on first use,
 * key=value text parsing and request-string assembly, zlib inflation, a shifted Unix-seconds
 * conversion, and a replaceable static logger. ReadStruct and ReadStructList consult the per-type
 * StructLayoutCache once, then either reinterpret the bytes through a span or marshal each item
 * with Marshal.PtrToStructure. ProtocolCbasSerializer turns event objects into tab-separated
 * records, and its batch methods join records with '|' and encode them into byte payloads.
 * SecurityRefFormatter and JoinUints both build text through StringJoiner's "prefix==body" form.
 * ProtocolLog uses a do-nothing logger until the host installs a real one.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using GalvaRia.QuoteCore.Metadata;
using GalvaRia.QuoteCore.Snappy;

namespace App.Interop
{
    /// <summary>
    /// 协议二进制转换辅助工具，集中处理盘口、指标和基础数据的紧凑结构解析。
    /// </summary>
    internal static class ByteArrayHelpers
    {
        /// <summary>
        /// 安全复制字节数组
        /// </summary>
        /// <param name="array">目标数组</param>
        /// <param name="offset">起始索引</param>
        /// <param name="length">复制长度</param>
        /// <returns>复制的数组</returns>
        internal static byte[] CopySegment(byte[] array, int offset, int length)
        {
            // Array.Copy throws if offset plus length runs past the end of the source array. A
            // length of 0 gives an empty array.
            byte[] result = new byte[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }

        /// <summary>
        /// 将字节数组转换为指定类型(TT)的数组
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array">字节数组</param>
        /// <param name="offset">起始位置</param>
        /// <param name="count">转换数量(默认全部)</param>
        /// <returns></returns>
        internal static unsafe List<T> ReadStructList<T>(byte[] array, int offset = 0, int count = int.MaxValue) where T : struct
        {
            // Fast path: when the managed size and the marshalled size agree, the bytes are
            // reinterpreted in place through a span, so no element is marshalled.
            if (StructLayoutCache<T>.IsBlittable)
            {
                int structSize = StructLayoutCache<T>.StructSize;
                int max_count = count;
                if (max_count == int.MaxValue)
                {
                    // The default count means as many whole structs as fit after offset, and a
                    // trailing partial struct is dropped. Example: 100 bytes, offset 4 and size 8
                    // give 96 / 8 = 12 items.
                    max_count = (array.Length - offset) / structSize;
                }

                List<T> list = new List<T>(max_count);
                // When an explicit count needs more bytes than remain, the ReadOnlySpan
                // constructor throws ArgumentOutOfRangeException, so this path needs no range
                // check of its own. Each span[index] is a struct copy, so the list does not alias
                // the array.
                ReadOnlySpan<T> span = MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(array, offset, structSize * max_count));
                for (int index = 0; index < span.Length; index++)
                {
                    T element = span[index];
                    list.Add(element);
                }

                return list;
            }

            Type t = typeof(T);
            // This slow path handles types that contain references or whose managed and marshalled
            // sizes differ. Marshal.SizeOf gives the unmanaged layout size, which is the step used
            // to walk the buffer.
            int size = Marshal.SizeOf(t);

            // 计算实际可处理的结构体数量
            int actual_count = count;
            if (actual_count == int.MaxValue)
            {
                actual_count = (array.Length - offset) / size;
            }

            // The product is widened to long so that a very large explicit count cannot overflow
            // the multiplication and get past the check.
            if ((long)size * actual_count > (long)array.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            List<T> result = new List<T>(actual_count);

            // 固定内存位置以避免GC移动
            fixed (byte* ptr = array)
            {
                // Element i is marshalled from offset + size * i. Marshalling converts fields such
                // as bools or strings into their managed form.
                for (int i = 0; i < actual_count; i++)
                {
                    // 计算当前结构体的内存位置
                    IntPtr structPtr = new IntPtr(ptr + offset + size * i);

                    // 将内存中的数据转换为结构体
                    T item = (T)Marshal.PtrToStructure(structPtr, t)!;
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// 将字节数组转换为指定类型的结构体
        /// </summary>
        /// <typeparam name="T">目标结构体类型</typeparam>
        /// <param name="bytes">输入字节数组</param>
        /// <param name="offset">起始偏移量</param>
        internal static unsafe T ReadStruct<T>(byte[] bytes, int offset = 0) where T : struct
        {
            // This uses the same dispatch as ReadStructList. MemoryMarshal.Read throws if fewer
            // than StructSize bytes remain after offset.
            if (StructLayoutCache<T>.IsBlittable)
            {
                return MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(bytes, offset, StructLayoutCache<T>.StructSize));
            }

            Type type = typeof(T);

            // 固定数组内存位置以避免GC移动
            fixed (byte* ptr = bytes)
            {
                // The caller must leave at least Marshal.SizeOf(type) bytes after offset, because
                // PtrToStructure reads that many bytes from the pinned pointer.
                return (T)Marshal.PtrToStructure((IntPtr)(ptr + offset), type)!;
            }
        }

        /// <summary>
        /// 合并多个字节数组为一个
        /// </summary>
        /// <param name="many_bytes">可变数量的字节数组</param>
        /// <returns>合并后的连续字节数组</returns>
        internal static byte[] ConcatBytes(params byte[][] many_bytes)
        {
            // 计算所有字节数组的总长度
            byte[] result = new byte[many_bytes.Sum((byte[] bytes) => bytes.Length)];

            // Arrays are written in argument order: {1,2} followed by {3} gives {1,2,3}. Passing
            // no arguments gives an empty array.
            int position = 0;
            foreach (byte[] current in many_bytes)
            {
                // 复制当前数组到目标数组
                current.CopyTo(result, position);
                position += current.Length;
            }

            return result;
        }

        /// <summary>
        /// 判定{T0}是否可安全按紧凑布局读取，避免重复Marshal.SizeOf影响热点解码
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private static class StructLayoutCache<T> where T : struct
        {
            /// <summary>
            /// 判定当前结构体是否可直接按内存布局读取
            /// </summary>
            public static readonly bool IsBlittable;

            /// <summary>
            /// 当前结构体对应的紧凑字节数
            /// </summary>
            public static readonly int StructSize;

            /// <summary>
            /// The static constructor runs once for each closed T, so the size probing below
            /// happens only on the first read of each struct type.
            /// </summary>
            static StructLayoutCache()
            {
                // A type that holds managed references can never be reinterpreted from raw bytes,
                // so it always takes the marshalling path.
                if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                {
                    StructLayoutCache<T>.IsBlittable = false;
                    StructLayoutCache<T>.StructSize = 0;
                    return;
                }

                // Unsafe.SizeOf is the in-memory size of T and Marshal.SizeOf is its unmanaged
                // layout size. Marshal.SizeOf throws for a type that cannot be marshalled, and the
                // catch then disables the fast path.
                int managedSize = Unsafe.SizeOf<T>();
                int marshalSize;

                try
                {
                    marshalSize = Marshal.SizeOf<T>();
                }
                catch
                {
                    StructLayoutCache<T>.IsBlittable = false;
                    StructLayoutCache<T>.StructSize = 0;
                    return;
                }

                // Equal sizes are taken as the sign that the raw bytes match the managed layout.
                // For example, a struct holding a single bool is 1 byte managed but marshals as a
                // 4-byte BOOL, so it stays on the slow path.
                StructLayoutCache<T>.IsBlittable = managedSize == marshalSize;
                StructLayoutCache<T>.StructSize = marshalSize;
            }
        }
    }
}

namespace App.Interop
{
    /// <summary>
    /// 文本编码工具（采用与GB18030相似的编码方式）
    /// </summary>
    internal static class TextEncodings
    {
        /// <summary>
        /// 获取GB18030兼容编码实例
        /// </summary>
        public static Encoding Encoding
        {
            // Reading this property runs the static constructor, which registers
            // CodePagesEncodingProvider before asking for GBK. Without that registration,
            // GetEncoding("GBK") throws on .NET Core.
            get { return _gb_encoding; }
        }
#pragma warning disable S4487
        /// <summary>
        /// GB编码实例
        /// </summary>
        private static readonly Encoding _gb_encoding;

        // 类型初始化器 - 类型初始化时自动执行
        static TextEncodings()
        {
            // 注册编码提供程序以支持GBK
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // 初始化编码实例
            _gb_encoding = System.Text.Encoding.GetEncoding("GBK");
        }
#pragma warning restore S4487
    }
}

namespace App.Interop
{
    /// <summary>
    /// 键值文本协议解析辅助工具。
    /// </summary>
    internal static class QueryStringParser
    {
        /// <summary>
        /// 将键值对文本转换为字典
        /// </summary>
        /// <param name="text">内容</param>
        /// <param name="skipNoValue">是否忽略无值的键, true表示忽略</param>
        /// <param name="separators">分隔符</param>
        /// <returns></returns>
        public static Dictionary<string, string> ParseQuery(string text, bool skipNoValue = true, params char[] separators)
        {
            // A later duplicate key overwrites an earlier one. If no separators are passed,
            // string.Split splits on white space.
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (string part in text.Split(separators, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int equalsIndex = part.IndexOf('=');
                // Only the first '=' splits key from value, so "a=b=c" gives key "a" and value
                // "b=c". A part that starts with '=' (index 0) is treated like a part with no '='
                // at all.
                if (equalsIndex > 0)
                {
                    string key = part.Substring(0, equalsIndex);
                    string value = part.Substring(equalsIndex + 1);
                    result[key] = value;
                }
                else if (!skipNoValue)
                {
                    // When skipNoValue is false, a bare part such as "flag" is kept as a key with
                    // an empty value.
                    result[part] = string.Empty;
                }
            }

            return result;
        }
    }
}

namespace App.Interop
{
    /// <summary>
    /// 协议时间换算辅助工具，保持北京时间的历史展示语义一致。
    /// </summary>
    internal static class UnixTime
    {
        /// <summary>
        /// 时间点
        /// </summary>
        private static DateTime Epoch
        {
            get { return _timeOffset; }
        }

        /// <summary>
        /// 将偏移秒数转换为 UTC 标记时间
        /// </summary>
        /// <param name="seconds">偏移秒数</param>
        /// <returns>UTC 标记时间</returns>
        public static DateTime FromUnixSeconds(long seconds)
        {
            // The base is 1970-01-01 08:00 tagged as UTC, which is the Unix epoch shifted by eight
            // hours. The result therefore reads as Beijing wall-clock time even though its Kind is
            // Utc. Example: 0 gives 08:00 and 3600 gives 09:00 on 1970-01-01.
            return Epoch.AddSeconds(seconds);
        }

        /// <summary>
        /// 时间偏移-自定义起点（北京时间1970.1.1，08:00:00）
        /// </summary>
        private static readonly DateTime _timeOffset = new DateTime(1970, 1, 1, 8, 0, 0, DateTimeKind.Utc);
    }
}

namespace App.Interop
{
    /// <summary>
    /// 协议载荷压缩辅助工具。
    /// </summary>
    internal static class ZlibDecompressor
    {
        /// <summary>
        /// zlib 解压（.NET 内置 ZLibStream）
        /// </summary>
        /// <param name="data">压缩数据</param>
        /// <param name="offset">起始偏移</param>
        /// <param name="count">数据长度</param>
        /// <returns>解压后的原始数据</returns>
        public static byte[] Decompress(byte[] data, int offset, int count)
        {
            ArgumentNullException.ThrowIfNull(data);
            // The check is written as offset > data.Length - count so that it cannot overflow the
            // way offset + count could.
            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), "偏移或长度超出数据范围");
            }

            using MemoryStream input = new MemoryStream(data, offset, count, writable: false);
            using ZLibStream zlibStream = new ZLibStream(input, CompressionMode.Decompress);
            using MemoryStream output = new MemoryStream();
            // The input must be zlib-framed, meaning a header followed by deflate data. ZLibStream
            // throws InvalidDataException on other formats. The whole output is buffered in memory
            // before it is returned.
            zlibStream.CopyTo(output);
            return output.ToArray();
        }
    }
}

namespace App.Interop
{
    /// <summary>
    /// 协议日志中转工具，具体日志端点由宿主安装时提供。
    /// </summary>
    internal static class ProtocolLog
    {
        /// <summary>
        /// 日志提供者
        /// </summary>
        public static global::GalvaRia.QuoteCore.Protocols.IProtocolLogger Logger
        {
            get { return _logger; }
            // Assigning null restores the do-nothing logger, so _logger is never null when the
            // Write methods call it.
            set { _logger = value ?? new NullProtocolLogger(); }
        }

        /// <summary>
        /// 日志类型：调试信息
        /// </summary>
        /// <param name="msg">消息正文</param>
        public static void WriteDebug(string msg)
        {
            // Each call goes straight to the current logger, with no buffering. Messages sent
            // before the host installs a logger are dropped by NullProtocolLogger.
            _logger.LogDebug(msg);
        }

        /// <summary>
        /// 日志类型：常规信息
        /// </summary>
        /// <param name="msg">消息正文</param>
        public static void WriteInfo(string msg)
        {
            _logger.LogInfo(msg);
        }

        /// <summary>
        /// 日志类型：警告信息
        /// </summary>
        /// <param name="msg">消息正文</param>
        public static void WriteWarn(string msg)
        {
            _logger.LogWarn(msg);
        }

        /// <summary>
        /// 日志类型：错误信息
        /// </summary>
        /// <param name="msg">消息正文</param>
        public static void WriteError(string msg)
        {
            _logger.LogError(msg);
        }

        /// <summary>
        /// 类库默认日志实现，不写入控制台或硬编码文件
        /// </summary>
        private sealed class NullProtocolLogger : global::GalvaRia.QuoteCore.Protocols.IProtocolLogger
        {
            /// <summary>
            /// 忽略一条调试信息
            /// </summary>
            /// <param name="msg"></param>
            public void LogDebug(string msg) { }

            /// <summary>
            /// 忽略一条普通信息
            /// </summary>
            /// <param name="msg"></param>
            public void LogInfo(string msg) { }

            /// <summary>
            /// 忽略一条警告信息
            /// </summary>
            /// <param name="msg"></param>
            public void LogWarn(string msg) { }

            /// <summary>
            /// 忽略一条错误信息
            /// </summary>
            /// <param name="msg"></param>
            public void LogError(string msg) { }
        }
#pragma warning disable S1104
        /// <summary>
        /// 默认无输出，避免类库在宿主未初始化时伪造运行环境
        /// </summary>
        private static global::GalvaRia.QuoteCore.Protocols.IProtocolLogger _logger = new NullProtocolLogger();
#pragma warning restore S1104
    }
}

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// ProtocolCbasEvent 的 V2 压缩变长二进制编码助手。
    /// </summary>
    public static class ProtocolCbasSerializer
    {
        /// <summary>
        /// 序列化 ProtocolCbasEvent
        /// </summary>
        /// <param name="value">要序列化的 value</param>
        /// <returns>value 序列化后的结果</returns>
        public static string Serialize(ProtocolCbasEvent value)
        {
            // Builds one record of 19 fields in a fixed order. The switches below only format
            // individual fields.
            ArgumentNullException.ThrowIfNull(value);
            // Segments are joined with '_' after the "V1.0_" prefix, so segments A and B give
            // "V1.0_A_B".
            string path = "V1.0_" + string.Join("_", value.PathSegments);
            if (value.Kind == ProtocolCbasEventKind.Action)
            {
                // For Action events the last '_' becomes '/': "V1.0_A_B" becomes "V1.0_A/B",
                // and with no segments "V1.0_" becomes "V1.0/".
                int lastIndex = path.LastIndexOf('_');
                // The "V1.0_" prefix guarantees that a '_' exists, so lastIndex is never -1 here.
                path = path.Substring(0, lastIndex) + "/" + path.Substring(lastIndex + 1);
            }

            ProtocolCbasKeyInput keyInput = value.KeyInput;
            ProtocolCbasMouseInput mouseInput = value.MouseInput;
            // A blank key value becomes "-", so the key field is never empty. Example: Ctrl with
            // value "F5" gives "c1,0,0,F5m".
            string keyValue = string.IsNullOrWhiteSpace(keyInput.Value) ? "-" : keyInput.Value.Trim();
            // Any mouse action not listed maps to 0, and any wheel direction not listed maps to 0.
            int actionCode = mouseInput.Action switch
            {
                ProtocolCbasMouseAction.Click => 1,
                ProtocolCbasMouseAction.DoubleClick => 2,
                ProtocolCbasMouseAction.ContinuousRoll => 3,
                ProtocolCbasMouseAction.Hover => 4,
                _ => 0
            };
            int wheelCode = mouseInput.Wheel switch
            {
                ProtocolCbasWheelDirection.Down => -1,
                ProtocolCbasWheelDirection.Up => 1,
                _ => 0
            };
            // Every other kind, Action included, encodes as "SO".
            string kindCode = value.Kind switch
            {
                ProtocolCbasEventKind.Status => "SW",
                ProtocolCbasEventKind.Show => "SE",
                ProtocolCbasEventKind.Display => "SD",
                _ => "SO"
            };
            // Fields are positional: sequence, time in seconds, path, key block, mouse block,
            // theme, an empty field, user id, Qsid, OS, product mark plus version, kind code, five
            // empty fields, extra fields, then the product mark again. Inserting or removing an
            // entry shifts every later field.
            string[] array = new string[19]
            {
                value.Sequence.ToString(),
                value.OccurredAtSeconds.ToString(),
                path,
                $"c{(keyInput.Ctrl ? 1 : 0)},{(keyInput.Shift ? 1 : 0)},{(keyInput.Alt ? 1 : 0)},{keyValue}m",
                $"c{actionCode},{wheelCode},{(mouseInput.RightClick ? 1 : 0)}m",
                value.Theme,
                string.Empty,
                value.UserId,
                value.Qsid,
                value.OperatingSystem,
                value.ProductMark + value.AppVersion,
                kindCode,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                QueryExtraFields(value.ExtraFields),
                value.ProductMark
            };
            // Tab is the field separator, so a field value must not contain a tab itself.
            return string.Join('\t', array);
        }

        /// <summary>
        /// 批量编码；immediateEvent 是必须立即上报的最近一条事件，不重复写入 EventsStack。
        /// </summary>
        /// <param name="bufferedEvents">已序列化的待上报事件。</param>
        /// <param name="immediateEvent">用户途径URL：状态|选择|显示|操作;-1界面对于指标的方式</param>
        /// <returns>TCP C0 命令载荷</returns>
        public static byte[] EncodeBatch(IEnumerable<string> bufferedEvents, string? immediateEvent = null)
        {
            // Encodes with the GBK encoding from TextEncodings. EncodeHardwareBatch is the same
            // except that it encodes as UTF-8.
            return BuildPayload(bufferedEvents, immediateEvent, global::App.Interop.TextEncodings.Encoding);
        }

        /// <summary>
        /// PC 评估易知版硬件采集指令固定使用 UTF-8 编码。
        /// </summary>
        public static byte[] EncodeHardwareBatch(IEnumerable<string> bufferedEvents, string? immediateEvent = null)
        {
            return BuildPayload(bufferedEvents, immediateEvent, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// 将 C13 硬件标识文本编码为协议载荷
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] EncodeC13(string value)
        {
            // The text is GBK-encoded as is, with no separators or framing added.
            return global::App.Interop.TextEncodings.Encoding.GetBytes(value);
        }

        private static byte[] BuildPayload(IEnumerable<string> events, string? immediateEvent, System.Text.Encoding encoding)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (string current in events)
            {
                // Every buffered event, including the last one, is followed by '|', and the
                // immediate event comes after that. Example: ["a","b"] with "c" gives "a|b|c".
                // With a null immediate event the text ends in "a|b|", and with no events and no
                // immediate event the result is an empty byte array.
                builder = builder.Append(current).Append('|');
            }

            builder.Append(immediateEvent);
            return encoding.GetBytes(builder.ToString());
        }
        
        /// <summary>
        /// 将扩展参数字典编码为变长协议字段
        /// </summary>
        private static string QueryExtraFields(IReadOnlyDictionary<string, string>? fields)
        {
            StringBuilder builder = new();
            if (fields is not null)
            {
                foreach (var current in fields)
                {
                    // Entries with blank keys are skipped. Keys and values are trimmed, and a null
                    // value is written as empty.
                    if (string.IsNullOrWhiteSpace(current.Key))
                    {
                        continue;
                    }

                    if (builder.Length > 0)
                    {
                        builder.Append(',');
                    }

                    // Example: {"k":" v ","x":null} gives "k:v,x:". Commas and colons inside keys
                    // or values are not escaped.
                    builder.Append(current.Key.Trim()).Append(':').Append(current.Value?.Trim() ?? string.Empty);
                }
            }

            return builder.ToString();
        }
    }
}

namespace App.Interop
{
    /// <summary>
    /// 产品目录请求所需的字符串拼接工具。
    /// </summary>
    internal static class SecurityRefFormatter
    {
        /// <summary>
        /// 合并批量加密上限
        /// </summary>
        public static string JoinGroupedMarkets(IEnumerable<string> values)
        {
            // Values are comma-joined after the "10012==" prefix, so ["a","b"] gives "10012==a,b".
            return StringJoiner.AppendJoined("10012", values);
        }

        /// <summary>
        /// 合并代码键
        /// </summary>
        public static string JoinGroupedMarkets(IEnumerable<GalvaRia.QuoteCore.Protocols.ProtocolSecurityRef> securities)
        {
            // Codes are grouped by market in first-seen order. Each group is written as
            // market{code,code}, and the groups are joined with '|'. Example: (A,1), (B,2), (A,3)
            // gives "A{1,3}|B{2}".
            string joined = string.Join("|", securities.GroupBy((GalvaRia.QuoteCore.Protocols.ProtocolSecurityRef security) => security.Market).Select((System.Linq.IGrouping<string, GalvaRia.QuoteCore.Protocols.ProtocolSecurityRef> group) => group.Key + "{" + string.Join(",", from item in (System.Collections.Generic.IEnumerable<GalvaRia.QuoteCore.Protocols.ProtocolSecurityRef>)@group
                                                                                                                                                                                                                                                                                                                  select item.Code) + "}"));
            // With the example above, the result is "10012==A{1,3}|B{2}".
            return StringJoiner.JoinPair("10012", joined);
        }
    }
}

namespace App.Interop
{
    /// <summary>
    /// 协议请求文本组装辅助工具。
    /// </summary>
    internal static class StringJoiner
    {
        /// <summary>
        /// 拼接两段请求体（带协议数字前缀）
        /// </summary>
        /// <param name="type_number">类型编号</param>
        /// <param name="body">正文</param>
        /// <returns>[前缀]：请求正文，以供后续请求工具拼接</returns>
        public static string JoinPair(string type_number, string body)
        {
            // The separator is a double "==", so ("REQTYPE","1507") gives "REQTYPE==1507".
            return $"{type_number}=={body}";
        }

        /// <summary>
        /// 拼接两段请求体（带协议数字前缀）
        /// </summary>
        /// <param name="type_number">类型编号</param>
        /// <param name="body">正文</param>
        /// <returns>[前缀]：请求正文，以供后续请求工具拼接</returns>
        public static string AppendJoined(string type_number, System.Collections.Generic.IEnumerable<string> body)
        {
            return $"{type_number}=={string.Join(",", body)}";
        }

        /// <summary>
        /// 拼接多段请求体参数。
        /// </summary>
        public static string JoinParts(params string[] pairs)
        {
            // Parts are joined with '&' without any escaping, so a part must not contain '&'
            // itself.
            return string.Join("&", pairs);
        }

        /// <summary>
        /// 拼接多段值列表。
        /// </summary>
        public static string JoinSegments(params string[] pairs)
        {
            return string.Join("|", pairs);
        }

        /// <summary>
        /// 批量加密IDs
        /// </summary>
        public static string JoinUints(System.Collections.Generic.IEnumerable<uint> ids)
        {
            // IDs are written in decimal, so 5 and 7 give "214==5,7".
            return AppendJoined("214", ids.Select((uint id) => id.ToString()));
        }
    }
}
