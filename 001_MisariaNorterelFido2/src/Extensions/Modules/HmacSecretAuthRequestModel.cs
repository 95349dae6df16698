/*
 * Carries the hmac-secret inputs: one 32-byte salt or two, validated in the constructors.
 * HmacSecretExtension fills SharedSecret while building the request and reads it back later to
 * decrypt the reply.
 */
using Misaria.Norterel.Fido2.Device.Pin;

namespace Misaria.Norterel.Fido2.Extensions.Modules
{
	public class HmacSecretAuthRequestModel
	{
		public HmacSecretAuthRequestModel(byte[] salt1)
		{
			if (salt1 == null)
				throw new System.ArgumentNullException("salt1 is null.");

			if (salt1.Length != 32)
				throw new System.ArgumentException("salt1.Length is not 32.");

			this.Salt1 = salt1;
		}

		public HmacSecretAuthRequestModel(byte[] salt1, byte[] salt2)
			: this(salt1)
		{
			// A null salt2 is accepted and gives the single-salt form.
			if (salt2 != null && salt2.Length != 32)
				throw new System.ArgumentException("salt2.Length is not 32.");

			this.Salt2 = salt2;
		}

		public byte[] Salt1 { get; private set; }

		public byte[] Salt2 { get; private set; }

		/// <summary>
		/// Stand an shared info for Authenticate() process.
		/// </summary>
		internal SharedSecretInfo SharedSecret { get; set; }
	}
}
