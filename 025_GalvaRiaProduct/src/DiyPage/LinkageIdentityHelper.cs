/*
 * Turns a Guid or a string into a stable positive int by FNV-1a style hashing of its bytes.
 */
using System.Text;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// Converts long-lived identifiers into deterministic hash-code style values.
/// </summary>
public static class LinkageIdentityHelper
{
	public static int ToDeterministicInt(Guid value)
	{
		return ComputeHash(value.ToByteArray());
	}

	public static int ToDeterministicInt(string value)
	{
		return ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
	}

	private static int ComputeHash(byte[] bytes)
	{
		unchecked
		{
			var hash = 2166136261u;
			for (var i = 0; i < bytes.Length; i++)
			{
				hash ^= bytes[i];
				hash *= 16777619;
			}

			// Clearing the sign bit and mapping 0 to 1 keeps results in 1..int.MaxValue; empty or
			// null input leaves the start value unchanged and gives 18652613.
			var normalized = unchecked((int)(hash & int.MaxValue));
			return normalized == 0 ? 1 : normalized;
		}
	}
}
