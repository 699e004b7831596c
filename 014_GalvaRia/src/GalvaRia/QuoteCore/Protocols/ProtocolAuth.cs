/*
 * Holds the replaceable factory for auth token bytes. Setting it to null restores the default,
 * which returns an empty array.
 */
using System;

namespace GalvaRia.QuoteCore.Protocols
{
	internal static class ProtocolAuth
	{
		private static Func<byte[]> _getAuthTokenPack = () => Array.Empty<byte>();

		public static Func<byte[]> GetAuthTokenPack
		{
			get => _getAuthTokenPack;
			set => _getAuthTokenPack = value ?? (() => Array.Empty<byte>());
		}
	}
}
