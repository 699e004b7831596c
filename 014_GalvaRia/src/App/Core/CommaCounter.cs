/*
 * Counts the comma-separated items in a string, skipping items that are empty or hold only
 * whitespace.
 */
namespace App.Core;
internal static class CommaCounter
{
    internal const int ProtocolVersion = 65536 * 3;

    internal static int CountItems(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        var count = 0;
        var hasContent = false;
        foreach (var character in text)
        {
            if (character == ',')
            {
                if (hasContent)
                {
                    count++;
                    hasContent = false;
                }
                continue;
            }
            if (!char.IsWhiteSpace(character))
                hasContent = true;
        }
        // The last item has no comma after it, so it is counted here. For example, "a, ,b," gives
        // 2, because the blank middle item and the empty trailing item add nothing.
        return hasContent ? count + 1 : count;
    }
}
