/*
 * Holds limits for protocol requests: a fixed payload byte ceiling and a counter of the non-blank
 * items in a comma-separated string.
 */
namespace GalvaRia.QuoteCore.Protocols
{
    internal static class ProtocolRequestSafetyLimits
    {
        internal const int LogicalPayloadLimitBytes = 196608;

        /// <summary>
        /// Counts only items that hold a non-whitespace character. Example: "a, ,b," gives 2, "a"
        /// gives 1, and null or blank text gives 0.
        /// </summary>
        internal static int CountSeparatedValues(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            int count = 0;
            bool open = false;
            foreach (char ch in value)
            {
                if (ch == ',')
                {
                    if (open)
                    {
                        count++;
                        open = false;
                    }
                    continue;
                }

                if (!char.IsWhiteSpace(ch))
                {
                    open = true;
                }
            }

            return open ? count + 1 : count;
        }
    }
}
