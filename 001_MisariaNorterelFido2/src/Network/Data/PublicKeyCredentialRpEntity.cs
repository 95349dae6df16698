/*
 * Adds a relying-party id to the base entity and writes and reads it alongside the base name and
 * icon.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialRpEntity: PublicKeyCredentialEntity
    {
        public virtual string Id { get; set; }

        public override CBORObject ToCbor()
        {
            CBORObject rpParam = CBORObject.NewMap();
            // "id" is placed first, and the base map's keys are then copied in. The base map never
            // writes "id", so no key is overwritten.
            rpParam["id"] = CBORObject.FromObject(Id);
            CBORObject pkRp = base.ToCbor();
            foreach (var k in pkRp.Keys)
            {
                rpParam[k] = pkRp[k];
            }

            return rpParam;
        }

        public new static PublicKeyCredentialRpEntity FromCbor(CBORObject cbor) {
            return FromCbor<PublicKeyCredentialRpEntity>(cbor);
        }

        /// <summary>
        /// Hides the base FromCbor&lt;T&gt; with "new". It reads name and icon through the base
        /// method first, then fills Id from the "id" entry.
        /// </summary>
        protected new static T FromCbor<T>(CBORObject cbor) where T : PublicKeyCredentialRpEntity, new() {
            T po = PublicKeyCredentialEntity.FromCbor<T>(cbor);
            po.Id = cbor.GetString("id");
            return po;
        }
    }
}
