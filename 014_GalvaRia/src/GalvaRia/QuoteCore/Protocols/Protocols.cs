/*
 * Describes the request types of two protocol versions and a tagged value holder. A v3 request is
 * a value-type key, compared by its Method string, that finds its metadata in a catalog
 * dictionary. VariantValue stores doubles and ints as raw bits in a long, and strings, DBNull and
 * other objects in Payload. GetValue boxes a number only on first request and then reuses that
 * box.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
  // Request Code v2
  public class RequestTypeV2Info
  {
    public IEnumerable<string> CountParamKeys { get; internal set; }
    public string SharedParamName { get; internal set; }
    public bool IsSharedPush { get; internal set; }
    public bool IsSubscription { get; internal set; }
    public string ServerTag { get; set; }
    public string Key { get; set; }
    public string DetailFormat { get; set; }
    public string Remarks { get; set; }
  }

  // Request Code v3
  public struct RequestTypeV3
  {
    public readonly string Method;
    /// <summary>
    /// Returns null when the catalog has no entry. The lookup works because Equals and GetHashCode
    /// below depend on Method alone.
    /// </summary>
    public RequestTypeV3Info Info => Metadata.ProtocolRequestTypeCatalog.RequestTypeV3Dictionary.TryGetValue(this, out var info) ? info : null;

    public RequestTypeV3(string request_method) => Method = request_method;

    public override string ToString() => StringDecoder.GetString336() + Method;
    /// <summary>
    /// Two instances built from the same method string are equal, so either one finds the same
    /// catalog entry.
    /// </summary>
    public override bool Equals(object obj) => obj is RequestTypeV3 other && Method == other.Method;
    public static bool operator ==(RequestTypeV3 left, RequestTypeV3 right) => left.Equals(right);
    public static bool operator !=(RequestTypeV3 left, RequestTypeV3 right) => !left.Equals(right);
    public override int GetHashCode() => Method.GetHashCode();
  }

  public class RequestTypeV3Info
  {
    public string ServerTag { get; set; }
    public string Key { get; set; }
    public string Remarks { get; set; }
    public string DetailFormat { get; set; }
    public bool IsSubscription { get; set; }
  }
}

namespace App.Core
{
  internal sealed class VariantValue
  {
    /// <summary>
    /// TradeStatus values act here as type tags: Paused is a double, Active an int, Stopped a
    /// string, Expired DBNull and Rejected any other object.
    /// </summary>
    public TradeStatus Kind;
    public long Bits;
    public object Payload;

    public void SetDouble(double b)
    {
      this.Kind = TradeStatus.Paused;
      this.Bits = BitConverter.DoubleToInt64Bits(b);
      // Clearing Payload drops any box cached for an earlier value, so GetValue cannot return a
      // stale number.
      this.Payload = null;
    }

    public void SetInt(int b)
    {
      this.Kind = TradeStatus.Active;
      this.Bits = b;
      this.Payload = null;
    }

    public void SetString(string b)
    {
      this.Kind = TradeStatus.Stopped;
      this.Bits = 0L;
      this.Payload = b;
    }

    public void SetDbNull()
    {
      this.Kind = TradeStatus.Expired;
      this.Bits = 0L;
      this.Payload = DBNull.Value;
    }

    public void SetObject(object b)
    {
      this.Kind = TradeStatus.Rejected;
      this.Bits = 0L;
      this.Payload = b;
    }

    public void SetValue(object b)
    {
      // Null input is stored as DBNull. Only exact double and int are matched, so a long or float
      // falls through to SetObject.
      if (b == null || b is DBNull)
        this.SetDbNull();
      else if (b is double doubleValue)
        this.SetDouble(doubleValue);
      else if (b is int intValue)
        this.SetInt(intValue);
      else if (b is string stringValue)
        this.SetString(stringValue);
      else
        this.SetObject(b);
    }

    public object GetValue()
    {
      switch (this.Kind)
      {
        case TradeStatus.Paused:
          // After SetDouble(1.5), the first call boxes 1.5 from Bits and caches it. A second call
          // returns that same object.
          if (this.Payload is double)
            return this.Payload;
          object boxedDouble = BitConverter.Int64BitsToDouble(this.Bits);
          this.Payload = boxedDouble;
          return boxedDouble;
        case TradeStatus.Active:
          if (this.Payload is int)
            return this.Payload;
          object boxedInt = (int) this.Bits;
          this.Payload = boxedInt;
          return boxedInt;
        case TradeStatus.Stopped:
        case TradeStatus.Rejected:
          return this.Payload;
        case TradeStatus.Expired:
          return DBNull.Value;
        default:
          return null;
      }
    }

    public bool TryGetDouble(out double b)
    {
      if (this.Kind == TradeStatus.Paused)
      {
        b = BitConverter.Int64BitsToDouble(this.Bits);
        return true;
      }
      // Only a stored double succeeds. An int set by SetInt gives false and NaN; it is not
      // converted.
      b = double.NaN;
      return false;
    }
  }
}
