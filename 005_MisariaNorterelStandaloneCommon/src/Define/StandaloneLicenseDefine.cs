/*
 * Holds the signed license, with its organization, license code and YubiKey list, stored under
 * ProgramData, together with a static cache and a replace-on-save routine. Instance and
 * IsDefineValid both call Init, which reads and verifies the file once and caches the result until
 * a save clears the cache flag. SaveLicenseDefine checks the incoming XML by loading it, stops the
 * service if it is running, writes a temporary file, swaps it in for the live one and restarts the
 * service. An instance can also hold the live file open through Lock until Unlock or Dispose is
 * called.
 */
using Misaria.Norterel.Standalone.Common.Environment;
using Misaria.Norterel.Standalone.Common.Security.Signature;
using Misaria.Norterel.Standalone.Common.Util;
using Misaria.Norterel.Standalone.Common.YubiKey.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Misaria.Norterel.Standalone.Common.Define
{
    [XmlRoot("StandaloneLicense")]
    public class StandaloneLicenseDefine : IDisposable
    {
        private FileStream defineFileLockStream = null;

        /// <summary>
        /// 共有設定ファイル名
        /// </summary>
        private const string settingFileName = "LicenseDefine.xml";

        /// <summary>
        /// ライセンスの設定ファイルパス
        /// </summary>
        public static string InternalSettingPath
        {
            get
            {
                return EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\LicenseDefine.xml";
            }
        }

        /// <summary>
        /// 一時保存用パス
        /// </summary>
        private static string TemporarySettingPath
        {
            get
            {
                return EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\LicenseDefine.xml.new";
            }
        }

        /// <summary>
        /// 以前のバージョン保存用パス
        /// </summary>
        private static string PreviousSettingPath
        {
            get
            {
                return EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\LicenseDefine.xml.prev";
            }
        }

        /// <summary>
        /// ライセンスをディスクに保存する
        /// </summary>
        /// <param name="xmlStream"></param>
        public static void SaveLicenseDefine(Stream xmlStream)
        {
            // The input is copied into memory so that it can be read twice, once for the check and
            // once for writing.
            using (MemoryStream destination = StreamUtils.ConvertStreamToMemoryStream(xmlStream))
            {
                destination.Seek(0, SeekOrigin.Begin);

                //チェック
                if (LoadLicenseDefine(destination) == null)
                {
                    throw new InvalidOperationException("Can't read LicenseDefine.");
                }

                //書き出し直前に位置調整。
                destination.Seek(0, SeekOrigin.Begin);

                // The running state is captured before stopping, so the finally block restarts the
                // service only if it was running to begin with.
                bool isServiceRunning = StandaloneServiceController.Running;
                try
                {
                    if (isServiceRunning)
                    {
                        //サービスが動いていたら、止める。
                        StandaloneServiceController.Stop();
                    }

                    //Temporaryに書き出してから
                    string dir = Path.GetDirectoryName(InternalSettingPath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Writing the whole content to the .new file first means a failed write leaves
                    // the current license file untouched.
                    using (FileStream fs = new FileStream(TemporarySettingPath, FileMode.Create))
                    {
                        destination.CopyTo(fs);
                    }

                    //準備ができたら、保存ファイルを移動する。
                    File.Delete(PreviousSettingPath);
                    if (File.Exists(InternalSettingPath))
                    {
                        File.Move(InternalSettingPath, PreviousSettingPath);
                    }

                    File.Move(TemporarySettingPath, InternalSettingPath);

                    File.Delete(PreviousSettingPath);
                }
                finally
                {
                    if (isServiceRunning)
                    {
                        //復帰時にはサービスを起動する。
                        StandaloneServiceController.Start();
                    }
                }
            }
            //保存を行ったのでキャッシュは無効化する。
            _isDefineValid = false;
        }

        /// <summary>
        /// 署名されたライセンスファイルの読み込み
        /// </summary>
        /// <param name="xmlStream"></param>
        /// <returns></returns>
        public static StandaloneLicenseDefine LoadLicenseDefine(Stream xmlStream)
        {
            return SignaturedXmlUtils.ReadSignaturedXml<StandaloneLicenseDefine>(xmlStream);
        }

        private static StandaloneLicenseDefine _define;
        private static bool _isDefineValid = false;

        /// <summary>
        /// ライセンスファイルの読み取り
        /// </summary>
        /// <returns></returns>
        private static bool Init()
        {
            try
            {
                // Once this flag is set, the cached result is returned without touching the disk.
                // SaveLicenseDefine clears it after a successful save, so the next access rereads
                // the file.
                if (_isDefineValid)
                {
                    //初期化済み？
                    return true;
                }

                if (File.Exists(InternalSettingPath) == false)
                {
                    //ライセンスファイルがない。
                    return false;
                }

                // FileShare.ReadWrite lets the file be read even while another handle, such as the
                // one opened by Lock, holds it.
                using (FileStream fs = new FileStream(InternalSettingPath, FileMode.Open, FileAccess.Read,FileShare.ReadWrite))
                {
                    _define = LoadLicenseDefine(fs);
                }
                _isDefineValid = true;
            }
            catch (Exception)
            {
                // A read or signature failure leaves the flag unset, so the next access retries
                // the load.
                return false;
            }
            return true;
        }

        /// <summary>
        /// ファイルをロックする。
        /// </summary>
        public void Lock()
        {
            // Opening with FileShare.Read lets others read the license file but not open it for
            // writing while this stream is held.
            defineFileLockStream = new System.IO.FileStream(StandaloneLicenseDefine.InternalSettingPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        }

        /// <summary>
        /// ファイルをロックしていたら解除する
        /// </summary>
        public void Unlock()
        {
            if (defineFileLockStream != null)
            {
                defineFileLockStream.Close();
                defineFileLockStream = null;
            }
        }

        /// <summary>
        /// Each access runs Init, so reading this property may load the file from disk.
        /// </summary>
        public static bool IsDefineValid
        {
            get
            {
                Init();
                return _isDefineValid;
            }
        }

        /// <summary>
        /// Returns whatever Init last cached, which is null if no load has ever succeeded.
        /// </summary>
        public static StandaloneLicenseDefine Instance
        {
            get
            {
                Init();
                return _define;
            }
        }

        /// <summary>
        /// 組織情報
        /// </summary>
        [XmlElement("Organization")]
        public OrganizationInfo Organization { get; set; }

        [XmlIgnore]
        public string OrganizationId
        {
            get
            {
                // These accessors read straight through the deserialized Organization element.
                return Organization.Id;
            }
        }

        [XmlIgnore]
        public string OrganizationName
        {
            get
            {
                return Organization.Name;
            }
        }

        /// <summary>
        /// ライセンスコード
        /// </summary>
        [XmlElement("LicenseCode")]
        public string LicenseCode { get; set; }

        /// <summary>
        /// YubiKeyリスト
        /// </summary>
        [XmlArray("YubiKeyList")]
        [XmlArrayItem("YubiKey")]
        public List<YubiKeyInnerData> YubiKeyList { get; set; }

        #region IDisposable Support
        private bool disposedValue = false; // 重複する呼び出しを検出するには

        /// <summary>
        /// Only a call with disposing set to true releases the file lock, and disposedValue makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Unlock();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
