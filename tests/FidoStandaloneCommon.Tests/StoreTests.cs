/*
 * Tests the standalone on-disk stores one by one: settings, per-user credential files, the master
 * key store, recovery codes, the logon password cache, the SID-to-name cache and the in-memory
 * challenge store. Tests that touch a fixed machine path run inside a TestEnv.Preserve scope,
 * while the credential stores get a fresh directory from TestEnv.NewTempDir. Besides the normal
 * path, the assertions cover missing or corrupt files, duplicates, limits, unknown ids and removal
 * of the last entry.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.Fls.Fido.Connector.Local;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace FidoStandaloneCommon.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so TestEnv.Init runs before every test in
        /// the class.
        /// </summary>
        public StoreTests() => TestEnv.Init();

        /// <summary>
        /// Only the id and name vary; the ids used are valid base64url, which the sign count update
        /// below depends on.
        /// </summary>
        private static StandaloneDeviceCredential Device(string id, string name = "Key") => new StandaloneDeviceCredential
        {
            CredentialId = id,
            PublicKey = "pk",
            PublicKeyAlgorithm = -7,
            Aaguid = string.Empty,
            DeviceName = name,
            RegisteredAt = DateTime.UtcNow,
            RegisteredBy = "admin",
        };

        [Fact]
        public void SettingsSaveLoadAndDefaultsWhenMissingOrBroken()
        {
            using (TestEnv.Preserve(StandalonePathConst.SettingsFile))
            {
                // With no settings file, Load falls back to the default RP id.
                Assert.Equal(StandaloneSettingDefine.DefaultRpId, StandaloneSettingDefine.Load().RpId);

                StandaloneSettingDefine.Save(new StandaloneSettingDefine { RpId = "rp.test", IsCpEnabled = true, AllowLogonWithoutCredential = "Allowed" });
                var loaded = StandaloneSettingDefine.Load();
                Assert.Equal("rp.test", loaded.RpId);
                Assert.True(loaded.IsCpEnabled);
                // The mode is stored as the enum's name string, so the saved value equals the
                // enum's ToString.
                Assert.Equal(AllowLogonWithoutCredentialMode.Allowed.ToString(), loaded.AllowLogonWithoutCredential);

                // A corrupt file does not throw; Load returns the defaults again.
                File.WriteAllText(StandalonePathConst.SettingsFile, "{ not json");
                Assert.Equal(StandaloneSettingDefine.DefaultRpId, StandaloneSettingDefine.Load().RpId);
            }
        }

        [Fact]
        public void CredentialStoreRegisterListRenameSignCountRemove()
        {
            var dir = TestEnv.NewTempDir();
            var store = new CredentialFileStore(dir);
            // The user id is the UTF-8 bytes of a SID string, and the expected file name is that
            // same string plus .cred.enc.
            var user = new PublicKeyCredentialUserEntity { Id = Encoding.UTF8.GetBytes("S-1-5-21-1-2-3-1001"), Name = "u", DisplayName = "PC\\u" };
            var path = Path.Combine(dir, "S-1-5-21-1-2-3-1001.cred.enc");

            Assert.True(store.RegisterDevice(user, Device("AAAA")));
            Assert.True(store.RegisterDevice(user, Device("BBBB")));
            // Devices come back in the order they were registered.
            Assert.Equal(new[] { "AAAA", "BBBB" }, store.GetDevices(user).Select(d => d.CredentialId));
            // Plain JSON would store the display name's backslash escaped as a double backslash,
            // so its absence shows the content is not plain JSON.
            Assert.DoesNotContain("PC\\\\u", File.ReadAllText(path)); // DPAPI-protected, not plain JSON

            Assert.True(store.UpdateDeviceName(user, "BBBB", "Renamed"));
            // The sign count is addressed by the decoded credential id bytes, while rename and
            // removal take the id string.
            Assert.True(store.UpdateSignCount(user, WebSafeBase64Converter.Decode("BBBB"), 42));
            var b = store.GetDevices(user).Single(d => d.CredentialId == "BBBB");
            Assert.Equal("Renamed", b.DeviceName);
            Assert.Equal(42, b.SignCount);
            // An unknown credential id returns false instead of throwing.
            Assert.False(store.UpdateDeviceName(user, "CCCC", "x"));

            Assert.True(store.RemoveCredentialById(user, "AAAA"));
            // Removing the same id twice returns false the second time.
            Assert.False(store.RemoveCredentialById(user, "AAAA"));
            // The file stays while one device remains and is deleted once the last one is removed.
            Assert.True(File.Exists(path));
            Assert.True(store.RemoveCredentialById(user, "BBBB"));
            Assert.False(File.Exists(path));
            // A user whose file is gone gets an empty list, not an error.
            Assert.Empty(store.GetDevices(user));
        }

        [Fact]
        public void MasterStoreHoldsThreeKeysAndRefusesDuplicates()
        {
            var dir = TestEnv.NewTempDir();
            // The master store accepts at most three keys; a duplicate id and a fourth key both
            // throw InvalidOperationException, told apart by the marker text that only the limit
            // message contains.
            var store = new MasterCredentialStore(dir);
            Assert.True(store.RegisterDevice(Device("M1")));
            var dup = Assert.Throws<InvalidOperationException>(() => store.RegisterDevice(Device("M1")));
            Assert.DoesNotContain("上限", dup.Message);
            Assert.True(store.RegisterDevice(Device("M2")));
            Assert.True(store.RegisterDevice(Device("M3")));
            var limit = Assert.Throws<InvalidOperationException>(() => store.RegisterDevice(Device("M4")));
            Assert.Contains("上限", limit.Message);
            // Count stays at three after both refused registrations.
            Assert.Equal(3, store.Count);
            Assert.True(File.Exists(Path.Combine(dir, "master.cred.enc")));

            // the file is the "master" user's, as the exporter and importer read it
            var asUser = new CredentialFileStore(dir).GetDevices(new PublicKeyCredentialUserEntity { Id = Encoding.UTF8.GetBytes(StandalonePathConst.MasterUserId) });
            // The master file is read through CredentialFileStore under the master user id, so
            // both stores share one file format.
            Assert.Equal(3, asUser.Count);

            Assert.True(store.RemoveCredentialById("M1"));
            // Removing one key frees a slot, so a fourth id is accepted.
            Assert.True(store.RegisterDevice(Device("M4")));
        }

        [Fact]
        public void RecoveryCodesGenerateVerifyAndMarkUsed()
        {
            using (TestEnv.Preserve(StandalonePathConst.RecoveryCodesFile))
            {
                // Before any codes are saved, Verify reports NotIssued rather than NotMatched.
                Assert.Equal(RecoveryCodeVerifyStatus.NotIssued, RecoveryCodeManager.Verify(MachineRecoveryCodeStore.Load(), "ABCD-EFGH-JKMN", "local").Status);

                // Generate takes a SID, a count of 3 and a further number, and returns the entries
                // to store separately from the plain codes.
                var (codes, plainCodes) = RecoveryCodeManager.Generate("S-1-5-21-1-2-3-500", 3, 1000);
                var plain = plainCodes.ToArray();
                Assert.Equal(3, plain.Distinct().Count());
                // Stored entries keep only a hash and a salt, and neither contains any plain code.
                Assert.All(codes.Codes, c => Assert.DoesNotContain(plain, p => c.Hash.Contains(p) || c.Salt.Contains(p)));
                MachineRecoveryCodeStore.Save(codes);
                // The saved file does not contain a plain code either.
                Assert.DoesNotContain(plain[1], File.ReadAllText(StandalonePathConst.RecoveryCodesFile));

                var stored = MachineRecoveryCodeStore.Load();
                Assert.Equal(3, RecoveryCodeManager.RemainingCount(stored));
                var ok = RecoveryCodeManager.Verify(stored, plain[1], "local");
                Assert.Equal(RecoveryCodeVerifyStatus.Succeeded, ok.Status);
                // Verify returns the matching entry, here the second, whose id is later passed to
                // MarkUsed.
                Assert.Equal(stored.Codes[1].Id, ok.MatchedEntry.Id);
                // verifying does not use the code up
                Assert.Equal(3, RecoveryCodeManager.RemainingCount(MachineRecoveryCodeStore.Load()));
                // A well-formed but wrong code is NotMatched.
                Assert.Equal(RecoveryCodeVerifyStatus.NotMatched, RecoveryCodeManager.Verify(stored, "ZZZZ-ZZZZ-ZZZZ", "local").Status);

                // MarkUsed is a separate step that records a time, a source and a SID in the file;
                // the remaining count then drops from 3 to 2.
                Assert.True(MachineRecoveryCodeStore.MarkUsed(ok.MatchedEntry.Id, DateTime.UtcNow, "local", "S-1-5-21-1-2-3-1001"));
                stored = MachineRecoveryCodeStore.Load();
                Assert.Equal(2, RecoveryCodeManager.RemainingCount(stored));
                // Verifying a code already marked used gives AlreadyUsed, not NotMatched.
                Assert.Equal(RecoveryCodeVerifyStatus.AlreadyUsed, RecoveryCodeManager.Verify(stored, plain[1], "local").Status);

                // Saving null leaves the machine with no codes issued.
                MachineRecoveryCodeStore.Save(null);
                Assert.False(MachineRecoveryCodeStore.IsIssued());
            }
        }

        [Fact]
        public void LogonPasswordCacheRegisterReadRemove()
        {
            using (TestEnv.Preserve(StandalonePathConst.LogonPasswordFile))
            {
                // A five-byte credential id and a 32-byte secret of 0 to 31; the same secret is
                // needed again to decrypt the password.
                var credId = new byte[] { 1, 2, 3, 4, 5 };
                var secret = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
                const string sid = "S-1-5-21-7-8-9-1001";

                Assert.True(LogonPasswordManager.Register(credId, sid, "P@ssw0rd!", secret));
                // Adds a second entry for the same credential, bound to a remote client name.
                Assert.True(LogonPasswordManager.RegisterWithRemoteClientName(credId, sid, "Remote#1", "CLIENT-PC"));

                var raw = File.ReadAllBytes(StandalonePathConst.LogonPasswordFile);
                // Neither the SID nor the property name CryptedPassword appears in the raw bytes,
                // so the cache is not stored as readable JSON.
                Assert.DoesNotContain(sid, Encoding.UTF8.GetString(raw));
                Assert.DoesNotContain("CryptedPassword", Encoding.UTF8.GetString(raw));

                var item = LogonPasswordManager.GetLogonInfo(credId);
                Assert.Equal(sid, item.Sid);
                Assert.Equal("P@ssw0rd!", LogonPasswordManager.DecryptPassword(item.CryptedPassword, secret));
                var remote = LogonPasswordManager.GetRemoteLogonInfo(credId, "CLIENT-PC");
                // The remote password is decrypted with the credential id and client name instead
                // of the secret, and a different client name finds no entry.
                Assert.Equal("Remote#1", LogonPasswordManager.DecryptWithRemoteMachineName(remote.RemoteMachineCryptedPassword, credId, "CLIENT-PC"));
                Assert.Null(LogonPasswordManager.GetRemoteLogonInfo(credId, "OTHER-PC"));

                // RemoveLogonInfo clears only the local entry; the remote one survives until
                // RemoveLogonInfoBySid, which reports one entry removed.
                Assert.True(LogonPasswordManager.RemoveLogonInfo(credId));
                Assert.Null(LogonPasswordManager.GetLogonInfo(credId));
                Assert.Equal(1, LogonPasswordManager.RemoveLogonInfoBySid(sid));
                Assert.Null(LogonPasswordManager.GetRemoteLogonInfo(credId, "CLIENT-PC"));
            }
        }

        [Fact]
        public void SidNameCacheMergesAndLooksUpBothWays()
        {
            using (TestEnv.Preserve(StandalonePathConst.SidNameCacheFile))
            {
                // A later merge overwrites the name for an existing SID, and a null name leaves
                // that SID without a name.
                SidNameCache.Merge(new[] { new KeyValuePair<string, string>("S-1-5-21-1-2-3-1001", "PC\\alice") });
                SidNameCache.Merge(new[]
                {
                    new KeyValuePair<string, string>("S-1-5-21-1-2-3-1002", "PC\\bob"),
                    new KeyValuePair<string, string>("S-1-5-21-1-2-3-1001", "PC\\alice2"),
                    new KeyValuePair<string, string>("S-1-5-21-1-2-3-1003", null),
                });
                // SID lookup ignores case.
                Assert.Equal("PC\\alice2", SidNameCache.Lookup("s-1-5-21-1-2-3-1001"));
                Assert.Equal("PC\\bob", SidNameCache.Lookup("S-1-5-21-1-2-3-1002"));
                Assert.Null(SidNameCache.Lookup("S-1-5-21-1-2-3-1003"));
                // Name lookup ignores case and surrounding spaces, and the overwritten old name no
                // longer maps to any SID.
                Assert.Equal("S-1-5-21-1-2-3-1002", SidNameCache.LookupSidByName(" pc\\BOB "));
                Assert.Null(SidNameCache.LookupSidByName("PC\\alice"));
            }
        }

        [Fact]
        public void ChallengeIsConsumedOnceAndExpires()
        {
            using (var store = new OnMemoryChallengeStore())
            {
                var user = Encoding.UTF8.GetBytes("S-1-5-21-1-2-3-1001");
                var challenge = store.CreateChallenge(user);
                // Challenges are 32 bytes long.
                Assert.Equal(32, challenge.Length);
                // A challenge is bound to the user it was created for; another user's id does not
                // match it.
                Assert.False(store.ConsumeMatchingChallenge(Encoding.UTF8.GetBytes("other"), challenge));
                // Matching compares content, so a clone is accepted; a successful match consumes
                // the challenge, so the repeat attempt fails.
                Assert.True(store.ConsumeMatchingChallenge(user, (byte[])challenge.Clone()));
                Assert.False(store.ConsumeMatchingChallenge(user, challenge));

                // With a 50 ms lifetime and a 150 ms sleep, the challenge created in between has
                // expired and is refused.
                store.ExpirationSpan = TimeSpan.FromMilliseconds(50);
                var old = store.CreateChallenge(user);
                Thread.Sleep(150);
                Assert.False(store.ConsumeMatchingChallenge(user, old));
            }
        }
    }
}
