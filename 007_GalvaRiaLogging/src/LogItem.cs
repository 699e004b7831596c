/*
 * Holds three public string fields for a log record, each starting empty.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace GalvaRia.Logging
{
    internal class LogItem
    {
        public string time = string.Empty;
        public string type = string.Empty;
        public string format = string.Empty;
    }
}
