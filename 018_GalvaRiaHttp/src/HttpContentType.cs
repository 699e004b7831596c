namespace GalvaRia.Http
{
	/// <summary>
	/// Content type constants for HTTP requests
	/// </summary>
	internal static class HttpContentType
	{
		public const string URLENCODED = "application/x-www-form-urlencoded";
		public const string FORMDATA = "multipart/form-data";
		public const string JSON = "application/json";
		/// <summary>
		/// TEXT maps to text/xml, not text/plain.
		/// </summary>
		public const string TEXT = "text/xml";
	}
}
