/*
 * Noise key derivation: from chaining key and input material, returns three keys.
 */
namespace Misaria.Norterel.Fido2.Network.Noise
{
    public interface IKeyDelivationFunction
    {
        IHashFunction HashFunction { get; }

        (byte[] ChainingKey, byte[] OutputKey, byte[] ExtraOutputKey) Calc(byte[] chainingKey, byte[] inputKeyMaterial);
    }
}
