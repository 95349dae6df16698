/*
 * Tests drive a StandaloneCpCredential tile the way LogonUI would: Tile builds and selects it,
 * SetStringValue feeds the typed fields, CommandLinkClicked presses links, and each test checks
 * either the status text or the bytes that GetSerialization packs. Status arrives in two ways:
 * through the CredEvents sink, and by polling the tile's status field in WaitForTileStatus.
 * Serialize decodes the packed buffer: the message type at offset 0, then one UNICODE_STRING
 * header per string. The recovery test also calls the service directly to issue codes and to count
 * how many remain before and after ReportResult.
 */
using CredProvider.NET.Interop2;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Base;
using Misaria.Norterel.FidoStandalone.CredentialProvider.View;
using System;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TestSupport;
using Xunit;
using static CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO;

namespace Logon.Tests
{
    /// <summary>
    /// The credential provider's logon jobs against the running service, with the Windows DLLs
    /// answered by stubs/WinNative. The licence gate stands (no licence can be made here), so each
    /// test builds its tile as SetUserArray does after its licence check.
    /// </summary>
    [Collection("service")]
    public class LogonTests
    {
        /// <summary>
        /// The tile's user SID; the recovery test issues and verifies its codes for this same SID.
        /// </summary>
        private const string Sid = "S-1-5-21-1000-2000-3000-1001";
        /// <summary>
        /// The serialized domain and user come from this account: "PC01" and ServiceFixture.User,
        /// as the Serialize assertions expect.
        /// </summary>
        private const string Account = @"PC01\" + ServiceFixture.User;
        /// <summary>
        /// Serialize asserts that the serialization carries this value as clsidCredentialProvider.
        /// </summary>
        private static readonly Guid Clsid = new Guid("C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789");
        /// <summary>
        /// Status texts are compared with the provider's own CpStrings resources, not with
        /// literals.
        /// </summary>
        private static readonly ResourceManager Strings = new ResourceManager(
            "Misaria.Norterel.FidoStandalone.CredentialProvider.Properties.CpStrings", typeof(StandaloneCpProvider).Assembly);

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own event sink
        /// with no statuses or field states left from another test.
        /// </summary>
        private readonly CredEvents _events = new CredEvents();

        private StandaloneCpCredential Tile(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, bool passwordOnly = false, bool registration = false)
        {
            var tile = new StandaloneCpCredential(Sid, Account, cpus, new StandaloneCpProvider(), passwordOnly, registration);
            // Advise comes before SetSelected, so the status and field changes that follow
            // selection reach _events.
            tile.Advise(_events);
            tile.SetSelected(out _);
            return tile;
        }

        private static string S(string key) => Strings.GetString(key);

        /// <summary>Serializes, expects a finished credential, and reads the packed strings back.</summary>
        private static string[] Serialize(StandaloneCpCredential tile, int messageType, int strings)
        {
            // 0 is S_OK; a failed check or an unfinished flow fails here.
            Assert.Equal(0, tile.GetSerialization(out var response, out var cs, out _, out _));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, response);
            Assert.Equal(Clsid, cs.clsidCredentialProvider);
            // The buffer is CoTaskMem handed to the caller, so it is copied out and then freed
            // here.
            var packed = new byte[cs.cbSerialization];
            Marshal.Copy(cs.rgbSerialization, packed, 0, packed.Length);
            Marshal.FreeCoTaskMem(cs.rgbSerialization);
            // 2 is KerbInteractiveLogon; 7 is used both for workstation unlock and for the
            // password change request, as the tests below show.
            Assert.Equal(messageType, BitConverter.ToInt32(packed, 0));
            // UNICODE_STRINGs from offset 8, 16 bytes each: Length, MaximumLength, offset of the text.
            var result = new string[strings];
            for (int i = 0; i < strings; i++)
            {
                // Example: for i = 1, at = 24; the ushort at 24 is the text's length in bytes, and
                // the Int64 at 32 is the text's offset in the buffer.
                int at = 8 + 16 * i;
                // The length is already in bytes, so it goes straight in as GetString's count;
                // "PC01" gives 8.
                result[i] = Encoding.Unicode.GetString(packed, (int)BitConverter.ToInt64(packed, at + 8), BitConverter.ToUInt16(packed, at));
            }
            return result;
        }

        private static void WaitForTileStatus(StandaloneCpCredential tile, string text)
        {
            string status = null;
            // Polls up to 300 times at 100 ms, about 30 seconds. It reads the field itself, so it
            // also works after UnAdvise, when no event sink is attached.
            for (int i = 0; i < 300 && status != text; i++, Thread.Sleep(100)) tile.GetStringValue(StandaloneCpView.FieldIdStatus, out status);
            Assert.Equal(text, status);
        }

        [Theory]
        [InlineData(CPUS_LOGON, 2)]                // KerbInteractiveLogon
        [InlineData(CPUS_UNLOCK_WORKSTATION, 7)]   // KerbWorkstationUnlockLogon
        public void PasswordTile_PacksTypedUserDomainAndPassword(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, int messageType)
        {
            // A password-only tile runs no FIDO flow; the typed password alone is serialized.
            var tile = Tile(cpus, passwordOnly: true);
            tile.SetStringValue(StandaloneCpView.FieldIdPassword, ServiceFixture.Password);

            Assert.Equal(new[] { "PC01", ServiceFixture.User, ServiceFixture.Password }, Serialize(tile, messageType, 3));
        }

        [Fact]
        public void FidoTile_RunsToTheWaitForAKey()
        {
            var tile = Tile(CPUS_LOGON);

            // Shown when the flow starts, and again once the service gave a challenge and the
            // device manager reports that it waits for a key.
            _events.WaitForStatus(S("ConnectFidoKey"), 2);
            // Clicking the action link while the flow waits for a key cancels the flow.
            tile.CommandLinkClicked(StandaloneCpView.FieldIdAction);
            _events.WaitForStatus(S("Canceled"));
        }

        [Fact]
        public void RecoveryCode_VerifiedByTheServiceLogsOnAndIsConsumed()
        {
            var client = StandaloneServiceAccessHelper.CreateClient();
            // Two codes are issued, so Remaining starts at 2.
            var codes = client.IssueRecoveryCodes(Sid, 2, Misaria.Norterel.FidoStandalone.Common.Security.AdminApiToken.ReadToken()).PlainCodes;
            var tile = Tile(CPUS_LOGON);
            _events.WaitForStatus(S("ConnectFidoKey"), 2);
            tile.CommandLinkClicked(StandaloneCpView.FieldIdAction);
            _events.WaitForStatus(S("Canceled"));
            // The recovery link is pressed only after the FIDO flow has been canceled.
            tile.CommandLinkClicked(StandaloneCpView.FieldIdRecoveryLink);

            tile.SetStringValue(StandaloneCpView.FieldIdPassword, "0000-0000-0000");
            // A wrong code gives 1 rather than 0, so no credential is returned and the tile
            // reports the mismatch.
            Assert.Equal(1, tile.GetSerialization(out _, out _, out _, out _));
            WaitForTileStatus(tile, S("RecoveryCodeNotMatched"));
            tile.SetStringValue(StandaloneCpView.FieldIdPassword, codes[0]);
            Assert.Equal(1, tile.GetSerialization(out _, out _, out _, out _));
            WaitForTileStatus(tile, S("RecoveryCodeVerifiedEnterPassword"));
            tile.SetStringValue(StandaloneCpView.FieldIdPassword, ServiceFixture.Password);
            Assert.Equal(new[] { "PC01", ServiceFixture.User, ServiceFixture.Password }, Serialize(tile, 2, 3));
            // Verifying the code alone does not consume it; Remaining is still 2.
            Assert.Equal(2, client.GetRecoveryCodeStatus().Remaining);

            // Only a successful logon result (status 0) consumes the code, after which it no
            // longer verifies.
            tile.ReportResult(0, 0, out _, out _);
            Assert.Equal(1, client.GetRecoveryCodeStatus().Remaining);
            Assert.False(client.VerifyRecoveryCode(codes[0], "local", Sid).Success);
            StandaloneServiceAccessHelper.CloseClient(client);
        }

        [Fact]
        public void ForcedRegistration_ChecksThePasswordThenWaitsForAKey()
        {
            var tile = Tile(CPUS_LOGON, registration: true);
            tile.SetStringValue(StandaloneCpView.FieldIdPassword, "not the password");
            // During registration a wrong password returns 1, and the tile reports a failed logon
            // instead of waiting for a key.
            Assert.Equal(1, tile.GetSerialization(out _, out _, out _, out _));
            _events.WaitForStatus(S("LogonFailed"));

            tile.SetStringValue(StandaloneCpView.FieldIdPassword, ServiceFixture.Password);
            Assert.Equal(1, tile.GetSerialization(out _, out _, out _, out _));
            _events.WaitForStatus(S("ConnectFidoKey"), 2);
            // The Cancel link aborts the registration that waits for the key; Retry starts it again.
            tile.CommandLinkClicked(StandaloneCpView.FieldIdAction);
            _events.WaitForStatus(S("Canceled"));
            tile.CommandLinkClicked(StandaloneCpView.FieldIdAction);
            _events.WaitForStatus(S("ConnectFidoKey"), 4);
            // Leaving the tile aborts the registration that waits for the key.
            tile.UnAdvise();
            WaitForTileStatus(tile, S("Canceled"));
        }

        [Theory]
        [InlineData(0xC0000224u, 0u)]              // STATUS_PASSWORD_MUST_CHANGE
        [InlineData(0xC000006Eu, 0xC0000071u)]     // STATUS_ACCOUNT_RESTRICTION / STATUS_PASSWORD_EXPIRED
        public void ExpiredPassword_SwitchesToChangeFieldsAndSendsAChangeRequest(uint status, uint substatus)
        {
            var tile = Tile(CPUS_LOGON, passwordOnly: true);
            tile.SetStringValue(StandaloneCpView.FieldIdPassword, ServiceFixture.Password);
            Serialize(tile, 2, 3);

            // Either status pair switches the tile to the change fields: new and confirm are shown
            // and the old password field is hidden.
            tile.ReportResult(unchecked((int)status), unchecked((int)substatus), out _, out _);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, _events.States[StandaloneCpView.FieldIdNewPassword]);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, _events.States[StandaloneCpView.FieldIdConfirmPassword]);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, _events.States[StandaloneCpView.FieldIdPassword]);

            tile.SetStringValue(StandaloneCpView.FieldIdNewPassword, "N3w-Pässw0rd");
            tile.SetStringValue(StandaloneCpView.FieldIdConfirmPassword, "other");
            // When the confirmation does not match, the result is 1 and nothing is serialized.
            Assert.Equal(1, tile.GetSerialization(out _, out _, out _, out _));
            tile.SetStringValue(StandaloneCpView.FieldIdConfirmPassword, "N3w-Pässw0rd");
            // KERB_CHANGEPASSWORD_REQUEST, KerbChangePasswordMessage: domain, account, old and new password.
            Assert.Equal(new[] { "PC01", ServiceFixture.User, ServiceFixture.Password, "N3w-Pässw0rd" }, Serialize(tile, 7, 4));
        }
    }
}
