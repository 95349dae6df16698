/*
 * Supplies the cipher, key derivation and hash primitives for the Noise handshake: AES-GCM from
 * BouncyCastle, an HKDF built on HMAC, and SHA-256 from System.Security.Cryptography. HkdfFunction
 * takes its HMAC from whatever IHashFunction it is given, so the hash choice also sets the HKDF
 * output length.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Misaria.Norterel.Fido2.Network.Noise.Functions
{
    public class AesGcmFunction : ICipherFunction
    {
        public byte[] Decrypt(byte[] k, ulong nonce, byte[] ad, byte[] ciphertext)
        {
            // A null ciphertext is treated as empty.
            if(ciphertext == null) { ciphertext = new byte[]{}; }
            var plaintext = new byte[ciphertext.Length];

            // BitConverter gives host byte order, so the bytes are reversed on little-endian
            // machines; nonce 1 becomes 00 00 00 00 00 00 00 01.
            byte[] nonceBin = BitConverter.GetBytes(nonce);
            // The nonce counter is encoded big-endian.
            if (BitConverter.IsLittleEndian) { nonceBin = nonceBin.Reverse().ToArray(); }

            nonceBin = (new byte[]{0, 0, 0, 0}).Concat(nonceBin).ToArray();

            // NOTE: GCM uses a 12 byte IV here: 4 zero bytes followed by the 8 byte nonce.
            var cipher = new GcmBlockCipher(new AesEngine());
            // 128 is the tag length in bits, so the last 16 bytes of the input are the tag; ad is
            // authenticated but not decrypted.
            var parameters = new AeadParameters(new KeyParameter(k), 128, nonceBin, ad);
            cipher.Init(false, parameters);

            // Perform decryption
            int retLen = cipher.ProcessBytes(ciphertext, 0, ciphertext.Length, plaintext, 0);
            // DoFinal checks the tag and throws InvalidCipherTextException on a mismatch, so a
            // tampered input or a wrong key, nonce or ad never returns plaintext.
            int finalLen = cipher.DoFinal(plaintext, retLen);

            // The buffer was sized to the whole input, tag included; the written counts trim it to
            // the plaintext, so 21 bytes in gives 5 bytes out.
            return plaintext.Take(finalLen + retLen).ToArray();
        }

        public byte[] Encrypt(byte[] k, ulong nonce, byte[] ad, byte[] plaintext)
        {
            if (plaintext == null) { plaintext = new byte[] { }; }

            byte[] nonceBin = BitConverter.GetBytes(nonce);
            // The nonce counter is encoded big-endian.
            if (BitConverter.IsLittleEndian) { nonceBin = nonceBin.Reverse().ToArray(); }

            nonceBin = (new byte[]{0, 0, 0, 0}).Concat(nonceBin).ToArray();

            // NOTE: GCM uses a 12 byte IV here: 4 zero bytes followed by the 8 byte nonce.
            byte[] ciphertext = new byte[plaintext.Length + 16];

            var cipher = new GcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(new KeyParameter(k), 128, nonceBin, ad);
            cipher.Init(true, parameters);

            // Perform encryption
            int retLen = cipher.ProcessBytes(plaintext, 0, plaintext.Length, ciphertext, 0);
            // DoFinal appends the 16-byte tag after the encrypted bytes, filling the buffer sized
            // at plaintext length plus 16.
            cipher.DoFinal(ciphertext, retLen);

            byte[] ciphertextPart = new byte[plaintext.Length];
            byte[] tagBytes       = new byte[16];

            Buffer.BlockCopy(ciphertext, 0,                 ciphertextPart, 0, plaintext.Length);
            Buffer.BlockCopy(ciphertext, plaintext.Length, tagBytes,        0, 16);

            // The result is the ciphertext followed by the tag, so 5 bytes of plaintext give 21
            // bytes.
            return ciphertextPart.Concat(tagBytes).ToArray();
        }
    }

    public class HkdfFunction : IKeyDelivationFunction
    {
        public IHashFunction HashFunction { get; private set; }

        public HkdfFunction(IHashFunction hashFunction)
        {
            this.HashFunction = hashFunction;
        }

        /// <summary>
        /// key1 is the HMAC of the input key material keyed by the chaining key. Each output is an
        /// HMAC under key1 of the previous output plus a counter byte: the first uses just the byte
        /// 1, the second appends 2 and the third appends 3. With SHA-256 each of the three outputs
        /// is 32 bytes, and callers that need only two ignore the third.
        /// </summary>
        public (byte[], byte[], byte[]) Calc(byte[] chainingKey, byte[] inputKeyMaterial)
        {
            var key1 = this.HashFunction.CalcHmacHash(chainingKey, inputKeyMaterial);
            var val1 = this.HashFunction.CalcHmacHash(key1, new byte[] { 1 });

            var key2 = this.HashFunction.CalcHmacHash(key1, val1.Append((byte)2).ToArray());
            var key3 = this.HashFunction.CalcHmacHash(key1, key2.Append((byte)3).ToArray());

            return (val1, key2, key3);
        }
    }
    
    public class Sha256Function : IHashFunction
    {
        /// <summary>
        /// SHA-256 digest size and internal block size in bytes; SimpleNoise sizes its chaining key
        /// and hash from HashLength.
        /// </summary>
        public int HashLength { get { return 32; } }
        public int BlockLength { get { return 64; } }

        public byte[] CalcHash(byte[] data)
        {
            using(var hashAlgorithm = System.Security.Cryptography.SHA256.Create())
            {
                return hashAlgorithm.ComputeHash(data);
            }
        }

        public byte[] CalcHmacHash(byte[] key, byte[] data)
        {
            // A new HMAC instance for each call keeps no state between calls; HMACSHA256 accepts a
            // key of any length.
            using(var hmac = new System.Security.Cryptography.HMACSHA256(key))
            {
                return (hmac.ComputeHash(data));
            }
        }
    }
}
