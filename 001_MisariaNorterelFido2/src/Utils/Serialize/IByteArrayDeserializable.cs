/*
 * Populates the implementing instance in place by parsing a byte array.
 */
namespace Misaria.Norterel.Fido2.Utils.Serialize
{
    public interface IByteArrayDeserializable
    {
        void ReadByteArray(byte[] bytes);
    }
}
