/*
 * Follows one cloud-stored line through revisioned snapshots of a single scope and reports what
 * changed as an Update: subscribed, modified, deleted or subscribed_failed. Apply drops snapshots
 * from other scopes and those whose revision is not newer than the last one accepted. It finds the
 * line by cloud id, or through the pending and deleted local-id sets, and waits while an edit is
 * pending. It reads line data through TryReadHorizontalLine. After a failure or deletion it sets
 * _terminal, and every later Apply call returns null.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using GalvaRia.Interface.Chart;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// 전역 cloud projection에서 명시된 1행 cloud snapshot 하나만 수평선 DSH 계약으로 변환한다.
/// </summary>
internal sealed class DshDrawLineProjection(DrawLineCloudScope scope, long cloudId) {
    private readonly DrawLineCloudScope _scope = scope;
    private readonly long _cloudId = cloudId;
    /// <summary>
    /// The pending and deleted sets may name the line by this cloud-backed id or by the last local
    /// id it was seen with, so both ids are checked.
    /// </summary>
    private readonly string _cloudLocalId = DrawLineCloudProtocol.CreateCloudBackedLocalId(cloudId);
    private long _revision;
    private string? _localId;
    private double? _price;
    private string? _time;
    private bool _terminal;

    /// <summary>
    /// Null means there is nothing to report. Null is also returned while the line's state is
    /// unsettled.
    /// </summary>
    internal Update? Apply(DrawLineCloudSnapshot snapshot) {
        if (_terminal || snapshot.Scope != _scope || snapshot.Revision <= _revision) return null;
        var line = snapshot.Lines.FirstOrDefault(item => item.CloudLineId == _cloudId);
        bool pending = snapshot.PendingLocalIds.Contains(_cloudLocalId)
                       || _localId != null && snapshot.PendingLocalIds.Contains(_localId);
        bool deleted = snapshot.DeletedLocalIds.Contains(_cloudLocalId)
                       || _localId != null && snapshot.DeletedLocalIds.Contains(_localId);
        // A partial snapshot that never mentions the line returns before _revision is stored, so
        // it leaves no mark.
        if (!snapshot.IsFullSnapshot && line == null && !pending && !deleted) return null;
        _revision = snapshot.Revision;
        if (line != null) {
            _localId = line.LocalId;
            // An unsynced local edit may still change the line, so the result waits for a snapshot
            // without it.
            if (snapshot.PendingLocalIds.Contains(line.LocalId)
                || snapshot.PendingLocalIds.Contains(_cloudLocalId)) return null;
            if (!TryReadHorizontalLine(line.LineXmlData, out double price, out string? time)) {
                _terminal = true;
                return new Update("subscribed_failed", null, null, "invalid_horizontal_line");
            }
            // The first valid read reports subscribed. After that, modified is reported only when
            // the price or time actually differs.
            bool subscribed = _price == null;
            if (!subscribed && _price == price && _time == time) return null;
            _price = price;
            _time = time;
            return new Update(subscribed ? "subscribed" : "modified", price, time);
        }
        if (pending) return null;
        // This line was never matched to a local id, and other ids are still pending. Its absence
        // may be an unsynced state, so no result is given yet.
        if (!deleted && _localId == null && snapshot.PendingLocalIds.Count > 0) return null;
        if (!deleted && !snapshot.IsFullSnapshot) return null;
        // Reached on an explicit deletion, or on a full snapshot that lacks the line. If no price
        // was ever read, this gives not_found instead of deleted.
        _terminal = true;
        return _price == null
            ? new Update("subscribed_failed", null, null, "not_found")
            : new Update("deleted");
    }

    private static bool TryReadHorizontalLine(string xml, out double price, out string? time) {
        price = 0;
        time = null;
        // This length cap matches the reader's MaxCharactersInDocument limit.
        if (string.IsNullOrEmpty(xml) || xml.Length > 1048576) return false;
        try {
            using var text = new StringReader(xml);
            using var reader = XmlReader.Create(text, new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 1048576L
            });
            var root = XElement.Load(reader);
            if (root.Name.LocalName != "DrawLine" || (string?)root.Attribute("LineType") != "54") return false;
            var points = root.Elements("KeyPoint").ToArray();
            if (points.Length == 0 || points.Length > 64) return false;
            foreach (var point in points) {
                // Every KeyPoint YData must parse with the invariant culture, be finite and
                // positive, and equal the other points' values. Because price starts at 0 and
                // valid values are positive, the first point sets it. For example, 101.5 then
                // 101.5 passes, but 101.5 then 102 fails.
                if (!double.TryParse((string?)point.Attribute("YData"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value <= 0
                    || price != 0 && price != value) return false;
                price = value;
            }
            // The time comes from the first key point only and may be null.
            time = (string?)points[0].Attribute("XTime");
            return true;
        } catch (Exception exception) when (exception is XmlException or InvalidOperationException or ArgumentException) {
            return false;
        }
    }

    internal sealed record Update(string Event, double? Price = null, string? Time = null, string? Error = null);
}
