/*
 * Wraps one captured quote packet record as a grid row and turns its fields into display strings
 * on every read, with nothing cached. Register packets show a dash for status, structure, size and
 * round trip. The index is the only state the row stores itself. When the owner changes a record's
 * status, structure, size or round-trip values, it calls Refresh so that bound cells re-read those
 * four texts.
 */
using System.ComponentModel;
using GalvaRia.Interface.Diagnostics;

namespace GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture
{
    /// <summary>
    /// DataGrid 的行数据源。持有一个 <see cref="QuotePacketRecord"/> 引用，
    /// 抓取瞬间已经填好的字段总是 get 时直接读；会在请求等待期间变化的字段
    /// （状态、字节数、耗时）改动后调用 <see cref="Refresh"/> 触发单元格重读。
    /// </summary>
    public sealed class PacketRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Zero-based position in the visible collection. The owner sets it when it appends the
        /// row.
        /// </summary>
        private int _index;

        /// <summary>
        /// Every text property reads this record live. A change to the record shows on screen only
        /// after the matching PropertyChanged is raised.
        /// </summary>
        public required QuotePacketRecord Source { get; init; }

        /// <summary>行号（仅用于展示，Clear 与重建时从 0 重新编号）</summary>
        public int Index
        {
            get { return _index; }
            set
            {
                // Reassigning the same index raises no notification.
                if (_index == value)
                {
                    return;
                }

                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        public long Sequence => Source.Sequence;

        // 推送包没有请求/响应之分，显示 0
        public string IdText => Source.Kind == QuotePacketKind.Push ? "0" : Source.InstanceId.ToString();

        /// <summary>
        /// Kinds not listed render as an empty cell.
        /// </summary>
        public string KindText => Source.Kind switch
        {
            QuotePacketKind.Request => "请求",
            QuotePacketKind.Push => "推送",
            QuotePacketKind.Register => "注册",
            _ => string.Empty,
        };

        /// <summary>
        /// Every protocol value other than V2 displays as "V3".
        /// </summary>
        public string ProtocolText => Source.Protocol == QuotePacketProtocol.V2 ? "V2" : "V3";

        /// <summary>
        /// When the business name is null or empty, the business key is shown instead.
        /// </summary>
        public string BusinessText => string.IsNullOrEmpty(Source.BusinessName)
            ? Source.BusinessKey
            : Source.BusinessName;

        public string StatusText => Source.Kind == QuotePacketKind.Register
            ? "—"
            : Source.Status switch
            {
                QuotePacketStatus.Pending => "Pending",
                QuotePacketStatus.Ok => "OK",
                QuotePacketStatus.Bad => "Bad",
                QuotePacketStatus.Timeout => "Timeout",
                _ => string.Empty,
            };

        /// <summary>"表" / "字符串" / "Xml" / "二进制"（表与二进制可带"(压缩)"后缀），未知为 "—"</summary>
        public string StructureText
        {
            get
            {
                // 注册包没有结构概念，置灰
                if (Source.Kind == QuotePacketKind.Register)
                {
                    return "—";
                }

                return Source.Structure switch
                {
                    QuotePacketStructure.Table => Source.IsCompressed ? "表(压缩)" : "表",
                    QuotePacketStructure.String => "字符串",
                    QuotePacketStructure.Xml => "Xml",
                    QuotePacketStructure.Binary => Source.IsCompressed ? "二进制(压缩)" : "二进制",
                    _ => "—",
                };
            }
        }

        public string SizeText
        {
            get
            {
                // 注册包没有大小概念，置灰
                if (Source.Kind == QuotePacketKind.Register)
                {
                    return "—";
                }

                int bytes = Source.SizeBytes;
                // A size of zero or less means no real size is known yet, so the cell shows a
                // dash.
                if (bytes <= 0)
                {
                    return "—";
                }

                if (bytes < 1024)
                {
                    return bytes + " B";
                }

                // Values of 1024 and above always stay in KB. For example, 1536 bytes shows "1.50
                // KB" and 3 MB shows "3072.00 KB".
                return (bytes / 1024.0).ToString("F2") + " KB";
            }
        }

        public string RoundTripText
        {
            get
            {
                // 注册包没有往返概念，置灰
                if (Source.Kind == QuotePacketKind.Register)
                {
                    return "—";
                }

                // A null RoundTrip means no response has arrived yet. F0 rounds the value, so 12.6
                // ms shows "13 ms".
                return Source.RoundTrip.HasValue
                    ? Source.RoundTrip.Value.TotalMilliseconds.ToString("F0") + " ms"
                    : "—";
            }
        }

        /// <summary>
        /// Only the time of day is shown, to the millisecond, without the date.
        /// </summary>
        public string TimestampText => Source.Timestamp.ToString("HH:mm:ss.fff");

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 状态/大小/耗时这类会在请求等待期间变化的字段改了之后调用，
        /// 通过 PropertyChanged 通知绑定方重读。
        /// </summary>
        public void Refresh()
        {
            // These four texts are the only ones re-raised. Id, kind, protocol, business and
            // timestamp are treated as fixed from the moment of capture.
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StructureText));
            OnPropertyChanged(nameof(SizeText));
            OnPropertyChanged(nameof(RoundTripText));
        }

        private void OnPropertyChanged(string name)
        {
            // Subscribers run synchronously on the caller's thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
