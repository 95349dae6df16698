/*
 * Holds two XML-serializable lists of key/value string pairs, a forward map and a reverse map,
 * plus list extensions that look up entries by key with linear scans. Both lists start null, so
 * Init (or deserialization) must populate them before any lookup, or the extensions throw on the
 * null list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Misaria.Norterel.Standalone.Common.Network
{
    [XmlRoot("DomainNameCacheDefine")]
    public class DomainNameCacheDefine
    {
        [XmlArray("DomainNameCacheMap")]
        [XmlArrayItem("DomainNameCache")]
        public List<DomainNameCacheItem> NameChangeMap { get; set; }

        [XmlArray("DomainNameCacheReverseMap")]
        [XmlArrayItem("DomainNameCacheReverse")]
        public List<DomainNameCacheItem> NameChangeReverseMap { get; set; }

        public void Init()
        {
            NameChangeMap = new List<DomainNameCacheItem>();
            NameChangeReverseMap = new List<DomainNameCacheItem>();
        }


        /// <summary>
        /// One key/value pair, stored as XML attributes rather than child elements.
        /// </summary>
        public class DomainNameCacheItem
        {
            [XmlAttribute("key")]
            public string Key { get; set; }

            [XmlAttribute("value")]
            public string Value { get; set; }
        }
    }

    static class DomainNameCacheItemExt
    {
        /// <summary>
        /// Compares keys with ordinal string equality; duplicate keys are allowed, and lookups
        /// return the first match.
        /// </summary>
        public static bool ContainsKey(this List<DomainNameCacheDefine.DomainNameCacheItem> def, string key)
        {
            return def.Exists(x => x.Key == key);
        }

        public static string GetValue(this List<DomainNameCacheDefine.DomainNameCacheItem> def, string key)
        {
            // Yields null both when the key is absent and when the matching item's Value is null.
            return def.GetItem(key)?.Value;
        }

        /// <summary>
        /// Scans the list twice, once to check and once to fetch, returning the first item with an
        /// equal Key or null.
        /// </summary>
        public static DomainNameCacheDefine.DomainNameCacheItem GetItem(this List<DomainNameCacheDefine.DomainNameCacheItem> def, string key)
        {
            if (def.ContainsKey(key))
            {
                return def.Find(x => x.Key == key);
            }
            else
            {
                return null;
            }
        }
    }
}
