/*
 * Contract for issuing challenges per user and later reading or consuming them, where users are
 * keyed by their raw id bytes.
 */
using Misaria.Norterel.Fido2.Utils.Encoding;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fls.Fido.Connector.Local
{
    public interface IChallengeStore
    {
        byte[] CreateChallenge(byte[] userId);

        byte[] GetLastChallenge(byte[] userId);

        bool ConsumeMatchingChallenge(byte[] userId, byte[] challenge);
    }
}
