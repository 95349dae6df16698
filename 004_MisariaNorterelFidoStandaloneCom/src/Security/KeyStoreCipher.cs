/*
 * Hybrid encryption bound to an RSA key in a named machine key container. Each Crypt call makes a
 * fresh AES-256 key, wraps it with RSA-OAEP, and writes the wrapped key followed by the CBC
 * ciphertext; Decrypt splits that layout again. The IV is fixed per instance, so encrypting and
 * decrypting instances need the same container name and the same IV source.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// 名前付きマシンキーコンテナの RSA 鍵で保護する暗号（Logon.dat など）。
    /// 出力 = RSA-OAEP(AES鍵) || AES-256-CBC(データ)。AES鍵は毎回ランダム、IV は渡された値の先頭 16 バイト
    /// （HMAC-SHA256 の 32 バイトをそのまま受け取れる）。
    /// </summary>
    public sealed class KeyStoreCipher : IDisposable
    {
        private const int AesKeySize = 32;
        private const int AesBlockSize = 16;

        private readonly RSACryptoServiceProvider _rsa;
        private readonly byte[] _iv;

        public KeyStoreCipher(string keyContainerName, byte[] iv)
        {
            // Only the first 16 bytes are used: a longer input, such as a 32-byte HMAC, is
            // truncated, and a shorter one is rejected.
            if (iv == null || iv.Length < AesBlockSize)
            {
                throw new ArgumentException("IV must be at least 16 bytes.", nameof(iv));
            }
            _iv = new byte[AesBlockSize];
            Array.Copy(iv, _iv, AesBlockSize);

            // CP（SYSTEM）とサービスで同じ鍵を使うためマシンストアに置く。無ければ生成して保存される。
            var csp = new CspParameters
            {
                KeyContainerName = keyContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore,
            };
            // The 2048 applies only when the container is created; an existing key is loaded with
            // whatever size it has.
            _rsa = new RSACryptoServiceProvider(2048, csp);
        }

        public byte[] Crypt(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                Crypt(data, ms);
                return ms.ToArray();
            }
        }

        public void Crypt(byte[] data, Stream output)
        {
            using (var aes = CreateAes())
            {
                aes.GenerateKey();
                // With a 2048-bit key the wrapped AES key is 256 bytes, written first so Decrypt
                // can find it at a fixed offset.
                var wrappedKey = _rsa.Encrypt(aes.Key, true);
                output.Write(wrappedKey, 0, wrappedKey.Length);
                using (var encryptor = aes.CreateEncryptor())
                {
                    // PKCS7 always adds padding, so the ciphertext is the data length rounded up
                    // to the next multiple of 16: 0 bytes give 16, and 20 bytes give 32.
                    var enc = encryptor.TransformFinalBlock(data, 0, data.Length);
                    output.Write(enc, 0, enc.Length);
                }
            }
        }

        public byte[] Decrypt(Stream input)
        {
            using (var ms = new MemoryStream())
            {
                // The whole stream is buffered in memory before the byte-array overload parses it.
                input.CopyTo(ms);
                return Decrypt(ms.ToArray());
            }
        }

        public byte[] Decrypt(byte[] all)
        {
            // The wrapped-key length comes from the loaded key's size, which matches what Crypt
            // wrote with the same container.
            var wrappedLength = _rsa.KeySize / 8;
            // The minimum is one wrapped key plus one AES block: 256 + 16 = 272 bytes for a
            // 2048-bit key.
            if (all.Length < wrappedLength + AesBlockSize)
            {
                throw new CryptographicException("Encrypted data is too short.");
            }
            var wrappedKey = new byte[wrappedLength];
            Array.Copy(all, wrappedKey, wrappedLength);

            using (var aes = CreateAes())
            {
                aes.Key = _rsa.Decrypt(wrappedKey, true);
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(all, wrappedLength, all.Length - wrappedLength);
                }
            }
        }

        private Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.KeySize = AesKeySize * 8;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV = _iv;
            return aes;
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }
    }
}
