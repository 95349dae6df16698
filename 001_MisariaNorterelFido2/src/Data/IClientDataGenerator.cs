/*
 * Produces client data JSON from a challenge and origin, with one method for each of the two
 * operations.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public interface IClientDataGenerator
    {
        string GenerateRegisterClientData(byte[] challenge, string origin);
        string GenerateAuthenticateClientData(byte[] challenge, string origin);
    }
}
