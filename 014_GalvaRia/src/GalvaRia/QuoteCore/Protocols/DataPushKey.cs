/*
 * Identifies a push by a shared key plus a sorted map of names to value lists. Equality and
 * hashing both use the ToString text, so changing SharedKey or the map while the object is a hash
 * key changes its hash.
 */
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    public class DataPushKey
    {
        private readonly SortedDictionary<string, IEnumerable<string>> m_dictionary =
            new SortedDictionary<string, IEnumerable<string>>();

        /// <summary>
        /// Each map key is followed by its values, all joined with the GetString62 separator. The
        /// inner join over a one-element array yields the value itself.
        /// </summary>
        private string JoinedValues => string.Join(StringDecoder.GetString62(),
            CounterDictionary.Select(pair => pair.Key + StringDecoder.GetString62() +
                                          string.Join(StringDecoder.GetString62(), pair.Value.Select(value =>
                                              string.Join(StringDecoder.GetString69(),
                                                  new string[] { value })))));



        private string m_remarks;

        public string Remarks
        {
            get => m_remarks;
            set => m_remarks = value;
        }

        public SortedDictionary<string, IEnumerable<string>> CounterDictionary => m_dictionary;

        private string m_shared_key;

        public string SharedKey
        {
            set => m_shared_key = value;
            get => m_shared_key;
        }

        public override bool Equals(object obj)
        {
            var item = obj as DataPushKey;
            return item != null && this.ToString() == item.ToString();
        }

        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public override string ToString()
        {
            return m_shared_key + StringDecoder.GetString62() + JoinedValues;
        }
    }
}
