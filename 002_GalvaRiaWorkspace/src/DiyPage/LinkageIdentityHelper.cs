/*
 * Maps a Guid's bytes or a string's UTF-8 bytes to a stable positive int with 32-bit FNV-1a, so
 * the same input gives the same value across processes.
 */
using System;
using System.Text;

namespace GalvaRia.Workspace.DiyPage;

public static class LinkageIdentityHelper
{
    public static int ToDeterministicInt(Guid value)
    {
        return ComputeHash(value.ToByteArray());
    }

    public static int ToDeterministicInt(string? value)
    {
        return ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    private static int ComputeHash(byte[] bytes)
    {
        const uint offsetBasis = 2166136261;
        const uint prime = 16777619;

        var hash = offsetBasis;
        foreach (var item in bytes)
        {
            hash ^= item;
            hash *= prime;
        }

        // Masking the sign bit keeps the result in 0..int.MaxValue, and 0 is then moved to 1, so
        // the result is always at least 1; a null string hashes the same as an empty one.
        var result = unchecked((int)(hash & int.MaxValue));
        return result == 0 ? 1 : result;
    }
}
