/*
 * Parses INI text into a dictionary of sections, each a dictionary of key/value strings, reading
 * line by line and tracking the current section. Comments, blank lines and key lines before the
 * first valid header are skipped, and the first occurrence wins for duplicate sections and keys.
 * Any exception yields an empty result instead of a partial one.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace GalvaRia.Util
{
    public class IniDictionary : Dictionary<string, IniSection>
    {
        public IniDictionary() { }
        /// <summary>
        /// A null comparer falls back to the default ordinal, case-sensitive string comparer.
        /// </summary>
        public IniDictionary(IEqualityComparer<string>? comparer) : base(comparer ?? EqualityComparer<string>.Default) { }
    }
    public class IniSection : Dictionary<string, string>
    {
        public IniSection() { }
        public IniSection(IEqualityComparer<string>? comparer) : base(comparer ?? EqualityComparer<string>.Default) { }
    }

    public static class IniHelpers
    {
        public static IniDictionary ParseIniString(
            string iniContent,
            ParseIniFlag parseIniFlag = ParseIniFlag.Original)
        {
            if (string.IsNullOrEmpty(iniContent))
            {
                return new IniDictionary();
            }

            try
            {
                using var stringReader = new StringReader(iniContent);
                return ParseIniTextReader(stringReader, parseIniFlag);
            }
            catch (Exception)
            {
                return new IniDictionary();
            }
        }

        private static IniDictionary ParseIniTextReader(
            TextReader reader,
            ParseIniFlag parseIniFlag)
        {
            var iniDict = new IniDictionary();
            IniSection? currentSection = null;

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string trimmedLine = line.TrimStart();
                if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine[0] is '#' or ';')
                {
                    continue;
                }
                else if (trimmedLine[0] == '[')
                {
                    int closingBracket = trimmedLine.IndexOf(']');
                    // The closing bracket must come after at least one character, so "[]" is
                    // ignored and the keys that follow still go to the previous section; "[ Main
                    // ]" names the section "Main".
                    if (closingBracket > 1)
                    {
                        string sectionName = trimmedLine.Substring(1, closingBracket - 1).Trim();
                        // A repeated section name gets a fresh section that is never stored, so
                        // its keys are discarded and the first section's values remain.
                        currentSection = [];
                        if (!iniDict.ContainsKey(sectionName))
                        {
                            iniDict[sectionName] = currentSection;
                        }
                    }
                }
                else if (currentSection is not null)
                {
                    // The split is made on the untrimmed line at its first '=', so values may
                    // contain '='. For example, "  Name = Bob " gives key "Name" and value " Bob
                    // ", or "Bob" with TrimSpace.
                    int equalSignIndex = line.IndexOf('=');
                    if (equalSignIndex > 0)
                    {
                        string key = line.Substring(0, equalSignIndex).Trim();
                        string value = line.Substring(equalSignIndex + 1);

                        if (parseIniFlag == ParseIniFlag.TrimSpace)
                        {
                            value = value.Trim();
                        }

                        if (!currentSection.ContainsKey(key))
                        {
                            currentSection.Add(key, value);
                        }
                    }
                }
            }

            return iniDict;
        }
    }

    public enum ParseIniFlag
    {
        /// <summary>
        /// Only TrimSpace changes parsing; every other flag keeps the raw text after '='.
        /// </summary>
        Original,
        TrimSpace,
        // Passed by 021 (IndicatorShortcutListStore); values are kept untrimmed as with Original.
        UseCommentInSectionNames,
        // Passed by 025 (HushenjingListsPage, stock link and block catalogue files); values are
        // kept untrimmed as with Original.
        RAMADDR2CODE,
    }
}
