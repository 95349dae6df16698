/*
 * Integration tests that run the real service in-process through TestService and drive it through
 * its WCF client. DataFolder preserves the data folder once for the whole test class, and each
 * test then builds a RunningService that empties BaseDir, sends Mono's event log to a fresh folder
 * and starts the service. TestKey acts as a software authenticator: it reads the JSON parameters
 * the service returns and builds the registration or assertion it expects, so every flow runs
 * Start or RequestChallenge, then TestKey, then Finish or Verify. Results are checked through the
 * client and also by reading stores, settings, licence files and event log entries directly from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fido2.Tests;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using Misaria.Norterel.FidoStandalone.Service;
using Misaria.Norterel.FidoStandalone.Service.Util;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using PeterO.Cbor;
using TestSupport;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// Moves the real data folder aside while the tests run and puts it back afterwards.
    /// </summary>
    public sealed class DataFolder : IDisposable
    {
        /// <summary>
        /// Built when xUnit creates the class fixture, so BaseDir is set aside once before the
        /// first test of ServiceTests and put back after the last one, not around each test.
        /// </summary>
        private readonly Preserved _preserved = new Preserved(StandalonePathConst.BaseDir);

        public void Dispose() => _preserved.Dispose();
    }

    /// <summary>
    /// The service started through its own OnStart on an empty data folder, with a client made by
    /// StandaloneServiceAccessHelper; audit events go to a folder of their own.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        private readonly TestService _service = new TestService();
        /// <summary>
        /// A new folder per instance, so EventIds only ever sees events written by this service run
        /// and never those of an earlier test.
        /// </summary>
        private readonly string _eventDir = Path.Combine(Path.GetTempPath(), "svc-events-" + Guid.NewGuid().ToString("N"));
        private IStandaloneWcfService _client;
        /// <summary>
        /// Makes Stop idempotent: StartAndStop stops explicitly and then Dispose calls Stop again
        /// at the end of the using block, which returns at once.
        /// </summary>
        private bool _stopped;

        /// <summary>
        /// Made on first use: Mono's client connects when the channel is made, and its server reads
        /// connections one at a time, so an unused channel would hold back every later one.
        /// </summary>
        public IStandaloneWcfService Client => _client ?? (_client = StandaloneServiceAccessHelper.CreateClient());

        public RunningService()
        {
            // Deletes the contents rather than BaseDir itself, so each test starts with no
            // credentials, tokens, settings or licence left by an earlier test, while the folder
            // preserved by DataFolder stays in place.
            if (Directory.Exists(StandalonePathConst.BaseDir))
            {
                foreach (string dir in Directory.GetDirectories(StandalonePathConst.BaseDir)) Directory.Delete(dir, true);
                foreach (string file in Directory.GetFiles(StandalonePathConst.BaseDir)) File.Delete(file);
            }
            // Must be set before RunStart so the event log the service opens writes into this
            // instance's folder; being process-wide, it also redirects any later writer in the
            // process.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _eventDir);
            _service.RunStart();
        }

        /// <summary>Ids of the audit events written so far</summary>
        public List<int> EventIds()
        {
            // Each .log file under the Application folder is read as one entry; First throws if a
            // file has no InstanceID line. A missing folder, as before any event is written, gives
            // an empty list rather than an error.
            string dir = Path.Combine(_eventDir, "Application");
            if (!Directory.Exists(dir)) return new List<int>();
            return Directory.GetFiles(dir, "*.log")
                .Select(f => File.ReadAllLines(f).First(l => l.StartsWith("InstanceID: ")))
                .Select(l => int.Parse(l.Substring("InstanceID: ".Length)))
                .ToList();
        }

        public bool WaitForEvent(int id, int timeoutMs)
        {
            // Polls every 200 ms: a timeout of 10000 gives up to 50 checks, then one more after
            // the loop, so an event written during the last sleep is still found.
            for (int waited = 0; waited < timeoutMs; waited += 200)
            {
                if (EventIds().Contains(id)) return true;
                Thread.Sleep(200);
            }
            return EventIds().Contains(id);
        }

        public void Stop()
        {
            if (_stopped) return;
            _stopped = true;
            // The client is closed only if Client was ever read, and before RunStop, so no open
            // channel is left when the service goes down.
            if (_client != null) StandaloneServiceAccessHelper.CloseClient(_client);
            _service.RunStop();
        }

        public void Dispose() => Stop();
    }

    /// <summary>A software P-256 authenticator: registration and assertion data as a security key returns them.</summary>
    internal sealed class TestKey
    {
        /// <summary>
        /// The authenticator-data flag bits from WebAuthn: user present, user verified, attested
        /// credential data included.
        /// </summary>
        public const byte UP = 0x01, UV = 0x04, AT = 0x40;

        /// <summary>
        /// Each TestKey has its own pair, so four keys in one test are four distinct authenticators
        /// to the service.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _pair = SoftKey.NewKey();

        /// <summary>
        /// The 16 bytes of a new Guid give a credential id that differs for each key.
        /// </summary>
        public byte[] CredentialId { get; } = Guid.NewGuid().ToByteArray();

        /// <summary>
        /// The web-safe base64 form is the one compared against ids inside the service's JSON
        /// parameters and the stores' device records.
        /// </summary>
        public string CredentialIdText => Misaria.Norterel.Fido2.Utils.Encoding.WebSafeBase64Converter.Encode(CredentialId);

        private static byte[] AuthData(string rpId, byte flags, int signCount, byte[] attested)
        {
            // BitConverter gives the host's byte order; reversing it gives the big-endian four
            // bytes authData needs on a little-endian host, e.g. 1 becomes 00 00 00 01.
            byte[] count = BitConverter.GetBytes(signCount).Reverse().ToArray();
            // authData is SHA-256(rpId) (32 bytes), one flags byte, the four-byte count, then the
            // attested data, which is empty for assertions.
            return SoftKey.Sha256(Encoding.UTF8.GetBytes(rpId)).Concat(new[] { flags }).Concat(count).Concat(attested).ToArray();
        }

        /// <summary>attestationObject (CTAP2 keys 1..3, "none") answering a StartRegister* response</summary>
        public StandaloneAttestationData Attest(string registerParameterJson, byte flags = UP | UV | AT)
        {
            StandaloneRegisterParams p = StandaloneRegisterParams.Deserialize(registerParameterJson);
            // COSE algorithm -7 is ES256, matching the P-256 pair signed with SHA-256.
            byte[] coseKey = SoftKey.CoseKey((ECPublicKeyParameters)_pair.Public, -7).EncodeToBytes();
            // Attested credential data: a 16-byte AAGUID of zeros, a two-byte big-endian id length
            // (0, 16), the credential id, then the COSE public key.
            byte[] attested = new byte[16].Concat(new[] { (byte)0, (byte)CredentialId.Length }).Concat(CredentialId).Concat(coseKey).ToArray();
            // CTAP2 map keys 1, 2 and 3 carry fmt, authData and attStmt; the "none" format goes
            // with an empty statement map.
            CBORObject att = CBORObject.NewMap().Add(1, "none").Add(2, AuthData(p.RpId, flags, 0, attested)).Add(3, CBORObject.NewMap());
            return new StandaloneAttestationData
            {
                CredentialId = CredentialId,
                ClientDataJson = Encoding.UTF8.GetBytes(p.BuildClientDataJson()),
                AttestationObject = att.EncodeToBytes(),
            };
        }

        /// <summary>Assertion answering a RequestChallenge response, signed over authData‖SHA-256(clientData)</summary>
        public StandaloneAssertionData Assert(string authParameterJson, string rpId = null, bool badSignature = false)
        {
            StandaloneAuthParams p = StandaloneAuthParams.Deserialize(authParameterJson);
            byte[] clientData = Encoding.UTF8.GetBytes(p.BuildClientDataJson());
            // The rpId argument changes only the hash inside authData; the client data still comes
            // from the service's parameters, which is what produces RpIdHashMismatch.
            byte[] authData = AuthData(rpId ?? p.RpId, UP | UV, 1, new byte[0]);
            // With badSignature the key still makes a well-formed ECDSA signature, but over a
            // single byte instead of authData plus the client-data hash, so only the signature
            // check can fail.
            byte[] signed = badSignature ? new byte[] { 1 } : authData.Concat(SoftKey.Sha256(clientData)).ToArray();
            return new StandaloneAssertionData
            {
                CredentialId = CredentialId,
                ClientDataJson = clientData,
                AuthenticatorData = authData,
                Signature = SoftKey.Sign((ECPrivateKeyParameters)_pair.Private, signed),
            };
        }
    }

    /// <summary>
    /// A new RunningService per test starts the service on an empty BaseDir, so tests do not depend
    /// on each other's order.
    /// </summary>
    public class ServiceTests : IClassFixture<DataFolder>
    {
        private const string Sid = "S-1-5-21-1000-2000-3000-1001";
        private const string AdminSid = "S-1-5-21-1000-2000-3000-500";

        private static PublicKeyCredentialUserEntity User(string sid) =>
            new PublicKeyCredentialUserEntity { Id = Encoding.UTF8.GetBytes(sid), Name = sid };

        /// <summary>
        /// One full self-registration round trip; the helper asserts FinishRegister succeeded, so
        /// callers get a key already known to the service.
        /// </summary>
        private static TestKey RegisterUserKey(IStandaloneWcfService client, string sid)
        {
            var key = new TestKey();
            Assert.True(client.FinishRegister(sid, key.Attest(client.StartRegister(sid).RegisterParameterJson)));
            return key;
        }

        [Fact]
        public void StartAndStop()
        {
            using (var svc = new RunningService())
            {
                Assert.False(svc.Client.GetRecoveryCodeStatus().Issued);
                // Start alone is expected to write the admin token that later tests pass to
                // protected calls.
                Assert.False(string.IsNullOrEmpty(AdminApiToken.ReadToken()));
                Assert.True(File.Exists(StandalonePathConst.SettingsFile));
                // settings.json is held open read-only: no writer gets in.
                Assert.Throws<IOException>(() => new FileStream(StandalonePathConst.SettingsFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose());
                // Start and stop each leave an event id in this run's folder, checked after each
                // step.
                Assert.Contains(2900, svc.EventIds());

                svc.Stop();
                Assert.Contains(2901, svc.EventIds());
                // The same write-open that threw while the service ran must now succeed, showing
                // that the settings handle is released on stop.
                new FileStream(StandalonePathConst.SettingsFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose();
            }
        }

        [Fact]
        public void LogonVerifiesTheAssertion()
        {
            using (var svc = new RunningService())
            {
                IStandaloneWcfService client = svc.Client;
                TestKey key = RegisterUserKey(client, Sid);

                StandaloneAuthParamResponse challenge = client.RequestChallenge(Sid);
                // The fresh challenge must list the registered key among its allowed credentials.
                Assert.Contains(key.CredentialIdText, StandaloneAuthParams.Deserialize(challenge.AuthParameterJson).AllowCredentialIds);
                StandaloneAssertionData good = key.Assert(challenge.AuthParameterJson);
                StandaloneVerifyResult ok = client.VerifyAssertion(Sid, good, null);
                Assert.True(ok.Success, ok.ErrorMessage);
                // Null here because no password cache has been written for this key yet; the same
                // call returns it at the end of the test.
                Assert.Null(ok.CryptedPasswordHmac);

                // Entries are evaluated in order. The first replays the assertion already
                // accepted, and the test expects ChallengeMismatch for it. Each later entry
                // requests a fresh challenge first, so only the deliberate fault differs.
                var refused = new[]
                {
                    (client.VerifyAssertion(Sid, good, null), AssertionVerifyFailureReason.ChallengeMismatch),
                    (client.VerifyAssertion(Sid, key.Assert(client.RequestChallenge(Sid).AuthParameterJson, badSignature: true), null), AssertionVerifyFailureReason.SignatureInvalid),
                    (client.VerifyAssertion(Sid, key.Assert(client.RequestChallenge(Sid).AuthParameterJson, rpId: "evil.example"), null), AssertionVerifyFailureReason.RpIdHashMismatch),
                };
                foreach (var (result, reason) in refused)
                {
                    Assert.False(result.Success);
                    Assert.Equal(reason, result.VerifyFailureReason);
                }

                // The password cache written by the credential provider comes back with the logon.
                byte[] hmacSecret = SoftKey.Sha256(new byte[] { 7 });
                // Written in-process straight under BaseDir, not through the client; the service
                // picks it up on the next successful verify of this credential.
                Assert.True(LogonPasswordManager.Register(key.CredentialId, Sid, "Passw0rd!", hmacSecret));
                StandaloneVerifyResult cached = client.VerifyAssertion(Sid, key.Assert(client.RequestChallenge(Sid).AuthParameterJson), null);
                Assert.True(cached.Success, cached.ErrorMessage);
                // The cache comes back encrypted and only the same hmacSecret given at
                // registration decrypts it.
                Assert.Equal("Passw0rd!", LogonPasswordManager.DecryptPassword(cached.CryptedPasswordHmac, hmacSecret));
            }
        }

        [Fact]
        public void UserKeysRegisterAndDelete()
        {
            using (var svc = new RunningService())
            {
                IStandaloneWcfService client = svc.Client;
                TestKey own = RegisterUserKey(client, Sid);
                var byAdmin = new TestKey();
                // The admin path registers for the same SID through StartRegisterForUser; the
                // store then marks each record by who registered it.
                Assert.True(client.FinishRegister(Sid, byAdmin.Attest(client.StartRegisterForUser(Sid).RegisterParameterJson)));

                var store = new CredentialFileStore(StandalonePathConst.CredentialDir);
                List<StandaloneDeviceCredential> devices = store.GetDevices(User(Sid));
                Assert.Equal("self", devices.Single(d => d.CredentialId == own.CredentialIdText).RegisteredBy);
                Assert.Equal("admin", devices.Single(d => d.CredentialId == byAdmin.CredentialIdText).RegisteredBy);
                // A new registration lists the key already held in ExcludeCredentials, so the same
                // authenticator is not registered twice.
                Assert.Contains(own.CredentialIdText, StandaloneRegisterParams.Deserialize(client.StartRegister(Sid).RegisterParameterJson).ExcludeCredentials);

                string token = AdminApiToken.ReadToken();
                // Without the admin token, deletion is refused and the key stays.
                Assert.False(client.DeleteCredential(Sid, own.CredentialIdText, null));
                Assert.True(client.DeleteCredential(Sid, own.CredentialIdText, token));
                Assert.Equal(new[] { byAdmin.CredentialIdText }, store.GetDevices(User(Sid)).Select(d => d.CredentialId));
                // A second delete of the same id returns false once it is gone.
                Assert.False(client.DeleteCredential(Sid, own.CredentialIdText, token));
            }
        }

        [Fact]
        public void MasterKeysUpToThree()
        {
            using (var svc = new RunningService())
            {
                IStandaloneWcfService client = svc.Client;
                var keys = new[] { new TestKey(), new TestKey(), new TestKey(), new TestKey() };
                // Every master registration is finished with a null third argument and AdminSid as
                // the acting admin.
                Func<TestKey, string, StandaloneMasterRegisterResult> finish = (k, json) => client.FinishRegisterForMaster(k.Attest(json), null, AdminSid);
                string token = AdminApiToken.ReadToken();
                Assert.False(client.StartRegisterForMaster("not-the-token").Success);

                Assert.True(finish(keys[0], client.StartRegisterForMaster(token).RegisterParameterJson).Success);
                Assert.True(finish(keys[1], client.StartRegisterForMaster(token).RegisterParameterJson).Success);
                // A key that is already a master key is refused as a duplicate even with a fresh,
                // valid start.
                Assert.Equal(MasterRegisterErrorKind.DuplicateCredential, finish(keys[0], client.StartRegisterForMaster(token).RegisterParameterJson).ErrorKind);

                // Two registrations started at two keys: the second to finish is the 4th and is refused.
                string third = client.StartRegisterForMaster(token).RegisterParameterJson;
                // Both starts are taken while only two master keys exist, so the cap is checked
                // again at finish: keys[2] becomes the third and keys[3] is refused.
                string fourth = client.StartRegisterForMaster(token).RegisterParameterJson;
                Assert.True(finish(keys[2], third).Success);
                Assert.Equal(MasterRegisterErrorKind.MaxCountExceeded, finish(keys[3], fourth).ErrorKind);
                // With three registered, starting a new master registration fails at once.
                Assert.False(client.StartRegisterForMaster(token).Success);

                var store = new MasterCredentialStore(StandalonePathConst.MasterCredentialDir);
                // Default names are numbered by registration order; the refused fourth left no
                // record.
                Assert.Equal(new[] { "Master Key", "Master Key (2)", "Master Key (3)" }, store.GetDevices().Select(d => d.DeviceName));
                // Rename and remove are both refused without the token and leave the store
                // unchanged.
                Assert.False(client.UpdateMasterDeviceName(keys[1].CredentialIdText, "Backup key", AdminSid, null));
                Assert.False(client.RemoveMasterDevice(keys[0].CredentialIdText, AdminSid, null));
                Assert.True(client.UpdateMasterDeviceName(keys[1].CredentialIdText, "Backup key", AdminSid, token));
                Assert.True(client.RemoveMasterDevice(keys[0].CredentialIdText, AdminSid, token));
                // keys[0] is removed and keys[1] renamed; the third keeps its numbered default
                // name.
                Assert.Equal(new[] { "Backup key", "Master Key (3)" }, store.GetDevices().Select(d => d.DeviceName));
            }
        }

        [Fact]
        public void RecoveryCodesLifecycle()
        {
            using (var svc = new RunningService())
            {
                IStandaloneWcfService client = svc.Client;
                string token = AdminApiToken.ReadToken();
                Assert.False(client.IssueRecoveryCodes(AdminSid, 2, "not-the-token").Success);
                Assert.False(client.GetRecoveryCodeStatus().Issued);
                StandaloneRecoveryCodeIssueResult issued = client.IssueRecoveryCodes(AdminSid, 2, token);
                Assert.True(issued.Success, issued.ErrorMessage);
                StandaloneRecoveryCodeStatus status = client.GetRecoveryCodeStatus();
                // Comparing one tuple checks all three status fields in a single assertion.
                Assert.Equal((true, 2, 2), (status.Issued, status.Remaining, status.Total));

                StandaloneVerifyResult verified = client.VerifyRecoveryCode(issued.PlainCodes[1], "client", Sid);
                Assert.True(verified.Success, verified.ErrorMessage);
                // A code that was never issued gives NotMatched, not a failure of the call.
                Assert.Equal(RecoveryCodeVerifyStatus.NotMatched, client.VerifyRecoveryCode("0000-0000-0000", "client", Sid).RecoveryCodeStatus);
                // Verifying alone does not use a code up; confirming with the matched id marks it
                // used, so Remaining falls from 2 to 1.
                Assert.True(client.ConfirmRecoveryCodeUsed(verified.MatchedRecoveryCodeId, "client", Sid));
                Assert.Equal(RecoveryCodeVerifyStatus.AlreadyUsed, client.VerifyRecoveryCode(issued.PlainCodes[1], "client", Sid).RecoveryCodeStatus);
                Assert.Equal(1, client.GetRecoveryCodeStatus().Remaining);

                Assert.False(client.RevokeRecoveryCodes(AdminSid, null));
                Assert.True(client.RevokeRecoveryCodes(AdminSid, token));
                Assert.False(client.GetRecoveryCodeStatus().Issued);
                // After revoking, even an unused code from the revoked set reports NotIssued.
                Assert.Equal(RecoveryCodeVerifyStatus.NotIssued, client.VerifyRecoveryCode(issued.PlainCodes[0], "client", Sid).RecoveryCodeStatus);
            }
        }

        [Fact]
        public void SaveSettingsNeedsTheAdminToken()
        {
            using (var svc = new RunningService())
            {
                // Sent with the token; the service keeps the secure-mode flag but not the rpId,
                // which stays at the default.
                StandaloneSettingDefine.SaveViaService(new StandaloneSettingDefine { IsSecureModeEnabled = true, RpId = "other.example" });
                StandaloneSettingDefine saved = StandaloneSettingDefine.Load();
                Assert.True(saved.IsSecureModeEnabled);
                Assert.Equal(StandaloneSettingDefine.DefaultRpId, saved.RpId);

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(new StandaloneSettingDefine { IsSecureModeEnabled = false });
                // Both a missing and a wrong token are refused, and the earlier saved value
                // remains.
                Assert.False(svc.Client.SaveSettings(json, null));
                Assert.False(svc.Client.SaveSettings(json, "not-the-token"));
                Assert.True(StandaloneSettingDefine.Load().IsSecureModeEnabled);
            }
        }

        [Fact]
        public void RemovedKeyLocksTheSession()
        {
            using (var svc = new RunningService())
            {
                // Off: a logon notification is not watched.
                svc.Client.NotifyLoggedOnDevice("hid-key-off", "user", "Key A");
                // A fixed three-second wait, since the expected outcome here is that no event
                // appears.
                Thread.Sleep(3000);
                Assert.DoesNotContain(2200, svc.EventIds());

                // With removal lock on, the next logon notification is watched, and the test
                // expects event 2200 within ten seconds.
                StandaloneSettingDefine.SaveViaService(new StandaloneSettingDefine { IsRemoveLockEnabled = true });
                svc.Client.NotifyLoggedOnDevice("hid-key-not-present", "user", "Key A");

                Assert.True(svc.WaitForEvent(2200, 10000));
            }
        }

        [Fact]
        public void LicenseGuardAndLogSweep()
        {
            using (var svc = new RunningService())
            {
                // No valid licence can exist here, so an invalid file has no backup to be restored from.
                File.WriteAllText(StandalonePathConst.LicenseFile, "<License><FormatVersion>3</FormatVersion></License>");
                // The test expects the guard to log 2912 on the invalid file while leaving it in
                // place and creating no backup.
                Assert.True(svc.WaitForEvent(2912, 10000));
                Assert.True(File.Exists(StandalonePathConst.LicenseFile));
                Assert.False(File.Exists(StandalonePathConst.LicenseBackupFile));
            }

            // A fixed today keeps the sweep independent of the clock: the two dated suffixes lie
            // 91 and 90 days before it.
            DateTime today = new DateTime(2026, 8, 12);
            Directory.CreateDirectory(StandalonePathConst.LogDir);
            string old = Path.Combine(StandalonePathConst.LogDir, "StandaloneLog.log.20260513");
            string kept = Path.Combine(StandalonePathConst.LogDir, "StandaloneLog.log.20260514");
            string current = Path.Combine(StandalonePathConst.LogDir, "Other.log");
            foreach (string f in new[] { old, kept, current }) File.WriteAllText(f, "x");

            // Called directly after the service has stopped. It returns the number deleted: only
            // the 91-day file goes, and Other.log, with no date suffix, stays.
            Assert.Equal(1, LogRetentionSweeper.Sweep(today));
            Assert.Equal(new[] { false, true, true }, new[] { old, kept, current }.Select(File.Exists));
        }
    }
}
