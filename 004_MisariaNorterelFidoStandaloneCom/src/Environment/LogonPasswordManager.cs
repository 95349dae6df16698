/*
 * Keeps a per-machine cache of encrypted logon passwords in one file. Entries are keyed by
 * credential ID alone, or by credential ID combined with a target SID, a remote client name, or
 * both. Each public method opens a FileStoreOperator, which takes a cross-process named mutex and
 * decrypts and CBOR-decodes the whole file into a dictionary. The method then reads or changes
 * entries, and on Dispose the operator rewrites the file only if something changed. Passwords
 * inside entries are encrypted separately: with AES-CBC under an hmac-secret, or through a
 * key-store cipher whose IV is an HMAC-SHA256 of the credential ID with an AAGUID or client name.
 * Lookups and removals return null, false or 0 on null input, while registrations throw
 * ArgumentNullException.
 */
using log4net;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.Standalone.Common.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    public static class LogonPasswordManager
    {
        /// <summary>
        /// Class-wide logger for registration and deletion messages; the nested store logs through
        /// its own logger.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(LogonPasswordManager));

        /// <summary>
        /// Key-store container that protects the whole password file; the AAGUID and remote-machine
        /// paths use the two containers below, so each kind of ciphertext depends on a different
        /// stored key.
        /// </summary>
        private const string OuterKeyContainerName = "NorteRelFidoStandaloneLogonProtect";
        private const string AaguidEncryptionKeyContainerName = "NorteRelFidoStandaloneAaguidProtect";
        private const string RemoteMachineEncryptionKeyContainerName = "NorteRelFIDO2RemoteMachineProtect";

        /// <summary>
        /// HMAC key for DeriveRemoteMachineIv, computed once at type initialisation;
        /// EncryptWithRemoteMachineName and DecryptWithRemoteMachineName derive matching IVs only
        /// while this value stays the same.
        /// </summary>
        private static readonly byte[] RemoteMachineHashKey = VulnerableCipher.Decrypt(0, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so processes in every
        /// session, including services, serialise access to the password file through the same
        /// object.
        /// </summary>
        public static readonly string LogonPasswordFileOperateMutexName = @"Global\NorteRelFidoStandaloneLogonPasswordFileReadWrite";

        /// <summary>
        /// Shared by CryptPassword, DecryptPassword and the outer file cipher in Read and Write; a
        /// different value makes both the existing file and stored hmac-secret ciphertexts
        /// undecryptable.
        /// </summary>
        private static readonly byte[] PasswordEncryptionIv = VulnerableCipher.Decrypt(0, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

        /// <summary>
        /// HMAC key for DeriveAaguidIv, computed once at type initialisation like
        /// RemoteMachineHashKey.
        /// </summary>
        private static readonly byte[] AaguidHashKey = VulnerableCipher.Decrypt(0, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

        /// <summary>
        /// Finds only the plain credential-ID entry; master and remote entries sit under longer
        /// keys and are not returned here. Changes the caller makes to the returned item are not
        /// saved, because the store is disposed before return and only Set marks it dirty.
        /// </summary>
        public static LogonPasswordItem GetLogonInfo(byte[] credentialId)
        {
            if (credentialId is null)
            {
                return null;
            }
            using (var store = new FileStoreOperator())
            {
                return store.Get(credentialId);
            }
        }

        /// <summary>
        /// Registers/updates a logon password for the specified credential and SID.
        /// </summary>
        public static bool Register(byte[] credentialId, string sid, string password, byte[] hmacSecret)
        {
            if (credentialId == null)
            {
                throw new ArgumentNullException(nameof(credentialId));
            }
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }
            if (hmacSecret == null)
            {
                throw new ArgumentNullException(nameof(hmacSecret));
            }

            using (var store = new FileStoreOperator())
            {
                // Reuses an existing entry, so fields this method does not touch, such as
                // AaguidCryptedPassword, survive; only Sid, CryptedPassword and CryptType are
                // overwritten.
                var item = store.Get(credentialId) ?? new LogonPasswordItem();
                item.Sid = sid;
                item.CryptedPassword = CryptPassword(password, hmacSecret);
                item.CryptType = LogonPasswordCryptType.HmacSecret; // New entries always use hmac-secret
                // Set only updates the in-memory map; the file is rewritten when the using block
                // disposes the store. Write logs and swallows failures, so this method still
                // returns true if saving fails.
                store.Set(credentialId, item);
            }

            logger.Info($"Saved password cache (HmacSecret). sid={sid}");
            return true;
        }

        /// <summary>
        /// Registers/updates a logon password for the specified credential and SID using AAGUID and the key store.
        /// </summary>
        /// <param name="credentialId">Credential ID.</param>
        /// <param name="sid">Target user SID.</param>
        /// <param name="password">Plaintext password.</param>
        /// <param name="aaguid">Authenticator AAGUID.</param>
        public static bool RegisterWithAaguid(byte[] credentialId, string sid, string password, byte[] aaguid)
        {
            if (credentialId == null)
            {
                throw new ArgumentNullException(nameof(credentialId));
            }
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }
            if (aaguid == null)
            {
                throw new ArgumentNullException(nameof(aaguid));
            }

            using (var store = new FileStoreOperator())
            {
                // Same merge as Register: a CryptedPassword from an earlier hmac-secret
                // registration stays alongside the new AaguidCryptedPassword.
                var item = store.Get(credentialId) ?? new LogonPasswordItem();
                item.Sid = sid;
                // The credential ID feeds the IV derivation, so DecryptWithAaguid must be given
                // the same credential ID and AAGUID.
                item.AaguidCryptedPassword = EncryptWithAaguid(password, credentialId, aaguid);
                item.CryptType = LogonPasswordCryptType.HmacSecret; // New entries use hmac-secret as the primary method (CryptType is HmacSecret)
                store.Set(credentialId, item);
            }

            logger.Info($"Saved password cache (AaguidAndKeyStore). sid={sid}");
            return true;
        }

        /// <summary>
        /// Deletes logon information associated with the specified credential ID.
        /// </summary>
        /// <param name="credentialId">Credential ID.</param>
        /// <returns>Returns true if an entry was deleted; false if it did not exist.</returns>
        public static bool RemoveLogonInfo(byte[] credentialId)
        {
            if (credentialId is null)
            {
                return false;
            }
            using (var store = new FileStoreOperator())
            {
                // Removes only the credential-ID-only key; master and remote entries derived from
                // the same credential ID stay in the file.
                return store.Remove(credentialId);
            }
        }

        /// <summary>
        /// Gets the password cache entry for a master key (local login, hmac-secret path). Returns null if not found.
        /// </summary>
        public static LogonPasswordItem GetMasterLogonInfo(byte[] credentialId, string targetSid)
        {
            if (credentialId is null)
            {
                return null;
            }
            using (var store = new FileStoreOperator())
            {
                // A null targetSid maps to the same key as an empty SID, because
                // BuildMasterStorageKey substitutes an empty string.
                return store.Get(BuildMasterStorageKey(credentialId, targetSid));
            }
        }

        /// <summary>
        /// Registers/updates a password for a master key and **target user** (hmac-secret path).
        /// The key is the master credentialId followed by the target SID,
        /// enabling per-user caches under a shared master key.
        /// </summary>
        public static bool RegisterMaster(byte[] credentialId, string targetSid, string password, byte[] hmacSecret)
        {
            if (credentialId == null) { throw new ArgumentNullException(nameof(credentialId)); }
            if (password == null) { throw new ArgumentNullException(nameof(password)); }
            if (hmacSecret == null) { throw new ArgumentNullException(nameof(hmacSecret)); }

            // Example: credentialId {0x01, 0x02} and targetSid "S-1-5-18" give the bytes 01 02 00
            // 6D 6B 00 followed by the UTF-8 SID. KeyOf then turns those bytes into a web-safe
            // Base64 dictionary key.
            var key = BuildMasterStorageKey(credentialId, targetSid);
            using (var store = new FileStoreOperator())
            {
                var item = store.Get(key) ?? new LogonPasswordItem();
                item.Sid = targetSid;
                // Stored in the same web-safe Base64 form that RemoveMasterLogonInfoByCredentialId
                // compares against, so master entries can be found without parsing the composite
                // key.
                item.MasterCredentialId = WebSafeBase64Converter.Encode(credentialId);
                item.CryptedPassword = CryptPassword(password, hmacSecret);
                item.CryptType = LogonPasswordCryptType.HmacSecret;
                store.Set(key, item);
            }
            logger.Info($"Saved master key password cache (HmacSecret). targetSid={targetSid}");
            return true;
        }

        public static bool RegisterMasterWithAaguid(byte[] credentialId, string targetSid, string password, byte[] aaguid)
        {
            if (credentialId == null) { throw new ArgumentNullException(nameof(credentialId)); }
            if (password == null) { throw new ArgumentNullException(nameof(password)); }
            if (aaguid == null) { throw new ArgumentNullException(nameof(aaguid)); }

            var key = BuildMasterStorageKey(credentialId, targetSid);
            using (var store = new FileStoreOperator())
            {
                var item = store.Get(key) ?? new LogonPasswordItem();
                item.Sid = targetSid;
                item.MasterCredentialId = WebSafeBase64Converter.Encode(credentialId);
                // The IV comes from the raw master credential ID and AAGUID, not from the
                // composite storage key, so decryption needs only those two values.
                item.AaguidCryptedPassword = EncryptWithAaguid(password, credentialId, aaguid);
                item.CryptType = LogonPasswordCryptType.HmacSecret;
                store.Set(key, item);
            }
            logger.Info($"Saved master key password cache (AaguidAndKeyStore). targetSid={targetSid}");
            return true;
        }

        /// <summary>
        /// Gets the remote-client-name password cache for a master key (by targetSid plus client name). Returns null if not found.
        /// Shared with target users held by the master key (targetSid is included in the key).
        /// </summary>
        public static LogonPasswordItem GetMasterRemoteLogonInfo(byte[] credentialId, string targetSid, string remoteMachineName)
        {
            // A null or empty client name returns null instead of looking up a key with an empty
            // name.
            if (credentialId is null || string.IsNullOrEmpty(remoteMachineName))
            {
                return null;
            }
            using (var store = new FileStoreOperator())
            {
                return store.Get(BuildMasterRemoteStorageKey(credentialId, targetSid, remoteMachineName));
            }
        }

        /// <summary>
        /// Registers/updates a remote-client-name password for a master key and target user.
        /// </summary>
        public static bool RegisterMasterWithRemoteClientName(byte[] credentialId, string targetSid, string password, string remoteMachineName)
        {
            if (credentialId == null) { throw new ArgumentNullException(nameof(credentialId)); }
            if (password == null) { throw new ArgumentNullException(nameof(password)); }
            // An empty name is rejected with ArgumentNullException as well as a null one.
            if (string.IsNullOrEmpty(remoteMachineName)) { throw new ArgumentNullException(nameof(remoteMachineName)); }

            // Unlike the "\0mk\0" master key, this suffix uses spaces as separators.
            var key = BuildMasterRemoteStorageKey(credentialId, targetSid, remoteMachineName);
            using (var store = new FileStoreOperator())
            {
                var item = store.Get(key) ?? new LogonPasswordItem();
                item.Sid = targetSid;
                item.MasterCredentialId = WebSafeBase64Converter.Encode(credentialId);
                // The IV depends only on the master credential ID and client name; targetSid
                // affects the storage key but not the encryption.
                item.RemoteMachineCryptedPassword = EncryptWithRemoteMachineName(password, credentialId, remoteMachineName);
                item.CryptType = LogonPasswordCryptType.HmacSecret;
                store.Set(key, item);
            }
            logger.Info($"Saved master key RDP password cache (RemoteClientName). targetSid={targetSid}");
            return true;
        }

        /// <summary>
        /// Deletes all password cache entries associated with a master key (for master key deletion).
        /// </summary>
        public static int RemoveMasterLogonInfoByCredentialId(byte[] credentialId)
        {
            if (credentialId is null)
            {
                return 0;
            }
            // Encoded the same way RegisterMaster* fills MasterCredentialId, so the store's
            // ordinal string comparison matches those entries.
            var target = WebSafeBase64Converter.Encode(credentialId);
            int removed;
            using (var store = new FileStoreOperator())
            {
                // Register, RegisterWithAaguid and RegisterWithRemoteClientName set no
                // MasterCredentialId in this class, so their entries are removed here only if one
                // was already loaded from the file.
                removed = store.RemoveByMasterCredentialId(target);
            }
            if (removed > 0)
            {
                logger.Info($"Deleted {removed} password cache entries on master key deletion.");
            }
            return removed;
        }

        /// <summary>Master key password cache key: 'credentialId + "\0mk\0" + targetSid' (UTF-8). The \0 prefix prevents collision with credentialId-only keys.</summary>
        private static byte[] BuildMasterStorageKey(byte[] credentialId, string targetSid)
        {
            // Null and empty targetSid produce the same suffix, so both address one entry.
            var suffix = Encoding.UTF8.GetBytes("\0mk\0" + (targetSid ?? string.Empty));
            return credentialId.Concat(suffix).ToArray();
        }

        /// <summary>Master key remote-password cache key: 'credentialId + " mkrm " + targetSid + " " + clientName' (UTF-8).</summary>
        private static byte[] BuildMasterRemoteStorageKey(byte[] credentialId, string targetSid, string remoteMachineName)
        {
            // Example: targetSid "S-1-5-18" and client "PC01" append the UTF-8 bytes of " mkrm
            // S-1-5-18 PC01" to the credential ID bytes.
            var suffix = Encoding.UTF8.GetBytes(" mkrm " + (targetSid ?? string.Empty) + " " + (remoteMachineName ?? string.Empty));
            return credentialId.Concat(suffix).ToArray();
        }

        /// <summary>
        /// Gets the remote-machine-name password cache entry for the specified credentialId and client names.
        /// Use when RDP is detected. Key is 'credentialId + "\0rm\0" + remoteMachineName(UTF8)'.
        /// </summary>
        public static LogonPasswordItem GetRemoteLogonInfo(byte[] credentialId, string remoteMachineName)
        {
            if (credentialId is null || string.IsNullOrEmpty(remoteMachineName))
            {
                return null;
            }
            using (var store = new FileStoreOperator())
            {
                // Looks up only the "\0rm\0" form; GetMasterRemoteLogonInfo builds its key with a
                // different suffix for master entries.
                return store.Get(BuildRemoteStorageKey(credentialId, remoteMachineName));
            }
        }

        /// <summary>
        /// Registers/updates a password associated with the remote-machine-name.
        /// Key is 'credentialId + "\0rm\0" + remoteMachineName(UTF8)'; applies during remote connections (RDP).
        /// </summary>
        public static bool RegisterWithRemoteClientName(byte[] credentialId, string sid, string password, string remoteMachineName)
        {
            if (credentialId == null) { throw new ArgumentNullException(nameof(credentialId)); }
            if (password == null) { throw new ArgumentNullException(nameof(password)); }
            if (string.IsNullOrEmpty(remoteMachineName)) { throw new ArgumentNullException(nameof(remoteMachineName)); }

            var key = BuildRemoteStorageKey(credentialId, remoteMachineName);
            using (var store = new FileStoreOperator())
            {
                var item = store.Get(key) ?? new LogonPasswordItem();
                item.Sid = sid;
                // Only RemoteMachineCryptedPassword is replaced; other ciphertexts in an existing
                // entry under this key are kept.
                item.RemoteMachineCryptedPassword = EncryptWithRemoteMachineName(password, credentialId, remoteMachineName);
                item.CryptType = LogonPasswordCryptType.HmacSecret;
                store.Set(key, item);
            }
            logger.Info($"Saved RDP password cache (RemoteClientName). sid={sid}");
            return true;
        }

        public static string EncryptWithRemoteMachineName(string plainPassword, byte[] credentialId, string remoteMachineName)
        {
            // remoteMachineName must not be null here, because Encoding.UTF8.GetBytes throws
            // ArgumentNullException on null. The registration methods check for this, but this
            // public method does not.
            var iv = DeriveRemoteMachineIv(credentialId, remoteMachineName);

            using (var cipher = new KeyStoreCipher(RemoteMachineEncryptionKeyContainerName, iv))
            {
                var encrypted = cipher.Crypt(Encoding.UTF8.GetBytes(plainPassword));
                // Web-safe Base64, unlike CryptPassword's standard Base64, so only
                // DecryptWithRemoteMachineName can read the result.
                return WebSafeBase64Converter.Encode(encrypted);
            }
        }

        public static string DecryptWithRemoteMachineName(string cryptedPassword, byte[] credentialId, string remoteMachineName)
        {
            // Recomputes the IV, so a client name that differs from the encrypting one in any
            // character, including case, yields a different IV.
            var iv = DeriveRemoteMachineIv(credentialId, remoteMachineName);

            using (var cipher = new KeyStoreCipher(RemoteMachineEncryptionKeyContainerName, iv))
            {
                var decrypted = cipher.Decrypt(WebSafeBase64Converter.Decode(cryptedPassword));
                return Encoding.UTF8.GetString(decrypted);
            }
        }

        /// <summary>
        /// IV = HMAC-SHA256(knownConstant, credId || clientName(UTF8))
        /// </summary>
        private static byte[] DeriveRemoteMachineIv(byte[] credentialId, string remoteMachineName)
        {
            using (var hmac = new HMACSHA256(RemoteMachineHashKey))
            {
                // HMAC-SHA256 always yields 32 bytes whatever the input length; the credential ID
                // bytes come first, followed directly by the UTF-8 client name.
                return hmac.ComputeHash(credentialId.Concat(Encoding.UTF8.GetBytes(remoteMachineName)).ToArray());
            }
        }

        /// <summary>Remote password cache key: 'credentialId + "\0rm\0" + clientName' (UTF-8).</summary>
        private static byte[] BuildRemoteStorageKey(byte[] credentialId, string remoteMachineName)
        {
            // Example: client "PC01" appends the bytes 00 72 6D 00 50 43 30 31 to the credential
            // ID.
            var suffix = Encoding.UTF8.GetBytes("\0rm\0" + (remoteMachineName ?? string.Empty));
            return credentialId.Concat(suffix).ToArray();
        }

        /// <summary>
        /// Deletes all password cache entries for the specified SID.
        /// Called when reassigning a master key.
        /// </summary>
        /// <param name="sid">Target user SID.</param>
        /// <returns>Number of entries deleted.</returns>
        public static int RemoveLogonInfoBySid(string sid)
        {
            // Returns before opening the store, so a null or empty SID takes no lock and reads no
            // file.
            if (string.IsNullOrEmpty(sid))
            {
                return 0;
            }
            var removed = 0;
            using (var store = new FileStoreOperator())
            {
                // Matches each entry's Sid field, which for master entries holds the target SID,
                // so plain, remote and master entries for that user are all removed.
                removed = store.RemoveBySid(sid);
            }

            if (removed > 0)
            {
                logger.Info($"Deleted {removed} password cache entries associated with SID={sid}.");
            }
            return removed;
        }

        /// <summary>
        /// Encrypts a password using AES-CBC with the hmac-secret value.
        /// </summary>
        /// <param name="password">Plaintext password.</param>
        /// <param name="key">hmac-secret value (32bytes recommended).</param>
        /// <returns>Encrypted bytes as Base64 string.</returns>
        public static string CryptPassword(string password, byte[] key)
        {
            // Example: a 10-byte UTF-8 password is padded by PKCS7 to one 16-byte block, which
            // Base64 renders as 24 characters. A password of exactly 16 bytes gains a full padding
            // block, giving 32 bytes and 44 characters.
            using (var aes = CreateAes(key, PasswordEncryptionIv))
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(password);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// Decrypts a password encrypted with CryptPassword.
        /// </summary>
        /// <param name="cryptedPassword">Base64 encoded encrypted data.</param>
        /// <param name="key">hmac-secret value (32bytes recommended).</param>
        /// <returns>Decrypted plaintext password.</returns>
        public static string DecryptPassword(string cryptedPassword, byte[] key)
        {
            using (var aes = CreateAes(key, PasswordEncryptionIv))
            using (var decryptor = aes.CreateDecryptor())
            {
                // Expects standard Base64; Convert.FromBase64String throws FormatException on
                // invalid text. A wrong key usually surfaces as a CryptographicException from the
                // padding check in TransformFinalBlock.
                var encrypted = Convert.FromBase64String(cryptedPassword);
                var plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// Encrypts a password with AAGUID and the key store.
        /// </summary>
        public static string EncryptWithAaguid(string plainPassword, byte[] credentialId, byte[] aaguid)
        {
            var iv = DeriveAaguidIv(credentialId, aaguid);

            using (var cipher = new KeyStoreCipher(AaguidEncryptionKeyContainerName, iv))
            {
                // Encryption uses the key held in the AAGUID container plus the derived IV; the
                // result is web-safe Base64 like the remote-machine path.
                var encrypted = cipher.Crypt(Encoding.UTF8.GetBytes(plainPassword));
                return WebSafeBase64Converter.Encode(encrypted);
            }
        }

        public static string DecryptWithAaguid(string cryptedPassword, byte[] credentialId, byte[] aaguid)
        {
            var iv = DeriveAaguidIv(credentialId, aaguid);

            using (var cipher = new KeyStoreCipher(AaguidEncryptionKeyContainerName, iv))
            {
                var decrypted = cipher.Decrypt(WebSafeBase64Converter.Decode(cryptedPassword));
                return Encoding.UTF8.GetString(decrypted);
            }
        }

        /// <summary>
        /// IV = HMAC-SHA256(knownConstant, credId || aaguid)
        /// </summary>
        private static byte[] DeriveAaguidIv(byte[] credentialId, byte[] aaguid)
        {
            using (var hmac = new HMACSHA256(AaguidHashKey))
            {
                // Same 32-byte HMAC output as the remote-machine IV; the container key, not this
                // HMAC, does the encryption.
                return hmac.ComputeHash(credentialId.Concat(aaguid).ToArray());
            }
        }

        private static Aes CreateAes(byte[] key, byte[] iv)
        {
            var aes = Aes.Create();
            aes.BlockSize = 128;
            // The Key setter below accepts only 16, 24 or 32 bytes and resets KeySize to match,
            // throwing CryptographicException for any other length; a 32-byte hmac-secret gives
            // AES-256.
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // The IV must be 16 bytes to match the 128-bit block size, or the setter throws.
            aes.IV = iv;
            aes.Key = key;
            return aes;
        }

        /// <summary>
        /// Owns the named mutex from construction to Dispose and gives one caller at a time the
        /// whole file as an in-memory dictionary. It must be disposed, or the mutex stays held by
        /// the creating thread. The file is written only in Dispose.
        /// </summary>
        private sealed class FileStoreOperator : IDisposable
        {
            private static readonly ILog opLogger = LogManager.GetLogger(typeof(FileStoreOperator));

            private readonly Mutex _mutex;
            /// <summary>
            /// Keys are web-safe Base64 strings of the byte keys built by the outer class.
            /// </summary>
            private Dictionary<string, LogonPasswordItem> _entries;
            /// <summary>
            /// Set and successful removals set this flag, so Dispose skips rewriting the file after
            /// read-only use.
            /// </summary>
            private bool _dirty;

            public FileStoreOperator()
            {
                _mutex = CreateMutex();
                try
                {
                    // Waits without a timeout; the file is read only after ownership is taken, so
                    // no other process using this mutex can be in the middle of a write.
                    while (!_mutex.WaitOne(Timeout.Infinite, false))
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (AbandonedMutexException ex)
                {
                    // The previous owner exited without releasing; ownership now belongs to this thread.
                    opLogger.Warn("Logon password file mutex was abandoned by another process.", ex);
                }
                // Read runs after the mutex is acquired; a failed load leaves this map empty.
                _entries = Read();
            }

            public LogonPasswordItem Get(byte[] credentialId)
            {
                var key = KeyOf(credentialId);
                // Returns the stored instance itself, so changes take effect only if Set is called
                // before Dispose.
                return _entries.TryGetValue(key, out var item) ? item : null;
            }

            public void Set(byte[] credentialId, LogonPasswordItem item)
            {
                var key = KeyOf(credentialId);
                _entries[key] = item;
                _dirty = true;
            }

            public bool Remove(byte[] credentialId)
            {
                var key = KeyOf(credentialId);
                if (_entries.Remove(key))
                {
                    _dirty = true;
                    return true;
                }
                return false;
            }

            /// <summary>Deletes all entries whose SID (password cache owner) matches.</summary>
            public int RemoveBySid(string sid)
            {
                // Keys are collected into a list first, because removing from a Dictionary while
                // enumerating it throws InvalidOperationException.
                var targets = _entries.Where(kv => string.Equals(kv.Value.Sid, sid, StringComparison.Ordinal))
                                      .Select(kv => kv.Key)
                                      .ToList();
                foreach (var key in targets)
                {
                    _entries.Remove(key);
                }
                if (targets.Count > 0)
                {
                    _dirty = true;
                }
                return targets.Count;
            }

            /// <summary>Deletes all entries whose MasterCredentialId matches.</summary>
            public int RemoveByMasterCredentialId(string masterCredentialId)
            {
                // Ordinal comparison; entries whose MasterCredentialId is null do not match a
                // non-null target.
                var targets = _entries.Where(kv => string.Equals(kv.Value.MasterCredentialId, masterCredentialId, StringComparison.Ordinal))
                                      .Select(kv => kv.Key)
                                      .ToList();
                foreach (var key in targets)
                {
                    _entries.Remove(key);
                }
                if (targets.Count > 0)
                {
                    _dirty = true;
                }
                return targets.Count;
            }

            /// <summary>
            /// Equal byte sequences produce equal strings, so dictionary lookups compare key
            /// contents, not array references.
            /// </summary>
            private static string KeyOf(byte[] credentialId) => WebSafeBase64Converter.Encode(credentialId);

            private static Mutex CreateMutex()
            {
                var security = new MutexSecurity();
                // Lets Everyone wait on and release the mutex, so processes running under
                // different accounts can share it.
                security.AddAccessRule(new MutexAccessRule(
                    identity: new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    eventRights: MutexRights.Modify | MutexRights.Synchronize,
                    type: AccessControlType.Allow
                ));
                // Ownership is taken later by WaitOne, not at creation; if the mutex already
                // exists, it is opened and its existing security stays in place.
                return new Mutex(false, LogonPasswordFileOperateMutexName, out _, security);
            }

            private static Dictionary<string, LogonPasswordItem> Read()
            {
                var result = new Dictionary<string, LogonPasswordItem>();
                var path = StandalonePathConst.LogonPasswordFile;
                // A missing file is treated as an empty cache, which is the first-use case.
                if (!File.Exists(path))
                {
                    return result;
                }

                try
                {
                    byte[] raw;
                    // FileShare.None also blocks other opens of the file during the read, on top
                    // of the mutex.
                    using (var inStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var cipher = new KeyStoreCipher(OuterKeyContainerName, PasswordEncryptionIv))
                    {
                        raw = cipher.Decrypt(inStream);
                    }

                    // The file holds a CBOR array of maps, each with "Key" (the web-safe Base64
                    // string) and "Value" (an item from LogonPasswordItem.ToCbor); a repeated Key
                    // keeps the last value.
                    var arr = CBORObject.DecodeFromBytes(raw);
                    foreach (var pair in arr.Values)
                    {
                        var key = pair["Key"].AsString();
                        var item = LogonPasswordItem.FromCbor(pair["Value"]);
                        result[key] = item;
                    }
                }
                catch (Exception ex)
                {
                    opLogger.Warn("Failed to load Logon.dat. Treating as empty cache.", ex);
                    // Any failure, including a decrypt or decode error, discards the entries
                    // decoded so far. The constructor then holds an empty map, so a later Set and
                    // Dispose rewrites the file with only the new entries.
                    result.Clear();
                }

                return result;
            }

            private void Write()
            {
                var path = StandalonePathConst.LogonPasswordFile;
                try
                {
                    // Creates the parent folder on the first save; this does nothing when the
                    // folder exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    var arr = CBORObject.NewArray();
                    foreach (var kv in _entries)
                    {
                        var pair = CBORObject.NewMap();
                        pair["Key"] = CBORObject.FromObject(kv.Key);
                        pair["Value"] = kv.Value.ToCbor();
                        arr.Add(pair);
                    }

                    byte[] raw = arr.EncodeToBytes();
                    // FileMode.Create truncates an existing file, so each save replaces the whole
                    // cache with the current map.
                    using (var outStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var cipher = new KeyStoreCipher(OuterKeyContainerName, PasswordEncryptionIv))
                    {
                        cipher.Crypt(raw, outStream);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and not rethrown, so callers of Dispose cannot tell that
                    // the save failed.
                    opLogger.Warn("Failed to write Logon.dat", ex);
                }
            }

            public void Dispose()
            {
                try
                {
                    if (_dirty)
                    {
                        // Runs while the mutex is still held, so the next owner reads the
                        // completed file.
                        Write();
                    }
                }
                finally
                {
                    try
                    {
                        // ReleaseMutex throws if this thread does not own the mutex; the catch
                        // keeps that exception from leaving Dispose.
                        _mutex.ReleaseMutex();
                    }
                    catch
                    {
                        // ignored
                    }
                    _mutex.Dispose();
                }
            }
        }
    }
}
