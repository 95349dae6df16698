/*
 * Reads and writes a JSON file holding pairs of SAM account name and user principal name. Define
 * deserializes the whole file again on each get and returns null when the file does not exist.
 * Save overwrites the file with indented UTF-8 JSON and creates the folder first. No in-memory
 * copy is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Misaria.Norterel.Standalone.Common.Environment;
using Newtonsoft.Json;

namespace Misaria.Norterel.Standalone.Common.ActiveDirectory
{
    /// <summary>
    /// UPN キャッシュ（AD.json）の内容
    /// </summary>
    public class AdUpnCacheDefine
    {
        public List<AdUpnCacheItem> ConvertList { get; set; } = new List<AdUpnCacheItem>();
    }

    public class AdUpnCacheItem
    {
        public string SamAccountName { get; set; }

        public string UserPrincipalName { get; set; }
    }

    /// <summary>
    /// SAM アカウント名と UPN の対応を AD.json に保持するキャッシュ。AD に届かないときの変換に使う。
    /// </summary>
    public static class AdUpnCacheUtils
    {
        const string settingFileName = "AD.json";
        /// <summary>
        /// Fixed once when the type is first used, from ProgramDataPath plus a backslash-joined
        /// subfolder and the file name.
        /// </summary>
        static readonly string definePath = EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\" + settingFileName;

        /// <summary>
        /// キャッシュを読み込む。ファイルがなければ null。
        /// </summary>
        public static AdUpnCacheDefine Define
        {
            get
            {
                if (!File.Exists(definePath))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<AdUpnCacheDefine>(File.ReadAllText(definePath, Encoding.UTF8));
            }
        }

        /// <summary>
        /// キャッシュを書き込む。
        /// </summary>
        public static void Save(AdUpnCacheDefine define)
        {
            // Creates the Setting folder and any missing parents, and does nothing if they exist,
            // so the write below also works on a machine without the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(definePath));
            File.WriteAllText(definePath, JsonConvert.SerializeObject(define, Formatting.Indented), Encoding.UTF8);
        }
    }
}
