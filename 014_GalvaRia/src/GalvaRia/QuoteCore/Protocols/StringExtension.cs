/*
 * Treats a null or empty string as a push carrying no update.
 */
namespace GalvaRia.QuoteCore.Protocols
{
  public static class StringExtension
  {
    public static bool IsPushNoUpdate(this string value) => string.IsNullOrEmpty(value);
  }
}
