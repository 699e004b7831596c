using System;

namespace DnsDohSdk;

/// <summary>DNS query options (flags on <see cref="IDnsResolver.Resolve" />).</summary>
[Flags]
public enum DohResolveOptions : uint
{
	/// <summary>Default: cache read/write.</summary>
	None = 0,

	/// <summary>Ignore cache read and store result to cache again.</summary>
	Fresh = 1u << 0,

	/// <summary>System <c>getaddrinfo</c> only; never issue DoH query.</summary>
	SystemOnly = 1u << 2
}
