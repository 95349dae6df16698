/*
 * An extension result that can be given as a Newtonsoft JSON object.
 */
using Newtonsoft.Json.Linq;

namespace Misaria.Norterel.Fido2.Extensions
{
    public interface IFido2ExtensionJsonResponseSendable
    {
        JObject GetJsonObject();
    }
}
