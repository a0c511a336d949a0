using System.Collections.Generic;
using System.Xml.Serialization;

namespace bravelia.Helpers
{
    /// <summary>
    /// XML-serializable view of a dictionary (XmlSerializer cannot write dictionaries): the
    /// entries as a list of key/value items.
    /// </summary>
    public class DictionaryProxy<K, V>
    {
        /// <summary>One dictionary entry.</summary>
        public class Entry
        {
            [XmlAttribute]
            public K Key { get; set; }
            public V Value { get; set; }
        }

        public DictionaryProxy()
        {
        }

        public DictionaryProxy(Dictionary<K, V> dict)
        {
            foreach (var kvp in dict)
                Entries.Add(new Entry { Key = kvp.Key, Value = kvp.Value });
        }

        [XmlElement("Entry")]
        public List<Entry> Entries { get; set; } = new List<Entry>();

        /// <summary>
        /// Replaces the content of dict with the entries of this proxy.
        /// </summary>
        public void getDict(Dictionary<K, V> dict)
        {
            dict.Clear();
            foreach (var entry in Entries)
                dict[entry.Key] = entry.Value;
        }
    }
}
