using GalvaRia.Model;

namespace GalvaRia.Widgets.MiniTrend;

/// <summary>One point of a row's intraday sparkline.</summary>
public readonly record struct MiniTrendPoint(DateTime Time, double Value)
{
    /// <summary>A point is drawable when its value is a finite number.</summary>
    public bool IsValid => double.IsFinite(Value);
}

/// <summary>
/// The intraday points of one security, ordered by time, as the list rows draw them: a history
/// snapshot replaced as a whole, then extended or corrected by realtime pushes. Safe to use from
/// the feed and the UI thread at once.
/// </summary>
public sealed class MiniTrendSeries(Security security)
{
    private readonly Lock _sync = new();
    private readonly List<MiniTrendPoint> _points = [];

    public bool HasPoints
    {
        get
        {
            lock (_sync)
            {
                return _points.Count > 0;
            }
        }
    }

    public MiniTrendPoint[] GetPoints()
    {
        lock (_sync)
        {
            return _points.ToArray();
        }
    }

    public void ReplaceHistory(IEnumerable<MiniTrendPoint> points)
    {
        var ordered = points.OrderBy(point => point.Time).ToList();
        lock (_sync)
        {
            _points.Clear();
            _points.AddRange(ordered);
        }
    }

    /// <summary>
    /// A push for the minute of the last point replaces it; a later minute is appended; an older
    /// one is ignored.
    /// </summary>
    public void Upsert(DateTime time, double value)
    {
        lock (_sync)
        {
            if (_points.Count > 0)
            {
                var last = _points[^1];
                if (time == last.Time)
                {
                    _points[^1] = last with { Value = value };
                    return;
                }

                if (time < last.Time)
                {
                    return;
                }
            }

            _points.Add(new MiniTrendPoint(time, value));
        }
    }

    /// <summary>Moves the last point to a new value; without points there is nothing to move.</summary>
    public void UpdateLast(double value)
    {
        lock (_sync)
        {
            if (_points.Count > 0)
            {
                _points[^1] = _points[^1] with { Value = value };
            }
        }
    }

    public double[] GetSparklineValues(double referenceValue, int targetPointCount) =>
        MiniTrendSampling.BuildSparklineValues(security, GetPoints(), referenceValue, targetPointCount);

    public bool TryGetLastTime(out DateTime lastTime)
    {
        lock (_sync)
        {
            lastTime = _points.Count > 0 ? _points[^1].Time : default;
            return _points.Count > 0;
        }
    }
}
