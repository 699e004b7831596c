/*
 * Holds a replaceable factory for empty byte arrays; assigning null restores the default factory
 * that returns Array.Empty.
 */
using System;

namespace App.Core
{
    internal static class EmptyBytesSource
    {
        private static Func<byte[]> s_EmptyBytes = () => Array.Empty<byte>();

        public static Func<byte[]> EmptyBytes
        {
            get => s_EmptyBytes;
            set => s_EmptyBytes = value ?? (() => Array.Empty<byte>());
        }
    }
}
