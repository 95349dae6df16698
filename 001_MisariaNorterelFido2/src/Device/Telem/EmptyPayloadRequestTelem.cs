/*
 * A request whose payload is always a zero-length array.
 */
using PeterO.Cbor;

using Misaria.Norterel.Fido2.Device.Ctap;


namespace Misaria.Norterel.Fido2.Device.Telem
{
	public class EmptyPayloadRequestTelem : IRequestTelem
	{
		public virtual byte[] GetPayload()
		{
			return new byte[0];
		}
	}
}
