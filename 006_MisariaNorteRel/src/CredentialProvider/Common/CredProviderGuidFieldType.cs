/*
 * Holds the fixed field-type GUIDs that tag credential provider fields as logon user name, logon
 * password, smart card user name, smart card PIN, provider logo and provider label, so the host
 * can recognise those fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Misaria.NorteRel.CredentialProvider.Common
{
    public static class CredProviderGuidFieldType
    {

        public static readonly Guid CPFG_LOGON_USERNAME = new Guid("da15bbe8-954d-4fd3-b0f4-1fb5b90b174b");

        public static readonly Guid CPFG_LOGON_PASSWORD = new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827");

        public static readonly Guid CPFG_SMARTCARD_USERNAME = new Guid("3e1ecf69-568c-4d96-9d59-46444174e2d6");

        public static readonly Guid CPFG_SMARTCARD_PIN = new Guid("4fe5263b-9181-46c1-b0a4-9dedd4db7dea");

        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LOGO = new Guid("2d837775-f6cd-464e-a745-482fd0b47493");

        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LABEL = new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48");

    }
}
