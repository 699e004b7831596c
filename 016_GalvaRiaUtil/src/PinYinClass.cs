using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.Util;

/// <summary>
/// Spells Chinese text in pinyin, one character at a time and without tones: GetAllSpell("中国")
/// gives "ZHONGGUO" and GetFirstSpell("中国") gives "ZG". Every other character is kept as it is,
/// so "IF主力" gives "IFZL". A character with several readings always gets its usual one, so a
/// phrase such as "重庆" gives "ZQ". The readings come from the system's ICU transform
/// ("Han-Latin") through CoreFoundation on macOS; elsewhere, or when the transform fails, a
/// Chinese character is kept as it is too.
/// </summary>
public static class PinYinClass
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string HanToAsciiTransform = "Han-Latin; Latin-ASCII";

    /// <summary>
    /// One upper-case syllable per character, or "" when the character has no reading.
    /// </summary>
    private static readonly ConcurrentDictionary<char, string> Syllables = new();

    public static string GetFirstSpell(string text) => Spell(text, firstLetterOnly: true);

    public static string GetAllSpell(string text) => Spell(text, firstLetterOnly: false);

    private static string Spell(string text, bool firstLetterOnly)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            var syllable = IsHan(ch) ? Syllables.GetOrAdd(ch, ReadSyllable) : string.Empty;
            if (syllable.Length == 0)
                builder.Append(ch);
            else if (firstLetterOnly)
                builder.Append(syllable[0]);
            else
                builder.Append(syllable);
        }

        return builder.ToString();
    }

    /// <summary>
    /// CJK unified ideographs, extension A and the compatibility ideographs.
    /// </summary>
    private static bool IsHan(char ch) =>
        ch is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF';

    private static string ReadSyllable(char ch)
    {
        if (!OperatingSystem.IsMacOS())
            return string.Empty;

        try
        {
            // "Han-Latin" gives e.g. "zhōng", "Latin-ASCII" drops the tone marks; only the letters
            // are kept.
            var latin = Transform(ch.ToString(), HanToAsciiTransform);
            var letters = new StringBuilder(latin.Length);
            foreach (var c in latin)
            {
                if (char.IsAsciiLetter(c))
                    letters.Append(char.ToUpperInvariant(c));
            }

            return letters.ToString();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return string.Empty;
        }
    }

    private static unsafe string Transform(string text, string transformId)
    {
        IntPtr mutable = CFStringCreateMutable(IntPtr.Zero, 0);
        IntPtr transform = IntPtr.Zero;
        try
        {
            fixed (char* textChars = text)
            fixed (char* idChars = transformId)
            {
                CFStringAppendCharacters(mutable, textChars, text.Length);
                transform = CFStringCreateWithCharacters(IntPtr.Zero, idChars, transformId.Length);
            }

            if (!CFStringTransform(mutable, IntPtr.Zero, transform, false))
                return string.Empty;

            var length = CFStringGetLength(mutable);
            var result = new string('\0', (int)length);
            fixed (char* resultChars = result)
            {
                CFStringGetCharacters(mutable, new CFRange { Location = 0, Length = length }, resultChars);
            }

            return result;
        }
        finally
        {
            if (transform != IntPtr.Zero)
                CFRelease(transform);
            if (mutable != IntPtr.Zero)
                CFRelease(mutable);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CFRange
    {
        public nint Location;
        public nint Length;
    }

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFStringCreateMutable(IntPtr allocator, nint maxLength);

    [DllImport(CoreFoundation)]
    private static extern unsafe void CFStringAppendCharacters(IntPtr theString, char* chars, nint numChars);

    [DllImport(CoreFoundation)]
    private static extern unsafe IntPtr CFStringCreateWithCharacters(IntPtr allocator, char* chars, nint numChars);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringTransform(IntPtr theString, IntPtr range, IntPtr transform, [MarshalAs(UnmanagedType.U1)] bool reverse);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringGetLength(IntPtr theString);

    [DllImport(CoreFoundation)]
    private static extern unsafe void CFStringGetCharacters(IntPtr theString, CFRange range, char* buffer);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);
}
