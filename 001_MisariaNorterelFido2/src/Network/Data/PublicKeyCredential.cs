/*
 * Pairs a credential descriptor with its public key and converts the pair to and from a CBOR map
 * keyed by the text labels "Descriptor" and "PublicKey". ToCbor and FromCbor use the same labels,
 * so a value written by one can be read by the other.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredential
    {
        private static readonly string DescriptorLabel = "Descriptor";
        private static readonly string PublicKeyLabel = "PublicKey";

        public PublicKeyCredentialDescriptor Descriptor { get; set; }

        public CredentialPublicKey PublicKey { get; set; }

        /// <summary>
        /// Both Descriptor and PublicKey must be set. A null one throws NullReferenceException when
        /// its ToCbor is called.
        /// </summary>
        public CBORObject ToCbor()
        {
            CBORObject po = CBORObject.NewMap();
            po[DescriptorLabel] = Descriptor.ToCbor();
            po[PublicKeyLabel] = PublicKey.ToCbor();
            return po;
        }

        public static PublicKeyCredential FromCbor(CBORObject cbor)
        {
            return new PublicKeyCredential()
            {
                Descriptor = PublicKeyCredentialDescriptor.FromCbor(cbor[DescriptorLabel]),
                PublicKey = CredentialPublicKey.FromCbor(cbor[PublicKeyLabel])
            };
        }
    }
}
