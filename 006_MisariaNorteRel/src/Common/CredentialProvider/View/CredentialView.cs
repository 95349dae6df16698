using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Misaria.NorteRel.Common.CredentialProvider.View
{
    /// <summary>
    /// Credential View: the tile's fields in the order they were added; a field's index is its ID.
    /// </summary>
    public class CredentialView
    {
        /// <summary>
        /// fields.
        /// </summary>
        private readonly List<CredentialDescriptor> fields = new List<CredentialDescriptor>();

        /// <summary>
        /// Active.
        /// </summary>
        public bool Active
        {
            get;
            set;
        }

        /// <summary>
        /// DescriptorCount.
        /// </summary>
        public int DescriptorCount
        {
            get { return this.fields.Count; }
        }

        /// <summary>
        /// Field追加.
        /// </summary>
        /// <param name="cpft">field type.</param>
        /// <param name="label">label.</param>
        /// <param name="state">initial state.</param>
        public void AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE cpft, string label, _CREDENTIAL_PROVIDER_FIELD_STATE state)
        {
            this.fields.Add(new CredentialDescriptor
            {
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = (uint)this.fields.Count,
                    cpft = cpft,
                    pszLabel = label,
                },
                State = state,
                InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE,
            });
        }

        /// <summary>
        /// Field取得. Writes a CoTaskMem copy of the descriptor (label included) to *ppcpfd; the
        /// caller frees both.
        /// </summary>
        /// <param name="index">index.</param>
        /// <param name="ppcpfd">address that receives the descriptor pointer.</param>
        /// <returns>false when the index is out of range.</returns>
        public bool GetField(int index, IntPtr ppcpfd)
        {
            if (index < 0 || index >= this.fields.Count)
            {
                return false;
            }

            var descriptor = this.fields[index].Descriptor;
            IntPtr pcpfd = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)));
            Marshal.StructureToPtr(descriptor, pcpfd, false);
            Marshal.WriteIntPtr(ppcpfd, pcpfd);
            return true;
        }
    }
}
