/*
 * Identifies a credential by id bytes, a credential type and optional transports, and converts to
 * and from a CBOR map. Types and transports travel as their string names.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialDescriptor
    {
        public byte[] Id { get; set; }

        public PublicKeyCredentialType Type { get; set; }

        public AuthenticatorTransport[] Transports { get; set; }

        public static PublicKeyCredentialDescriptor FromCbor(CBORObject cbor) {
            return FromCbor<PublicKeyCredentialDescriptor>(cbor);
        }

        /// <summary>
        /// Protected and generic so subclasses can reuse the field reads while constructing their
        /// own type. Each transport item is decoded from its string value.
        /// </summary>
        protected static T FromCbor<T>(CBORObject cbor) where T: PublicKeyCredentialDescriptor, new()
        {
            T po = new T() {
                Id = cbor.GetByteArray("id"),
                Type = PublicKeyCredentialTypeExt.FromCbor(cbor, "type"),
                Transports = cbor.GetArray<AuthenticatorTransport>("transports", (itemCbor) => (AuthenticatorTransportExt.Decode(itemCbor.GetString())))
            };
            return po;
        }

        public CBORObject ToCbor()
        {
            CBORObject pk = CBORObject.NewMap();
            pk["id"] = CBORObject.FromObject(Id);
            pk["type"] = CBORObject.FromObject(Type.GetName());
            // Transports is omitted when null or empty. Example: with Transports = [] the map
            // holds only "id" and "type".
            if (Transports != null && Transports.Length > 0)
            {
                CBORObject pkTransports = CBORObject.NewArray();
                foreach (var t in Transports)
                {
                    pkTransports.Add(t.GetName());
                }
                pk["transports"] = pkTransports;
            }

            return pk;
        }
    }
}
