/*
 * Low-level helpers for the protocol layer: slicing and joining byte arrays, reading structs out
 * of raw buffers, parsing key=value text, converting timestamps, inflating zlib data and relaying
 * log calls. Struct reads take a span-based path when a per-type cache finds the managed and
 * marshalled sizes equal, and fall back to Marshal.PtrToStructure otherwise. The GBK encoding and
 * the per-type layout facts are each worked out once, in static constructors, and then reused.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;

namespace GalvaRia.QuoteCore.Protocols;

internal static class ProtocolByteHelper
{
	internal static byte[] SubBytes(byte[] source_bytes, int start_index, int sub_length)
	{
		byte[] sub_bytes = new byte[sub_length];
		// Array.Copy throws when start_index + sub_length runs past the source, so a partial slice
		// is never returned; a sub_length of 0 gives an empty array.
		Array.Copy(source_bytes, start_index, sub_bytes, 0, sub_length);
		return sub_bytes;
	}

	internal static List<T> BytesToMultipleStruct<T>(byte[] arr, int start_index = 0, int count = int.MaxValue) where T : struct
	{
		if(FastStructLayout<T>.IsBlittable)
		{
			int structSize = FastStructLayout<T>.Size;
			// A count of int.MaxValue means as many whole structs as fit after start_index: 20
			// bytes from start 0 with an 8-byte struct gives 2 items, and the last 4 bytes are
			// ignored.
			int itemCount = count;
			if(itemCount == int.MaxValue)
			{
				itemCount = (arr.Length - start_index) / structSize;
			}

			List<T> fastLstStruct = new(itemCount);
			// The span slice throws if structSize * itemCount bytes are not available from
			// start_index; Cast reinterprets those bytes in place, and each element is then copied
			// into the list.
			ReadOnlySpan<T> values = MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(arr, start_index, structSize * itemCount));
			for(int i = 0; i < values.Length; i++)
			{
				fastLstStruct.Add(values[i]);
			}

			return fastLstStruct;
		}

		Type t = typeof(T);
		unsafe
		{
			int size = Marshal.SizeOf(t);

			int ct = count;
			if(ct == int.MaxValue)
			{
				ct = (arr.Length - start_index) / size;
			}

			List<T> lstStruct = new(ct);

			// Pinning keeps arr from moving while raw pointers into it are handed to
			// PtrToStructure; the caller must keep start_index + size * ct within arr.
			fixed(byte* pArr = arr)
			{
				for(int i = 0; i < ct; i++)
				{
					T str = (T)Marshal.PtrToStructure(new IntPtr(pArr + start_index + size * i), t)!;
					lstStruct.Add(str);
				}

				return lstStruct;
			}
		}
	}

	internal static T BytesToStruct<T>(byte[] arr, int start_index = 0) where T : struct
	{
		if(FastStructLayout<T>.IsBlittable)
		{
			return MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(arr, start_index, FastStructLayout<T>.Size));
		}

		Type t = typeof(T);

		unsafe
		{
			fixed(byte* pArr = arr)
			{
				T struct_info = (T)Marshal.PtrToStructure(new IntPtr(pArr + start_index), t)!;
				return struct_info;
			}
		}
	}

	internal static byte[] CombineBytes(params byte[][] many_bytes)
	{
		// The total length is summed first so the result is allocated once, then the arrays are
		// copied back to back in argument order.
		byte[] merged_bytes = new byte[many_bytes.Sum(array => array.Length)];

		int offset = 0;
		foreach (byte[] itemArray in many_bytes)
		{
			itemArray.CopyTo(merged_bytes, offset);
			offset += itemArray.Length;
		}

		return merged_bytes;
	}

	/// <summary>
	/// Being a generic static class, its fields are computed once per T by the type initializer and
	/// are then read directly on every later call.
	/// </summary>
	private static class FastStructLayout<T> where T : struct
	{
		public static readonly bool IsBlittable;
		public static readonly int Size;

		static FastStructLayout()
		{
			// Types holding references cannot be reinterpreted from raw bytes, so they go to the
			// marshalling path.
			if(RuntimeHelpers.IsReferenceOrContainsReferences<T>())
			{
				IsBlittable = false;
				Size = 0;
				return;
			}

			int runtimeSize = Unsafe.SizeOf<T>();
			int marshalSize;
			try
			{
				// Marshal.SizeOf throws for types it cannot marshal, and those types are also sent
				// to the slower path.
				marshalSize = Marshal.SizeOf<T>();
			}
			catch
			{
				IsBlittable = false;
				Size = 0;
				return;
			}

			// Equal runtime and marshalled sizes are taken to mean the same layout; a struct with
			// a bool field (1 byte in memory, 4 marshalled) differs, so it uses PtrToStructure.
			IsBlittable = runtimeSize == marshalSize;
			Size = marshalSize;
		}
	}
}

internal static class ProtocolEncodingHelper
{
	public static Encoding GbkEncoding { get; }

	static ProtocolEncodingHelper()
	{
		// GB2312 is not among the encodings .NET Core provides by default, so the code-pages
		// provider has to be registered before GetEncoding can find it.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		GbkEncoding = Encoding.GetEncoding("GB2312");
	}
}

internal static class ProtocolTextHelper
{
	public static Dictionary<string, string> ParseKeyValuePairs(string content, bool ignoreEntriesWithoutValue = true, params char[] separators)
	{
		Dictionary<string, string> result = new();
		string[] entries = content.Split(separators, StringSplitOptions.RemoveEmptyEntries);

		foreach(string entry in entries)
		{
			// Each entry is split at its first '=' only, so "a=b=c" gives key "a" and value "b=c";
			// a later duplicate key overwrites an earlier one.
			int separatorIndex = entry.IndexOf('=');

			// An index of 0 (an empty key, as in "=x") counts as having no value: the entry is
			// dropped, or stored whole with an empty value when ignoreEntriesWithoutValue is
			// false.
			if(separatorIndex > 0)
			{
				string key = entry.Substring(0, separatorIndex);
				string value = entry[(separatorIndex + 1)..];
				result[key] = value;
			}
			else if(!ignoreEntriesWithoutValue)
			{
				result[entry] = string.Empty;
			}
		}

		return result;
	}
}

internal static class ProtocolTimeHelper
{
	/// <summary>
	/// The epoch is eight hours past the Unix epoch but still marked Utc, so
	/// FromLegacyUnixSeconds(0) returns 1970-01-01 08:00 with Kind Utc.
	/// </summary>
	private static DateTime LegacyUnixEpoch { get; } = new(1970, 1, 1, 8, 0, 0, DateTimeKind.Utc);

	public static DateTime FromLegacyUnixSeconds(long timeStamp)
	{
		return LegacyUnixEpoch.AddSeconds(timeStamp);
	}
}

internal static class ProtocolZlibHelper
{
	public static byte[] Decompress(byte[] compressedBytes, int index, int count)
	{
		ArgumentNullException.ThrowIfNull(compressedBytes);
		// The check is written as index > Length - count rather than index + count > Length, so
		// the sum cannot overflow int.
		if(index < 0 || count < 0 || index > compressedBytes.Length - count)
		{
			throw new ArgumentOutOfRangeException(nameof(count), "index/count 超出数组范围。");
		}

		using MemoryStream input = new(compressedBytes, index, count, false);
		using ZLibStream zlib = new(input, CompressionMode.Decompress);
		using MemoryStream output = new();
		// ZLibStream expects the zlib header in front of the deflate data, so raw deflate or gzip
		// input fails here.
		zlib.CopyTo(output);
		return output.ToArray();
	}
}

// Named ProtocolLog in the first commit, which hid App.Interop.ProtocolLog (the logger the built
// code writes to and ProtocolHostServices sets) from this namespace; only left-out copies call this one.
internal static class ProtocolLogRelay
{
	private static IProtocolLogger _logger = new NullLogger();

	public static IProtocolLogger Logger
	{
		get
		{
			return _logger;
		}

		set
		{
			// A null value is replaced with the no-op logger, so the Log methods below never have
			// to null-check.
			_logger = value ?? new NullLogger();
		}
	}

	public static void LogDebug(string msg)
	{
		_logger.LogDebug(msg);
	}

	public static void LogInfo(string msg)
	{
		_logger.LogInfo(msg);
	}

	public static void LogWarn(string msg)
	{
		_logger.LogWarn(msg);
	}

	public static void LogError(string msg)
	{
		_logger.LogError(msg);
	}

	private sealed class NullLogger : IProtocolLogger
	{
		public void LogDebug(string msg) { }
		public void LogInfo(string msg) { }
		public void LogWarn(string msg) { }
		public void LogError(string msg) { }
	}
}
