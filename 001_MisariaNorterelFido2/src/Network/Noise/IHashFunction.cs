/*
 * Hash and HMAC primitives for Noise; both lengths are counted in bytes.
 */
namespace Misaria.Norterel.Fido2.Network.Noise
{
    public interface IHashFunction
    {
        int HashLength { get; }

        int BlockLength { get; }

        byte[] CalcHash(byte[] data);

        byte[] CalcHmacHash(byte[] key, byte[] data);
    }
}
