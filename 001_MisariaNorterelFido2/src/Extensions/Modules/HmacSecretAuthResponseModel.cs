/*
 * Holds the decrypted hmac-secret outputs as one or two 32-byte values. The constructors reject a
 * null or wrong-length first secret and a wrong-length second secret.
 */
namespace Misaria.Norterel.Fido2.Extensions.Modules
{
	public class HmacSecretAuthResponseModel
	{
		public HmacSecretAuthResponseModel(byte[] secret1)
		{
			if (secret1 == null)
				throw new System.ArgumentNullException("secret1 is null.");

			if (secret1.Length != 32)
				throw new System.ArgumentException("secret1.Length is not 32.");

			this.Secret1 = secret1;
		}

		public HmacSecretAuthResponseModel(byte[] secret1, byte[] secret2)
			: this(secret1)
		{
			// A null secret2 passes, leaving Secret2 null.
			if (secret2 != null && secret2.Length != 32)
				throw new System.ArgumentException("secret2.Length is not 32.");

			this.Secret2 = secret2;
		}

		public byte[] Secret1 { get; private set; }

		public byte[] Secret2 { get; private set; }
	}
}
