/*
 * Wraps URL encoding and decoding, and exposes a GB2312 encoding created once when the type is
 * first used.
 */
using System.Net;
using System.Text;

namespace GalvaRia.Util;

  public class EncodingHelper
  {
    public static string UrlEncode(string source)
    {
      return WebUtility.UrlEncode(source);
    }

    public static string UrlDecode(string source)
    {
      return WebUtility.UrlDecode(source);
    }

    public static Encoding GbkEncoding { get; } = Encoding.GetEncoding("GB2312");
  }
