/*
 * Noise AEAD cipher operations keyed by k, a 64-bit nonce, and associated data.
 */
namespace Misaria.Norterel.Fido2.Network.Noise
{
    public interface ICipherFunction
    {
        byte[] Encrypt(byte[] k, ulong nonce, byte[] ad, byte[] plaintext);

        byte[] Decrypt(byte[] k, ulong nonce, byte[] ad, byte[] ciphertext);
    }
}
