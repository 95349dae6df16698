/*
 * Names the two Noise handshake patterns, both mixing a pre-shared key first.
 */
namespace Misaria.Norterel.Fido2.Network.Noise
{
	public enum HandshakePattern
	{
		NKpsk0,

		KNpsk0,
	}
}
