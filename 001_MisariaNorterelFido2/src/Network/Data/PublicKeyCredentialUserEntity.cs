/*
 * Adds a display name and an id in bytes to the base entity. ReadCbor is overridden to route
 * through ReadUserCbor, so creating the entity through the generic base FromCbor<T> fills all the
 * user fields, and callers that hold the concrete type can call ReadUserCbor directly. ToCbor
 * merges the base map with the user fields.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialUserEntity: PublicKeyCredentialEntity
    {
        public virtual string DisplayName { get; set; }

        public virtual byte[] Id { get; set; }

        public new static PublicKeyCredentialUserEntity FromCbor(CBORObject cbor) {
            return FromCbor<PublicKeyCredentialUserEntity>(cbor);
        }

        protected new static T FromCbor<T>(CBORObject cbor) where T: PublicKeyCredentialUserEntity, new() {
            T po = PublicKeyCredentialEntity.FromCbor<T>(cbor);
            po.ReadCbor(cbor);
            return po;
        }

        public override CBORObject ToCbor()
        {
            CBORObject param = CBORObject.NewMap();
            // "id" comes first, then name and icon are copied from the base map. "displayName" is
            // added only when it is neither null nor empty.
            param["id"] = CBORObject.FromObject(Id);
            
            CBORObject pkUser = base.ToCbor();
            foreach (var k in pkUser.Keys)
            {
                param[k] = pkUser[k];
            }

            if (!String.IsNullOrEmpty(DisplayName))
            {
                param["displayName"] = CBORObject.FromObject(DisplayName);
            }

            return param;
        }

        /// <summary>
        /// Routes the virtual base entry point to the user-specific reader, so base-class creation
        /// paths also fill DisplayName and Id.
        /// </summary>
        public override PublicKeyCredentialEntity ReadCbor(CBORObject cbor)
        {
            return ReadUserCbor(cbor);
        }

        /// <summary>
        /// Calls the base implementation directly, not the virtual one, to read name and icon
        /// without recursing back into this method. It then reads the user fields and returns this
        /// instance typed as the user entity.
        /// </summary>
        public virtual PublicKeyCredentialUserEntity ReadUserCbor(CBORObject cbor)
        {
            base.ReadCbor(cbor);

            DisplayName = cbor.GetString("displayName");
            Id = cbor.GetByteArray("id");
            return this;
        }
    }
}
