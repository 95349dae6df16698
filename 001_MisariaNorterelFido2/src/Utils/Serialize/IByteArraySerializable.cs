/*
 * Produces the implementing instance's byte-array form, the counterpart of ReadByteArray.
 */
namespace Misaria.Norterel.Fido2.Utils.Serialize
{
    public interface IByteArraySerializable
    {
        byte[] GetByteArray();
    }
}
