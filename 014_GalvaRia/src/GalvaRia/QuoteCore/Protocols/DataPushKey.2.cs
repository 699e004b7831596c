/*
 * Identifies a push stream by a shared key plus named counter values. Equality and hashing both
 * come from the ToString text, so keys with the same text match, and any change to the contents
 * changes the hash.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.QuoteCore.Protocols
{
    public class DataPushKey
    {
        public SortedDictionary<string, IEnumerable<string>> CounterDictionary { get; } = [];

        public string Remarks { get; set; }

        public string SharedKey { get; set; }

        private string CounterParamString
        {
            get
            {
                // Sorted keys fix the order. For example, SharedKey "S" with b→["2"] and
                // a→["1","3"] gives "S_a_1_3_b_2".
                return string.Join("_", CounterDictionary.Select(kv => kv.Key + "_" +  string.Join("_", kv.Value.Select(values => string.Join(",", values)))));
            }
        }

        public override bool Equals(object obj)
        {
            var keyEq=obj as DataPushKey;
            return keyEq != null && this.ToString() == keyEq.ToString();
        }

        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public override string ToString()
        {
            return SharedKey + "_" + CounterParamString;
        }
    }
}
