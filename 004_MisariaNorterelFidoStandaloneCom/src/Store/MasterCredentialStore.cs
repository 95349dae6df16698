/*
 * Wraps CredentialFileStore for machine-wide master keys. Every call passes the same fixed user
 * entity, so all master keys live under that one user in the given directory. Registration adds a
 * three-device limit and a duplicate check on top. Reads, removal, renaming and sign-count updates
 * are forwarded unchanged.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.Fido2.Network.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Common.Store
{
    /// <summary>
    /// マシン共通のマスターキー（master_credentials\master.cred.enc）。
    /// 固定ユーザー "master" に束ねた CredentialFileStore で、登録は最大 MaxDeviceCount 台。
    /// </summary>
    public class MasterCredentialStore
    {
        public const int MaxDeviceCount = 3;

        /// <summary>
        /// Built from constants, so the entity is identical for every instance and every call.
        /// </summary>
        private static readonly PublicKeyCredentialUserEntity MasterUser = new PublicKeyCredentialUserEntity
        {
            Id = Encoding.UTF8.GetBytes(StandalonePathConst.MasterUserId),
            Name = StandalonePathConst.MasterUserName,
            DisplayName = StandalonePathConst.MasterUserName,
        };

        private readonly CredentialFileStore _store;

        public MasterCredentialStore(string masterCredentialDir)
        {
            _store = new CredentialFileStore(masterCredentialDir);
        }

        /// <summary>登録済みマスターキー数</summary>
        public int Count => _store.GetDevices(MasterUser).Count;

        public PublicKeyCredential[] GetCredentials() => _store.GetCredentials(MasterUser);

        public List<StandaloneDeviceCredential> GetDevices() => _store.GetDevices(MasterUser);

        /// <summary>
        /// 登録する。上限到達・同一 CredentialId の重複は InvalidOperationException（上限時はメッセージに「上限」）。
        /// 書き込み失敗は false。
        /// </summary>
        public bool RegisterDevice(StandaloneDeviceCredential device)
        {
            var devices = GetDevices();
            // Checked before the duplicate test: with three keys stored, even re-registering one
            // of them reports the limit.
            if (devices.Count >= MaxDeviceCount)
            {
                throw new InvalidOperationException($"マスターキーの登録数が上限（{MaxDeviceCount}台）に達しています。");
            }
            if (devices.Any(d => d.CredentialId == device.CredentialId))
            {
                throw new InvalidOperationException("このマスターキーはすでに登録されています。");
            }
            // The device reaches the file store only after both checks pass; a false return from
            // there means the write failed.
            return _store.RegisterDevice(MasterUser, device);
        }

        public bool RemoveCredentialById(string credentialId) => _store.RemoveCredentialById(MasterUser, credentialId);

        public bool UpdateDeviceName(string credentialId, string newName) => _store.UpdateDeviceName(MasterUser, credentialId, newName);

        public bool UpdateSignCount(byte[] credentialId, int newSignCount) => _store.UpdateSignCount(MasterUser, credentialId, newSignCount);
    }
}
