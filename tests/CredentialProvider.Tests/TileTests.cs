/*
 * Exercises the credential provider's tile logic against its data folder. Each test writes
 * settings, placeholder per-SID credential files and, if asked, a master device through Setup. It
 * then drives a StandaloneCpProvider through the COM-style calls LogonUI would make and checks the
 * tiles, their status text and their field states. The Tiles helper fixes the order of those
 * calls: SetUsageScenario, then BuildUserTiles with a UserArray, then GetCredentialCount and
 * GetCredentialAt for each index. The filter and account-resolution tests call their entry points
 * directly, without building tiles first.
 */
using CredProvider.NET.Interop2;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Base;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Controller;
using Misaria.Norterel.FidoStandalone.CredentialProvider.View;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TestSupport;
using Xunit;

// The provider reads one data folder (StandalonePathConst.BaseDir), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CredentialProvider.Tests
{
    /// <summary>
    /// No operational licence can exist here, so SetUserArray offers no tile; these tests begin behind
    /// the licence check (BuildUserTiles / FilterProviders are what SetUserArray / Filter run after it).
    /// </summary>
    public class TileTests
    {
        /// <summary>
        /// Two SIDs that differ only in their last part. Setup writes a credential file only for
        /// SIDs passed as registered, and these tests pass only Registered.
        /// </summary>
        private const string Registered = "S-1-5-21-10-20-30-1001";
        private const string Newcomer = "S-1-5-21-10-20-30-1002";
        private static readonly Guid OurClsid = new Guid("C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789");
        /// <summary>
        /// Field IDs are taken from the view, so the tests follow the view's numbering rather than
        /// fixed numbers.
        /// </summary>
        private const uint Status = StandaloneCpView.FieldIdStatus, Password = StandaloneCpView.FieldIdPassword,
            Submit = StandaloneCpView.FieldIdSubmit, Pin = StandaloneCpView.FieldIdPin, UserNameInput = StandaloneCpView.FieldIdUserNameInput;

        /// <summary>
        /// These are the files and folders Setup writes to, and each test wraps its work in a
        /// Preserved scope over exactly these paths.
        /// </summary>
        private static readonly string[] DataPaths =
        {
            StandalonePathConst.SettingsFile, StandalonePathConst.CredentialDir,
            StandalonePathConst.MasterCredentialDir, StandalonePathConst.SidNameCacheFile,
        };

        /// <summary>
        /// Saves settings with the provider enabled and the given secure-mode, without-credential
        /// and first-logon registration choices. It then creates the credential folder and one
        /// "&lt;sid&gt;.cred.enc" file per registered SID. With master set, it also registers one
        /// device in the master credential store.
        /// </summary>
        private static void Setup(string allow = "Denied", bool force = false, bool secure = false, bool master = false, params string[] registered)
        {
            StandaloneSettingDefine.Save(new StandaloneSettingDefine
            {
                IsCpEnabled = true, IsSecureModeEnabled = secure, AllowLogonWithoutCredential = allow, ForceFidoRegistrationOnFirstLogon = force,
            });
            Directory.CreateDirectory(StandalonePathConst.CredentialDir);
            // Only the file's presence under the SID's name matters here; its content is a single
            // character.
            foreach (var sid in registered) File.WriteAllText(Path.Combine(StandalonePathConst.CredentialDir, sid + ".cred.enc"), "x");
            if (master)
            {
                new MasterCredentialStore(StandalonePathConst.MasterCredentialDir).RegisterDevice(new StandaloneDeviceCredential
                {
                    CredentialId = "M1", PublicKey = "pk", PublicKeyAlgorithm = -7, Aaguid = string.Empty, DeviceName = "Master", RegisteredAt = DateTime.UtcNow, RegisteredBy = "admin",
                });
            }
        }

        /// <summary>
        /// Asserts that the scenario call and the tile build both return 0, then collects the tiles
        /// in the provider's order. With Registered and Newcomer passed, TileKindPerUserAndSettings
        /// expects the registered user's tile at index 0.
        /// </summary>
        private static List<ICredentialProviderCredential> Tiles(StandaloneCpProvider provider, params string[] sids)
        {
            Assert.Equal(0, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0));
            Assert.Equal(0, provider.BuildUserTiles(new UserArray(sids)));
            // The other two outputs of GetCredentialCount are discarded; only the count drives the
            // loop.
            provider.GetCredentialCount(out uint count, out _, out _);
            var tiles = new List<ICredentialProviderCredential>();
            for (uint i = 0; i < count; i++)
            {
                provider.GetCredentialAt(i, out var tile);
                tiles.Add(tile);
            }
            return tiles;
        }

        /// <summary>
        /// The return codes of GetStringValue and GetFieldState are ignored; a failing call shows
        /// up only through whatever the out value holds.
        /// </summary>
        private static string Text(ICredentialProviderCredential tile, uint field)
        {
            tile.GetStringValue(field, out var text);
            return text;
        }

        private static _CREDENTIAL_PROVIDER_FIELD_STATE State(ICredentialProviderCredential tile, uint field)
        {
            tile.GetFieldState(field, out var state, out _);
            return state;
        }

        [Fact]
        public void SetUserArrayOffersNoTileWithoutOperationalLicence()
        {
            // These are the same users and "Allowed" settings that give tiles through
            // BuildUserTiles elsewhere. Through SetUserArray the call still returns 0, but the
            // count stays 0.
            using (new Preserved(DataPaths))
            {
                Setup("Allowed", registered: Registered);
                var provider = new StandaloneCpProvider();
                provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0);
                Assert.Equal(0, provider.SetUserArray(new UserArray(Registered, Newcomer)));
                provider.GetCredentialCount(out uint count, out _, out _);
                Assert.Equal(0u, count);
            }
        }

        // The registered user always gets the FIDO tile; the newcomer's tile follows the settings.
        [Theory]
        [InlineData("Denied", false, false, false, null)]
        [InlineData("Denied", false, true, false, "No security key is registered for this account.")]
        [InlineData("Denied", false, true, true, "Connect your security key.")]
        [InlineData("Allowed", false, true, true, "Enter your password.")]
        [InlineData("Allowed", true, false, false, "Enter your Windows password to register your security key.")]
        public void TileKindPerUserAndSettings(string allow, bool force, bool secure, bool master, string newcomerStatus)
        {
            using (new Preserved(DataPaths))
            {
                Setup(allow, force, secure, master, Registered);
                var tiles = Tiles(new StandaloneCpProvider(), Registered, Newcomer);

                // A null newcomerStatus means the settings give the newcomer no tile, so only one
                // tile exists. For example, the first row (Denied, no secure mode) expects one
                // tile.
                Assert.Equal(newcomerStatus == null ? 1 : 2, tiles.Count);
                ((ICredentialProviderCredential2)tiles[0]).GetUserSid(out var sid);
                Assert.Equal(Registered, sid);
                Assert.Equal("Connect your security key.", Text(tiles[0], Status));
                if (newcomerStatus != null)
                {
                    ((ICredentialProviderCredential2)tiles[1]).GetUserSid(out sid);
                    Assert.Equal(Newcomer, sid);
                    // Each row's text names the newcomer's tile kind. With Denied and secure mode
                    // on but no master device, the tile says no key is registered. Adding a master
                    // device turns it into a connect-key tile.
                    Assert.Equal(newcomerStatus, Text(tiles[1], Status));
                }
            }
        }

        [Fact]
        public unsafe void FilterLeavesOnlyThisProviderInSecureMode()
        {
            using (new Preserved(DataPaths))
            {
                Setup(secure: true);
                var provider = new StandaloneCpProvider();
                // allow starts as 1,1, and the provider writes 0 into each entry it rejects; the
                // second entry is the one expected to stay allowed.
                var clsids = new[] { new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd"), OurClsid };
                var allow = new[] { 1, 1 };
                // fixed pins both arrays, so the raw pointers handed to Filter and FilterProviders
                // stay valid during the calls.
                fixed (Guid* pc = clsids)
                fixed (int* pa = allow)
                {
                    // The licence gate stands: without an operational licence nothing is filtered.
                    Assert.Equal(0, provider.Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0, pc, pa, 2));
                    Assert.Equal(new[] { 1, 1 }, allow);

                    // In the change-password scenario the call succeeds but rejects nothing.
                    Assert.Equal(0, provider.FilterProviders(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, true, pc, pa, 2));
                    Assert.Equal(new[] { 1, 1 }, allow);
                    // For the CredUI scenario, FilterProviders returns a failure HRESULT instead
                    // of 0.
                    Assert.Equal(unchecked((int)0x80004001), provider.FilterProviders(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, true, pc, pa, 2));
                    Assert.Equal(0, provider.FilterProviders(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, true, pc, pa, 2));
                    // Of the three scenarios tried, unlock with secure mode on is the one that
                    // clears the first entry while keeping the second.
                    Assert.Equal(new[] { 0, 1 }, allow);
                }
            }
        }

        [Fact]
        public void DescriptorsAndFieldStatesOfAPasswordTile()
        {
            using (new Preserved(DataPaths))
            {
                Setup("Allowed");
                var provider = new StandaloneCpProvider();
                var tile = Tiles(provider, Newcomer).Single();
                // Advise hands the provider a ProviderEvents sink that ignores notifications, with
                // a zero advise context.
                Assert.Equal(0, provider.Advise(new ProviderEvents(), UIntPtr.Zero));

                provider.GetFieldDescriptorCount(out uint count);
                // With 19 descriptors the last valid index is 18, which is why
                // GetFieldDescriptorAt(count) below must fail.
                Assert.Equal(19u, count);
                // The provider writes the address of a descriptor it allocated into this
                // pointer-sized slot, so the slot works as a pointer to a pointer.
                IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
                try
                {
                    Assert.Equal(0, provider.GetFieldDescriptorAt(Password, slot));
                    IntPtr pcpfd = Marshal.ReadIntPtr(slot);
                    var d = (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)Marshal.PtrToStructure(pcpfd, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                    // DestroyStructure frees the strings the native descriptor points to, such as
                    // its label, before FreeCoTaskMem releases the descriptor itself. The managed
                    // copy d was taken first, so its fields stay readable.
                    Marshal.DestroyStructure(pcpfd, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                    Marshal.FreeCoTaskMem(pcpfd);
                    Assert.Equal((Password, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, "Password"), (d.dwFieldID, d.cpft, d.pszLabel));
                    // One past the end: index 19 with a count of 19 is rejected with a failure
                    // HRESULT.
                    Assert.Equal(unchecked((int)0x80070057), provider.GetFieldDescriptorAt(count, slot));
                }
                finally
                {
                    Marshal.FreeCoTaskMem(slot);
                }

                // The tile is advised with a CredEvents sink before SetSelected and unadvised at
                // the end of the test.
                tile.Advise(new CredEvents());
                // For a newcomer under Allowed, selection asks for no auto-logon. The tile then
                // has a password tile's layout, with the PIN and user-name fields hidden.
                Assert.Equal(0, tile.SetSelected(out int autoLogon));
                Assert.Equal(0, autoLogon);
                tile.GetFieldState(Password, out var passwordState, out var passwordFocus);
                Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, passwordState);
                Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED, passwordFocus);
                Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(tile, Submit));
                Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(tile, Pin));
                Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(tile, UserNameInput));
                tile.UnAdvise();
            }
        }

        [Fact]
        public void UnboundTileAsksForTheAccountAndResolvesATypedName()
        {
            using (new Preserved(DataPaths))
            {
                Setup(registered: Registered);
                var qualified = Environment.MachineName + "\\alice";
                // Maps both SIDs to machine-qualified names in the name cache so that typed short
                // names can resolve. Only Registered has a credential file.
                SidNameCache.Merge(new[] { new KeyValuePair<string, string>(Registered, qualified), new KeyValuePair<string, string>(Newcomer, Environment.MachineName + "\\bob") });

                var provider = new StandaloneCpProvider();
                // The tile is built directly rather than through BuildUserTiles, with null for its
                // first two arguments. The asserts show such a tile displays the user-name field
                // and has no SID.
                var tile = new StandaloneCpCredential(null, null, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, provider, false, false, true, false);
                tile.Advise(new CredEvents());
                tile.SetSelected(out _);
                Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(tile, UserNameInput));
                Assert.Equal("Enter your user name.", Text(tile, Status));
                // GetUserSid returns 1 rather than 0, with a null SID, when no account is bound.
                Assert.Equal(1, ((ICredentialProviderCredential2)tile).GetUserSid(out var sid));
                Assert.Null(sid);
                tile.UnAdvise();

                var controller = new StandaloneCpCredentialController();
                // Surrounding spaces are dropped, so " alice " resolves to Registered and the
                // cached qualified name. bob resolves but has no credential file, so the result is
                // NotRegistered. An unknown name gives NotFound, and whitespace alone gives Empty.
                var alice = controller.ResolveAndCheckAccount(" alice ");
                Assert.Equal((StandaloneCpCredentialController.AccountResolveStatus.Success, Registered, qualified), (alice.Status, alice.Sid, alice.AccountName));
                Assert.Equal(StandaloneCpCredentialController.AccountResolveStatus.NotRegistered, controller.ResolveAndCheckAccount("bob").Status);
                Assert.Equal(StandaloneCpCredentialController.AccountResolveStatus.NotFound, controller.ResolveAndCheckAccount("nobody").Status);
                Assert.Equal(StandaloneCpCredentialController.AccountResolveStatus.Empty, controller.ResolveAndCheckAccount("  ").Status);
            }
        }
    }
}
