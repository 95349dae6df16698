/*
 * At type initialization, opens or creates a 2048-bit RSA key held in the machine key store under
 * a fixed container name, with an access rule giving the built-in Administrators group full
 * control, and exposes the provider for the rest of the process.
 */
using Misaria.Norterel.Standalone.Common.Util;
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Misaria.Norterel.Standalone.Common.Security.Certificate
{
    /// <summary>
    /// クライアント証明書関連ユーティリティクラス
    /// </summary>
    public static class ClientCertificateUtils
    {
        // キーコンテナ名
        private const string keyContainerName = "StandaloneClientCertificate";

        public static RSACryptoServiceProvider CryptoServiceProvider { get; private set; }

        /// <summary>
        /// sttaic initialize
        /// </summary>
        static ClientCertificateUtils()
        {
            //-------------------------------------------------
            //共有キーを初期化
            //-------------------------------------------------
            //暗号キーのキーサイズ指定
            int keySize = 2048;

            // キーコンテナ指定
            CspParameters cspInfo = new CspParameters
            {
                KeyContainerName = keyContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore
            };
            // The access rule is part of the CspParameters, so it is applied to the key container
            // when the provider opens or creates it.
            var rsaAccessRule = new CryptoKeyAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                CryptoKeyRights.FullControl, AccessControlType.Allow);
            cspInfo.CryptoKeySecurity = new CryptoKeySecurity();
            cspInfo.CryptoKeySecurity.SetAccessRule(rsaAccessRule);

            // Opens the key already persisted in the named container, or generates a new
            // keySize-bit pair there if none exists; the machine-store flag makes the container
            // shared across user accounts.
            CryptoServiceProvider = new RSACryptoServiceProvider(keySize, cspInfo);
        }
    }
}
