/*
 * Keeps the Noise symmetric state for the NKpsk0 and KNpsk0 handshakes with P-256, AES-GCM and
 * SHA-256: a chaining key, a running handshake hash and one CipherState. The caller drives the
 * handshake by calling MixHash, MixKey, MixKeyAndHash, EncryptAndHash and DecryptAndHash in the
 * order its pattern requires. Both peers must make the same calls with the same data for their
 * hashes and keys to agree. Split ends the handshake by deriving two fresh cipher states for
 * transport.
 */
using System;
using System.Linq;
using System.Text;
using Misaria.Norterel.Fido2.Network.Noise.Functions;

namespace Misaria.Norterel.Fido2.Network.Noise
{
    public class SimpleNoise
    {
        /// <summary>
        /// The Noise upper bound on the size of one message, in bytes.
        /// </summary>
        public const int MaxMessageLength    = 65535;

        public HandshakePattern HandshakePattern { get; private set; }
        public IHashFunction HashFunction { get; private set; }
        public IKeyDelivationFunction KeyDelivationFunction { get; private set; }
        public ICipherFunction CipherFunction { get; private set; }
        
        private byte[] chainingKey;
        private byte[] hash;

        private const string KNProtocolName = "Noise_KNpsk0_P256_AESGCM_SHA256";
        private const string NKProtocolName = "Noise_NKpsk0_P256_AESGCM_SHA256";

        private  CipherState cipherState;

        /// <summary>
        /// The default HKDF is built over HashFunction, so a custom hashFn also changes key
        /// derivation. Only NKpsk0 and KNpsk0 run InitializeSymmetric; for any other pattern the
        /// chaining key and hash stay zero and cipherState stays null.
        /// </summary>
        public SimpleNoise(HandshakePattern pattern, ICipherFunction cipherFn = null, IHashFunction hashFn = null, HkdfFunction hkdfFn = null)
        {
            this.HandshakePattern = pattern;


            this.CipherFunction = cipherFn ?? new AesGcmFunction();
            this.HashFunction   = hashFn   ?? new Sha256Function();
            this.KeyDelivationFunction = hkdfFn ?? new HkdfFunction(HashFunction);

            this.chainingKey = new byte[HashFunction.HashLength];
            this.hash  = new byte[HashFunction.HashLength];

            switch(pattern)
            {
                case HandshakePattern.NKpsk0:
                    InitializeSymmetric(NKProtocolName);
                    break;
                case HandshakePattern.KNpsk0:
                    InitializeSymmetric(KNProtocolName);
                    break;
            }
        }


        private void Clear(byte[] dist)
        {
            for (int i = 0; i < dist.Length; i++)
            {
                dist[i] = 0;
            }
        }

        /// <summary>
        /// Copies into the existing destination array, keeping its length; with a longer source,
        /// only the first dist.Length bytes are taken.
        /// </summary>
        private void CopyTo(byte[] src, byte[] dist)
        {
            for (int i = 0; i < Math.Min(src.Length, dist.Length); i++)
            {
                dist[i] = src[i];
            }
        }

        private void InitializeSymmetric(string protocolName)
        {
            InitializeSymmetric(Encoding.UTF8.GetBytes(protocolName));
        }

        private void InitializeSymmetric(byte[] protocolNameBin)
        {
            // Clearing first makes the bytes after a short name zero.
            Clear(this.hash);

            // Both protocol names are 31 bytes, so they are copied rather than hashed, and h
            // becomes the name plus one zero byte; names longer than HashLength are hashed
            // instead.
            if(protocolNameBin.Length <= HashFunction.HashLength)
            {
                CopyTo(protocolNameBin, this.hash);
            }
            else
            {
                CopyTo(HashFunction.CalcHash(protocolNameBin), this.hash);
            }

            // The chaining key starts equal to h.
            CopyTo(this.hash, this.chainingKey);
            
            this.cipherState = new CipherState(CipherFunction);
        }

        /// <summary>
        /// h = HASH(h || data)
        /// </summary>
        /// <param name="data">Data</param>
        public void MixHash(byte[] data)
        {
            // Assigns a new array, so a reference from an earlier GetHandshakeHash call keeps the
            // old value.
            this.hash = HashFunction.CalcHash(this.hash.Concat(data).ToArray());
        }

        public void MixKeyAndHash(byte[] data)
        {
            (var ck, var tempH, var k) = KeyDelivationFunction.Calc(this.chainingKey, data);

            CopyTo(ck, this.chainingKey);
            MixHash(tempH);
            cipherState.InitializeKey(k);
        }

        public void MixKey(byte[] data)
        {
            (var ck, var k, _) = KeyDelivationFunction.Calc(this.chainingKey, data);

            CopyTo(ck, this.chainingKey);

            cipherState.InitializeKey(k);
        }

        public byte[] EncryptAndHash(byte[] plaintext)
        {
            // The current h is the associated data, and only then is the ciphertext mixed in;
            // swapping these steps would leave the two peers with different hashes.
            byte[] ciphertext = cipherState.EncryptWithAd(this.hash, plaintext);
            MixHash(ciphertext);
            return ciphertext;
        }

        public byte[] DecryptAndHash(byte[] ciphertext)
        {
            // The ciphertext, not the plaintext, is hashed, so both sides mix identical bytes; if
            // decryption throws, h is left unchanged.
            byte[] plaintext = cipherState.DecryptWithAd(hash, ciphertext);
            MixHash(ciphertext);
            return plaintext;
        }

        public (CipherState, CipherState) Split()
        {
            (var k1, var k2, _) = KeyDelivationFunction.Calc(this.chainingKey, new byte[0]);

            var ci1 = new CipherState(CipherFunction);
            var ci2 = new CipherState(CipherFunction);
            ci1.InitializeKey(k1);
            ci2.InitializeKey(k2);
            return (ci1, ci2);
        }
        public byte[] GetHandshakeHash()
        {
            // Returns the internal array itself, so changing its contents changes the state.
            return hash;
        }
    }
}
