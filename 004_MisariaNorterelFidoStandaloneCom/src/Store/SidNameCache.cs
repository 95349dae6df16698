/*
 * Caches SID-to-name pairs in a JSON file at StandalonePathConst.SidNameCacheFile and reads it
 * fresh from disk on every lookup. Keys compare case-insensitively, and every read or write error
 * is swallowed, so a missing or corrupt file behaves as an empty cache. Lookup maps a SID to its
 * name, and LookupSidByName searches the values instead. Merge folds in newly resolved pairs and
 * rewrites the file only when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Misaria.Norterel.FidoStandalone.Common.Define;

namespace Misaria.Norterel.FidoStandalone.Common.Store
{
    public static class SidNameCache
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SidNameCache));
        private static readonly object _lock = new object();

        public static Dictionary<string, string> Load()
        {
            var path = StandalonePathConst.SidNameCacheFile;
            try
            {
                // A missing file, a JSON null document and a parse failure all yield an empty map
                // rather than null, so callers can use the result directly.
                if (!File.Exists(path))
                    return NewMap();

                var json = File.ReadAllText(path);
                var raw = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (raw == null)
                    return NewMap();

                var map = NewMap();
                foreach (var kv in raw)
                {
                    // Empty keys are skipped; two keys differing only by case collapse into one,
                    // the later value winning.
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    map[kv.Key] = kv.Value; // 空SIDリゾルブ不能エントリも尊重 
                }
                return map;
            }
            catch (Exception ex)
            {
                logger.Debug("Failed to load the SID name cache (ignored and treated as empty): " + ex.Message);
                return NewMap();
            }
        }

        public static string Lookup(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                return null;
            string name;
            // A cached empty name counts as a miss, so null comes back both for unknown SIDs and
            // for SIDs cached without a name.
            return Load().TryGetValue(sid, out name) && !string.IsNullOrEmpty(name)
                ? name
                : null;
        }

        /// <summary>
        /// <para>前処理がグループ名からSIDの解決に失敗し、強行してしまった場合の行キャンセルに伴うデバイス登録の復帰の際に利用する</para> 
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string LookupSidByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            var key = name.Trim();
            // Linear scan of the values, comparing the trimmed name ignoring case; when several
            // SIDs share a name, the first one enumerated is returned.
            foreach (var kv in Load())
            {
                if (!string.IsNullOrEmpty(kv.Value)
                    && string.Equals(kv.Value, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            }
            return null;
        }

        /// <summary>
        /// <para>リゾルブ済みのみをマージする。
        /// 失敗は飲み込む 。</para> 
        /// </summary>
        /// <param name="resolved"></param>
        public static void Merge(IEnumerable<KeyValuePair<string, string>> resolved)
        {
            if (resolved == null) return;
            // The lock spans load, compare and save, so two merges in this process cannot drop
            // each other's entries.
            lock (_lock)
            {
                try
                {
                    var map = Load();
                    var changed = false;
                    foreach (var kv in resolved)
                    {
                        // Pairs with an empty SID or name are ignored, so a merge never stores an
                        // unresolved value; names compare ordinally, so Admins replacing admins
                        // counts as a change and triggers a save.
                        if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value)) continue;
                        string existing;
                        if (!map.TryGetValue(kv.Key, out existing)
                            || !string.Equals(existing, kv.Value, StringComparison.Ordinal))
                        {
                            map[kv.Key] = kv.Value;
                            changed = true;
                        }
                    }
                    if (!changed) return;
                    Save(map);
                }
                catch (Exception ex)
                {
                    logger.Debug("Failed to update the SID name cache (ignored): " + ex.Message);
                }
            }
        }

        private static void Save(Dictionary<string, string> map)
        {
            var path = StandalonePathConst.SidNameCacheFile;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var json = JsonConvert.SerializeObject(map, Formatting.Indented);
            // The JSON goes to a .tmp sibling first and is then swapped in with File.Replace or
            // File.Move, so the cache file is never overwritten in place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        private static Dictionary<string, string> NewMap()
            => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
