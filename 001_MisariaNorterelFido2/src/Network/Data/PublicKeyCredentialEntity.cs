/*
 * Base for the relying-party and user entities, holding a name and an optional icon. FromCbor<T>
 * creates the subclass and calls the virtual ReadCbor, so an override in a subclass decides which
 * fields are read. ToCbor writes the fields that subclasses then copy into their own maps.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialEntity
    {
        public virtual string Name { get; set; }

        public virtual string Icon { get; set; }

        public static PublicKeyCredentialEntity FromCbor(CBORObject cbor) {
            return FromCbor<PublicKeyCredentialEntity>(cbor);
        }

        /// <summary>
        /// Because ReadCbor is virtual, a subclass override runs here even though this method lives
        /// in the base class.
        /// </summary>
        protected static T FromCbor<T>(CBORObject cbor) where T: PublicKeyCredentialEntity, new() {
            T po = new T();
            po.ReadCbor(cbor);
            return po;
        }

        public virtual CBORObject ToCbor()
        {
            CBORObject pkEntityMap = CBORObject.NewMap();
            // "name" is always written, even when Name is null, while "icon" is written only when
            // Icon is non-null.
            pkEntityMap["name"] = CBORObject.FromObject(Name);
            if (Icon != null)
            {
                pkEntityMap["icon"] = CBORObject.FromObject(Icon);
            }

            return pkEntityMap;
        }

        public virtual PublicKeyCredentialEntity ReadCbor(CBORObject cbor) {
            Name = cbor.GetString("name");
            Icon = cbor.GetString("icon");
            return this;
        }
    }
}
