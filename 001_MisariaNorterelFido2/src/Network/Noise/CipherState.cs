using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Network.Noise
{
    /// <summary>
    /// Holds the symmetric key and a 64-bit nonce for one direction of an encrypted session. Each
    /// successful encrypt or decrypt uses the current nonce and then advances it by one.
    /// </summary>
    public class CipherState
    {
        /// <summary>
        /// A null key means no key is set. Both operations then return their input unchanged and
        /// the nonce does not move.
        /// </summary>
        private byte[] cipherKey;
        private ulong nonce;

        /// <summary>
        /// Returns the array itself, so changes made by a caller affect this state.
        /// </summary>
        public byte[] CipherKey
        {
            get { return cipherKey; }
        }

        public ICipherFunction CipherFunction { get; private set; }

        public CipherState(ICipherFunction cipherFn)
        {
            CipherFunction = cipherFn;
        }

        /// <summary>
        /// Starts the counter at 0 for a fresh key.
        /// </summary>
        public void InitializeKey(byte[] key)
        {
            InitializeKey(key, 0UL);
        }

        /// <summary>
        /// Replaces both the key and the counter. Passing null switches the state back to
        /// pass-through.
        /// </summary>
        public void InitializeKey(byte[] key, ulong nonce)
        {
            this.cipherKey = key;
            this.nonce = nonce;
        }

        /**
         * Encrypts plaintext using the cipher key, nonce and provided associated data.
         * If key is not set there is no encryption applied and the plaintext is returned.
         * <para>
         * \param [in] ad Associated data that is used for authenticating the cipher.
         * \param [in] plaintext The message to be encrypted.
         * \returns The encrypted data, or the original plaintext is key is not set.
         */
        public byte[] EncryptWithAd(byte[] ad, byte[] plaintext)
        {
            // Without a key the plaintext is returned as is, and the nonce stays where it is.
            if (cipherKey == null)
            {
                return plaintext;
            }
            else
            {
                // The nonce advances only after a successful call. A failed encrypt can be retried
                // with the same nonce.
                bool noException = true;
                try
                {
                    return CipherFunction.Encrypt(cipherKey, nonce, ad, plaintext);
                }
                catch
                {
                    noException = false;
                    throw;
                }
                finally
                {
                    if (noException)
                    {
                        // The increment is unchecked ulong arithmetic, so after ulong.MaxValue it
                        // wraps to 0 and reuses nonces.
                        nonce++;
                    }
                }
            }
        }

        /**
         * Decrypts ciphertext using the cipher key, nonce and provided associated data.
         * If key is not set there is no decryption applied and the ciphertext is returned.
         * <para>
         * \param [in] ad Associated data that is used for authenticating the cipher.
         * \param [in] ciphertext The message to be decrypted.
         * \returns The decrypted data, or the original ciphertext is key is not set.
         */
        public byte[] DecryptWithAd(byte[] ad, byte[] ciphertext)
        {
            // Without a key the ciphertext is returned as is, and the nonce does not advance.
            if (cipherKey == null)
            {
                return ciphertext;
            }
            else
            {
                // A failed decrypt, such as an authentication failure, leaves the nonce unchanged,
                // so the next message is still tried with the same nonce.
                bool noException = true;
                try
                {
                    return CipherFunction.Decrypt(cipherKey, nonce, ad, ciphertext);
                }
                catch
                {
                    noException = false;
                    throw;
                }
                finally
                {
                    if (noException)
                    {
                        // Keeps this counter in step with the sender's counter. Every message must
                        // be decrypted in the order it was sent.
                        nonce++;
                    }
                }
            }
        }
    }
}
