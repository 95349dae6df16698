/*
 * Loads the standalone settings file and the license check result into two properties, and GetView
 * calls Initialize to refresh them before creating each view. A failure in either load is caught
 * and leaves default settings and a NotConfigured license in place.
 */
using log4net;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Controller
{
    public class StandaloneCpProviderController
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(StandaloneCpProviderController));

        /// <summary>Standalone settings loaded at initialization.</summary>
        public Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine Settings { get; private set; }

        /// <summary>License check result loaded at initialization.</summary>
        public Norterel.FidoStandalone.Common.License.LicenseCheckResult LicenseResult { get; private set; }

        /// <summary>Initialization loading settings and the license.
        /// Tolerates corrupted settings by falling back to defaults.</summary>
        public void Initialize()
        {
            try
            {
                // Both values are set inside one try block, so if the license check throws after
                // the settings loaded, the catch also replaces those settings with defaults.
                Settings = LoadSettings();
                LicenseResult = Norterel.FidoStandalone.Common.License.LicenseValidator.Check();
                logger.Info($"StandaloneCpProviderController initialization completed. LicenseStatus={LicenseResult.Status}");
            }
            catch (System.Exception ex)
            {
                logger.Warn("StandaloneCpProviderController initialization failed. Using default settings.", ex);
                Settings = new Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine();
                LicenseResult = new Norterel.FidoStandalone.Common.License.LicenseCheckResult(
                    Norterel.FidoStandalone.Common.License.LicenseStatus.NotConfigured, null, 0,
                    Norterel.FidoStandalone.Common.License.LicenseInvalidReason.None, false, false);
            }
        }

        private static Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine LoadSettings()
        {
            string settingsFile = Norterel.FidoStandalone.Common.Define.StandalonePathConst.SettingsFile;
            if (System.IO.File.Exists(settingsFile))
            {
                string json = System.IO.File.ReadAllText(settingsFile, System.Text.Encoding.UTF8);
                // Malformed JSON throws and lands in the catch in Initialize. An empty document or
                // a literal null deserializes to null, which yields default settings here.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine>(json)
                       ?? new Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine();
            }
            // A missing settings file is not an error: defaults are returned and Initialize still
            // runs the license check.
            return new Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine();
        }
    }
}
