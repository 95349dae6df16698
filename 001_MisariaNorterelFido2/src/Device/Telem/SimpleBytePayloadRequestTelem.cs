/*
 * A request that returns whatever byte array was assigned, unchanged.
 */
namespace Misaria.Norterel.Fido2.Device.Telem
{
	public class SimpleBytePayloadRequestTelem : IRequestTelem
	{
		public byte[] Payload { get; set; }

		public virtual byte[] GetPayload()
		{
			return this.Payload;
		}
	}
}
