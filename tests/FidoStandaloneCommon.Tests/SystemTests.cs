/*
 * Integration tests that change machine-wide state: config bundle export and import, license file
 * checks, credential provider registry keys under HKLM, the logon guard, uninstall protection and
 * audit event writing. Tests that change settings or credential directories run inside
 * PreserveData, and tests that write the registry call CpRegistryManager.Apply(false, false) in
 * finally to remove the provider keys. Registry checks open HKLM in the 64-bit view.
 */
using Microsoft.Win32;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Export;
using Misaria.Norterel.FidoStandalone.Common.License;
using Misaria.Norterel.FidoStandalone.Common.Logging;
using Misaria.Norterel.FidoStandalone.Common.Store;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FidoStandaloneCommon.Tests
{
    public class SystemTests
    {
        /// <summary>
        /// The provider list and filter list keys; the provider's CLSID is the subkey name under
        /// both.
        /// </summary>
        private const string CpKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        private const string FilterKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";
        private const string CpClsid = "{C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789}";

        public SystemTests() => TestEnv.Init();

        /// <summary>
        /// One TestEnv.Preserve scope covering the settings file and all three credential
        /// directories.
        /// </summary>
        private static IDisposable PreserveData() => TestEnv.Preserve(
            StandalonePathConst.SettingsFile, StandalonePathConst.CredentialDir,
            StandalonePathConst.AdminCredentialDir, StandalonePathConst.MasterCredentialDir);

        /// <summary>
        /// The explicit 64-bit view keeps a 32-bit test host from being redirected to WOW6432Node.
        /// </summary>
        private static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        private static bool KeyExists(string path)
        {
            using (var hklm = Hklm())
            using (var key = hklm.OpenSubKey(path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Reads a value on the provider list key itself, giving null if the key or the value is
        /// absent.
        /// </summary>
        private static object CpRootValue(string name)
        {
            using (var hklm = Hklm())
            using (var key = hklm.OpenSubKey(CpKey))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// A fixed registration time keeps the device data the same on every run.
        /// </summary>
        private static StandaloneDeviceCredential Device(string id) => new StandaloneDeviceCredential
        {
            CredentialId = id, PublicKey = "pk", PublicKeyAlgorithm = -7, Aaguid = "", DeviceName = "Master " + id,
            RegisteredAt = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), RegisteredBy = "admin",
        };

        [Fact]
        public void ConfigExportPreviewApplyAndTamperedBundleRefused()
        {
            // The bundle is written to a temp directory under the exporter's default file name.
            var file = Path.Combine(TestEnv.NewTempDir(), ConfigBundleExporter.GetDefaultFileName());
            ImportResult result = null;
            using (PreserveData())
            {
                try
                {
                    StandaloneSettingDefine.Save(new StandaloneSettingDefine
                    {
                        RpId = "export.test", IsCpEnabled = true, ForceFidoRegistrationOnFirstLogon = true, RequireAdminAuth = true,
                    });
                    // The exported state is non-default settings plus one master key.
                    new MasterCredentialStore(StandalonePathConst.MasterCredentialDir).RegisterDevice(Device("MK1"));
                    ConfigBundleExporter.WriteToFile(ConfigBundleExporter.Build(), file);

                    // the machine changes after the export
                    StandaloneSettingDefine.Save(new StandaloneSettingDefine());
                    // With the master directory gone, the import has no existing master file to
                    // overwrite, which the preview reports below.
                    Directory.Delete(StandalonePathConst.MasterCredentialDir, true);

                    // LoadPreview reads and checks the bundle without applying it: a valid HMAC,
                    // an RP id differing from the current default, one master device and no
                    // overwrite.
                    var preview = ConfigBundleImporter.LoadPreview(file);
                    Assert.Equal(ImportLoadErrorKind.None, preview.LoadErrorKind);
                    Assert.True(preview.HmacValid);
                    Assert.True(preview.RpIdChanged);
                    Assert.Equal(1, preview.MasterCredentialDeviceCount);
                    Assert.False(preview.MasterCredentialOverwrite);

                    // Apply writes the settings and the master file and registers the provider, as
                    // the registry check below confirms.
                    result = ConfigBundleImporter.Apply(preview);
                    Assert.True(result.Success, result.ErrorMessage);
                    var settings = StandaloneSettingDefine.Load();
                    Assert.Equal("export.test", settings.RpId);
                    Assert.True(settings.IsCpEnabled);
                    // no admin key on this machine: admin auth is forced off, the rest is kept
                    Assert.True(result.AdminAuthSettingForcedOff);
                    // RequireAdminAuth is saved false although the bundle set it true, while
                    // ForceFidoRegistrationOnFirstLogon keeps its value.
                    Assert.False(settings.RequireAdminAuth);
                    Assert.True(settings.ForceFidoRegistrationOnFirstLogon);
                    Assert.Equal("MK1", new MasterCredentialStore(StandalonePathConst.MasterCredentialDir).GetDevices().Single().CredentialId);
                    Assert.True(KeyExists(CpKey + "\\" + CpClsid));

                    // Changing one string without recomputing the HMAC makes the preview report
                    // HmacInvalid, and Apply on that preview fails.
                    File.WriteAllText(file, File.ReadAllText(file).Replace("export.test", "evil.test"));
                    var tampered = ConfigBundleImporter.LoadPreview(file);
                    Assert.Equal(ImportLoadErrorKind.HmacInvalid, tampered.LoadErrorKind);
                    Assert.False(ConfigBundleImporter.Apply(tampered).Success);

                    // Unparseable content is reported as FileReadFailed rather than as an HMAC
                    // error.
                    File.WriteAllText(file, "{ broken");
                    Assert.Equal(ImportLoadErrorKind.FileReadFailed, ConfigBundleImporter.LoadPreview(file).LoadErrorKind);
                }
                finally
                {
                    // Cleanup removes the provider registration and deletes the settings backup if
                    // Apply recorded one.
                    CpRegistryManager.Apply(false, false);
                    if (result?.SettingsBackupPath != null) File.Delete(result.SettingsBackupPath);
                }
            }
        }

        /// <summary>
        /// No file gives NotConfigured; a different format version or non-XML text gives
        /// FormatError; a well-formed license whose signature does not verify gives SignatureError.
        /// No case is operational.
        /// </summary>
        [Theory]
        [InlineData(null, LicenseStatus.NotConfigured, LicenseInvalidReason.None)]
        [InlineData("<License><FormatVersion>2</FormatVersion></License>", LicenseStatus.Invalid, LicenseInvalidReason.FormatError)]
        [InlineData("not xml", LicenseStatus.Invalid, LicenseInvalidReason.FormatError)]
        [InlineData("<License><FormatVersion>3</FormatVersion><LicenseId>L-1</LicenseId><LicenseType>0</LicenseType><LicenseCount>5</LicenseCount>"
                    + "<ExpiresAt>2099-12-31</ExpiresAt><Signature>AAAA</Signature></License>", LicenseStatus.Invalid, LicenseInvalidReason.SignatureError)]
        public void LicenceCheckRefusesMissingMalformedAndUnsignedFiles(string content, LicenseStatus status, LicenseInvalidReason reason)
        {
            var path = Path.Combine(TestEnv.NewTempDir(), "license.slcx");
            // In the null case no file is written, so Check sees a missing path.
            if (content != null) File.WriteAllText(path, content);
            var result = LicenseValidator.Check(path);
            Assert.Equal(status, result.Status);
            Assert.Equal(reason, result.InvalidReason);
            Assert.False(result.IsOperational);
        }

        [Fact]
        public void RegistrySwitchesAndLogonGuard()
        {
            using (PreserveData())
            {
                try
                {
                    // The first flag registers the provider and filter keys, the second sets
                    // ProhibitFallbacks to 1 on the list key; turning only the second off removes
                    // that value and keeps the keys.
                    CpRegistryManager.Apply(true, true);
                    Assert.True(KeyExists(CpKey + "\\" + CpClsid));
                    Assert.True(KeyExists(FilterKey + "\\" + CpClsid));
                    Assert.Equal(1, CpRootValue("ProhibitFallbacks"));
                    CpRegistryManager.Apply(true, false);
                    Assert.Null(CpRootValue("ProhibitFallbacks"));
                    Assert.True(KeyExists(CpKey + "\\" + CpClsid));

                    // no user key and no master key: the guard turns CP and secure mode off
                    CpRegistryManager.Apply(true, true);
                    StandaloneSettingDefine.Save(new StandaloneSettingDefine { IsCpEnabled = true, IsSecureModeEnabled = true });
                    Assert.False(CpLogonGuard.HasAnyLoginCredential());
                    // DisableCpIfNoCredential turns both settings off and removes the provider,
                    // filter and ProhibitFallbacks entries, as the checks below confirm.
                    Assert.Equal(CpLogonGuard.AutoDisableResult.Disabled, CpLogonGuard.DisableCpIfNoCredential());
                    var settings = StandaloneSettingDefine.Load();
                    Assert.False(settings.IsCpEnabled || settings.IsSecureModeEnabled);
                    Assert.False(KeyExists(CpKey + "\\" + CpClsid));
                    Assert.False(KeyExists(FilterKey + "\\" + CpClsid));
                    Assert.Null(CpRootValue("ProhibitFallbacks"));

                    // One master key is enough for HasAnyLoginCredential, and the guard then
                    // reports NoChange.
                    new MasterCredentialStore(StandalonePathConst.MasterCredentialDir).RegisterDevice(Device("MK1"));
                    Assert.True(CpLogonGuard.HasAnyLoginCredential());
                    Assert.Equal(CpLogonGuard.AutoDisableResult.NoChange, CpLogonGuard.DisableCpIfNoCredential());

                    // uninstall protection flags the product's existing uninstall key
                    var uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductInfoDefine.InternalSetting.ProductRegistryKey;
                    // The key is created first; SystemComponent is 1 while protected and absent
                    // once protection is turned off.
                    Registry.LocalMachine.CreateSubKey(uninstallKey).Dispose();
                    CpRegistryManager.SetUninstallProtected(true);
                    using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey)) Assert.Equal(1, key.GetValue("SystemComponent"));
                    CpRegistryManager.SetUninstallProtected(false);
                    using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey)) Assert.Null(key.GetValue("SystemComponent"));
                }
                finally
                {
                    // Runs even after a failed assert, so the provider registration is always
                    // removed.
                    CpRegistryManager.Apply(false, false);
                }
            }
        }

        [Fact]
        public void AuditEventsReachTheEventLog()
        {
            // One authentication failure and one master key registration are written, then every
            // file under TestEnv.EventLogDir is read, so the logger writes to files in this test
            // environment.
            NorteRelEventLogger.WriteFidoAuthFailure(
                NorteRelEventLogger.Fido2EventCode.ErrorPin, "wrong PIN", "alice", 2, "YubiKey 5", "dev-1",
                fromClient: "CLIENT-PC", sid: "S-1-12-1-1-2-3-4");
            NorteRelEventLogger.WriteMasterKeyRegistered("Master A", "PC\\admin", 1);

            var entries = Directory.GetFiles(TestEnv.EventLogDir, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
            // Exactly one entry must carry the failure text, and it must also hold the event code,
            // the user with the expected domain prefix and the client name.
            var auth = entries.Single(e => e.Contains("FIDO authentication failed (wrong PIN)."));
            Assert.Contains("1110", auth);
            Assert.Contains("User: AzureAD\\alice", auth);
            Assert.Contains("CLIENT-PC", auth);
            Assert.Contains(entries, e => e.Contains("Master A"));
        }
    }
}
