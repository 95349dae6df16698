/*
 * Holds one credential-provider field as four independent auto-properties: its interop field
 * descriptor, its display state, its interactive state and an untyped value. No logic runs here,
 * so any consistency between them is up to the code that fills them.
 */
using CredProvider.NET.Interop2;

namespace Misaria.NorteRel.Common.CredentialProvider.View
{
    /// <summary>
    /// Credential Descriptor.
    /// </summary>
    public class CredentialDescriptor
    {
        /// <summary>
        /// Descriptor.
        /// </summary>
        public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Descriptor
        {
            get;
            set;
        }

        /// <summary>
        /// State.
        /// </summary>
        public _CREDENTIAL_PROVIDER_FIELD_STATE State
        {
            get;
            set;
        }

        /// <summary>
        /// InteractiveState.
        /// </summary>
        public _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE InteractiveState
        {
            get;
            set;
        }

        /// <summary>
        /// Value.
        /// </summary>
        public object Value
        {
            get;
            set;
        }
    }
}
