/*
 * Keeps each user's registered security-key credentials in one file per user under a configured
 * directory. Each file holds a StandaloneUserCredential with a list of device entries, written as
 * indented JSON, UTF-8 encoded and passed through DpapiUtils.Protect. Most operations follow the
 * same pattern: resolve the path from the user id, read the whole file through ReadFile, change
 * the list in memory, and write it back whole through WriteFile. Credentials are keyed by their id
 * encoded with WebSafeBase64Converter. Exceptions from reading or unprotecting a file reach the
 * caller, while write and delete failures are logged and returned as false.
 */
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.Fls.Fido.Connector.Local;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Common.Store
{

    /// <summary>
    /// The only instance state is the directory path, with no cache or lock, so every call works on
    /// whatever is on disk at that moment.
    /// </summary>
    public class CredentialFileStore : ICredentialsStore<PublicKeyCredentialUserEntity>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CredentialFileStore));
        /// <summary>
        /// Directory holding one .cred.enc file per user, named from the user id bytes read as
        /// UTF-8 text; it is created on the first RegisterDevice, not in the constructor.
        /// </summary>
        private readonly string _credentialDir;

        public CredentialFileStore(string credentialDir)
        {
            // A null directory is rejected here so GetCredentialPath never combines with null; the
            // directory itself need not exist yet.
            _credentialDir = credentialDir ?? throw new ArgumentNullException(nameof(credentialDir));
        }

        /// <summary>
        /// 初期登録のエントリ。
        /// </summary>
        public bool Register(PublicKeyCredentialUserEntity user, PublicKeyCredential credential)
        {
            // Turns a new credential into a stored entry: the id and the CBOR-encoded public key
            // become web-safe Base64 strings, the algorithm is kept as its integer code, the
            // counter starts at 0, and fixed name and registrant values are filled in; file
            // creation is left to RegisterDevice.
            return RegisterDevice(user, new StandaloneDeviceCredential
            {
                CredentialId = WebSafeBase64Converter.Encode(credential.Descriptor.Id),
                PublicKey = WebSafeBase64Converter.Encode(credential.PublicKey.ToCbor().EncodeToBytes()),
                PublicKeyAlgorithm = credential.PublicKey.Algorithm.EncodeToInt(),
                Aaguid = string.Empty, // TPM環境ではAAGUIDが取れないため空
                DeviceName = "Security Key",
                SignCount = 0,
                RegisteredAt = DateTime.UtcNow,
                RegisteredBy = "admin",
            });
        }

        /// <summary>
        /// 登録されたすべてのデバイスのクレデンシャルを返す。
        /// </summary>
        public PublicKeyCredential[] GetCredentials(PublicKeyCredentialUserEntity user)
        {
            var path = GetCredentialPath(user);
            var data = ReadFile(path);
            // A user with no file gets an empty array, not null.
            if (data == null) return new PublicKeyCredential[0];

            var list = new List<PublicKeyCredential>();
            // Each entry is decoded back: the id from Base64 to bytes, and the key from Base64 to
            // CBOR bytes to a CBOR object to CredentialPublicKey; the type is always set to
            // public-key.
            foreach (var device in data.Devices)
            {
                try
                {
                    list.Add(new PublicKeyCredential
                    {
                        Descriptor = new PublicKeyCredentialDescriptor
                        {
                            Id = WebSafeBase64Converter.Decode(device.CredentialId),
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        PublicKey = CredentialPublicKey.FromCbor(
                            PeterO.Cbor.CBORObject.DecodeFromBytes(
                                WebSafeBase64Converter.Decode(device.PublicKey))),
                    });
                }
                catch (Exception ex)
                {
                    // 1件の変換失敗で残りまで落とさない
                    logger.Warn("Failed to convert device entry. CredentialId=" + device.CredentialId, ex);
                }
            }

            // The result can be shorter than the stored list when entries failed to convert; the
            // file itself is left unchanged.
            return list.ToArray();
        }

        public bool RemoveCredential(PublicKeyCredentialUserEntity user, PublicKeyCredential credential)
        {
            // A credential matches only if its descriptor id bytes encode to exactly the string
            // that Register stored.
            return RemoveCredentialById(user, WebSafeBase64Converter.Encode(credential.Descriptor.Id));
        }

        /// <summary>
        /// ユーザーにひもづくすべてのデバイス情報ファイルを削除する。
        /// </summary>
        public bool RemoveUser(PublicKeyCredentialUserEntity user)
        {
            var path = GetCredentialPath(user);
            // False means either that there was no file or that the delete failed; only the second
            // case is logged.
            if (!File.Exists(path)) return false;
            try
            {
                File.Delete(path);
                logger.Info("Deleted the credential file. Path=" + path);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete the credential file. Path=" + path, ex);
                return false;
            }
        }

        // ── デバイス単位操作 ──────────────────────────────

        public bool RegisterDevice(PublicKeyCredentialUserEntity user, StandaloneDeviceCredential device)
        {
            var path = GetCredentialPath(user);
            // The first device for a user creates the header: the user id bytes are read as UTF-8,
            // and the display name falls back to the login name when null.
            var data = ReadFile(path) ?? new StandaloneUserCredential
            {
                UserId = Encoding.UTF8.GetString(user.Id),
                UserName = user.DisplayName ?? user.Name,
                AuthTargetType = "LocalMachine",
            };

            // Entries are appended without checking for an existing CredentialId, so registering
            // the same device twice stores two entries.
            data.Devices.Add(device);
            try
            {
                Directory.CreateDirectory(_credentialDir);
                WriteFile(path, data);
                logger.Info("Registered the device. UserId=" + data.UserId + ", CredentialId=" + device.CredentialId);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to write the credential file. Path=" + path, ex);
                return false;
            }
        }

        /// <summary>
        /// 指定デバイスを削除する。
        /// 全デバイスが消えた場合はファイルを削除する。
        /// </summary>
        public bool RemoveCredentialById(PublicKeyCredentialUserEntity user, string credentialId)
        {
            var path = GetCredentialPath(user);
            var data = ReadFile(path);
            if (data == null) return false;

            // Comparing the counts before and after RemoveAll shows whether anything matched;
            // every entry with that id is removed, duplicates included.
            var before = data.Devices.Count;
            data.Devices.RemoveAll(d => d.CredentialId == credentialId);
            if (data.Devices.Count == before) return false;    // 該当なし

            try
            {
                // Removing the last device deletes the file instead of writing an empty list, so
                // ReadFile then returns null and a later RegisterDevice rebuilds the header.
                if (data.Devices.Count == 0)
                {
                    File.Delete(path);
                    logger.Info("Deleted the credential file because the last device was removed. Path=" + path);
                }
                else
                {
                    WriteFile(path, data);
                    logger.Info("Deleted the device. CredentialId=" + credentialId);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update the credential file. Path=" + path, ex);
                return false;
            }
        }

        public bool UpdateDeviceName(PublicKeyCredentialUserEntity user, string credentialId, string newName)
        {
            var path = GetCredentialPath(user);
            var data = ReadFile(path);
            if (data == null) return false;

            // Only the first entry with this id is renamed; a missing file or unknown id returns
            // false without writing.
            var device = data.Devices.FirstOrDefault(d => d.CredentialId == credentialId);
            if (device == null) return false;

            device.DeviceName = newName;

            try
            {
                WriteFile(path, data);
                logger.Info("Updated the device name. CredentialId=" + credentialId + ", NewName=" + newName);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update the device name. CredentialId=" + credentialId, ex);
                return false;
            }
        }

        public bool UpdateSignCount(PublicKeyCredentialUserEntity user, byte[] credentialId, int newSignCount)
        {
            // The id arrives as raw bytes and is encoded the same way Register stored it before
            // matching.
            var credentialIdStr = WebSafeBase64Converter.Encode(credentialId);
            var path            = GetCredentialPath(user);
            var data            = ReadFile(path);
            if (data == null) return false;

            var device = data.Devices.FirstOrDefault(d => d.CredentialId == credentialIdStr);
            if (device == null) return false;

            device.SignCount = newSignCount;   // 0 でも反映する

            try
            {
                WriteFile(path, data);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update SignCount. CredentialId=" + credentialIdStr, ex);
                return false;
            }
        }

        public List<StandaloneDeviceCredential> GetDevices(PublicKeyCredentialUserEntity user)
        {
            var path = GetCredentialPath(user);
            // Returns the deserialized list itself, or a new empty one when the user has no file;
            // changes made to it are not written to disk.
            return ReadFile(path)?.Devices ?? new List<StandaloneDeviceCredential>();
        }

        // ── ファイル I/O ──────────────────────────────────

        private string GetCredentialPath(PublicKeyCredentialUserEntity user)
            => Path.Combine(_credentialDir, Encoding.UTF8.GetString(user.Id) + ".cred.enc");

        /// <summary>
        /// Absent file yields null; otherwise the whole file is read, unprotected, decoded as UTF-8
        /// and deserialized from JSON, and any failure along the way throws to the caller.
        /// </summary>
        private StandaloneUserCredential ReadFile(string path)
        {
            if (!File.Exists(path)) return null;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var encBuf = new byte[fs.Length];
                fs.Read(encBuf, 0, encBuf.Length);

                var decBuf = DpapiUtils.Unprotect(encBuf);
                var json   = Encoding.UTF8.GetString(decBuf);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<StandaloneUserCredential>(json);
            }
        }

        /// <summary>
        /// Reverses ReadFile's steps in the opposite order: JSON, UTF-8 bytes, DpapiUtils.Protect,
        /// then the file.
        /// </summary>
        private void WriteFile(string path, StandaloneUserCredential data)
        {
            var json   = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            var plainBuf = Encoding.UTF8.GetBytes(json);
            var encBuf = DpapiUtils.Protect(plainBuf);

            // FileMode.Create truncates an existing file, and FileShare.None keeps other handles
            // out while it is written.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(encBuf, 0, encBuf.Length);
            }
        }
    }
}
