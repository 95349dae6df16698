/*
 * Loads the server certificate from the Key folder under the application base path, checks whether
 * it is present in the local machine's trusted root store, and adds it there on request. The
 * certificate is read once, in a static field initializer, so a missing or unreadable file
 * surfaces as a TypeInitializationException on first use of the class. Both store operations open
 * a fresh X509Store and close it in finally.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using Misaria.Norterel.Standalone.Common.Environment;

namespace Misaria.Norterel.Standalone.Common.Security.Certificate
{
    /// <summary>
    /// サーバー証明書関連ユーティリティクラス
    /// </summary>
    public static class ServerCertificateUtils
    {
        // ルート証明書の格納場所
        const StoreName targetStoreName = StoreName.Root;
        /// <summary>
        /// The LocalMachine root store is shared by all users; writing to it needs administrative
        /// rights.
        /// </summary>
        const StoreLocation targetStoreLocation = StoreLocation.LocalMachine;
        /// <summary>
        /// The file is read from the application folder rather than ProgramData.
        /// </summary>
        private static readonly string CommonServerCertificateFilePath = EnvironmentUtils.AppBasePath + @"\Key\standalone_svr.crt";

        /// <summary>
        /// サーバー証明書情報
        /// </summary>
        private static X509Certificate2 _serverCertificate = new X509Certificate2(CommonServerCertificateFilePath);

        /// <summary>
        /// サーバー証明書情報
        /// </summary>
        public static X509Certificate2 ServerCertificate
        {
            get
            {
                // Returns the single instance loaded at type initialization; callers share it.
                return _serverCertificate;
            }
        }

        /// <summary>
        /// サーバー証明書がインストールされているかを確認
        /// </summary>
        public static bool ServerCertificateInstalled
        {
            get
            {
                X509Store store = null;
                try
                {
                    // A new store handle is opened for each query, so the check reflects the
                    // store's current content.
                    store = new X509Store(targetStoreName, targetStoreLocation);
                    store.Open(OpenFlags.ReadOnly);
                    // X509Certificate2Collection.Contains relies on certificate equality, which
                    // compares issuer and serial number.
                    return store.Certificates.Contains(ServerCertificate);
                }
                finally
                {
                    if (store != null)
                    {
                        store.Close();
                    }
                }
            }
        }

        /// <summary>
        /// サーバー証明書のインストール
        /// </summary>
        public static void InstallServerCertificate()
        {
            X509Store store = null;
            try
            {
                store = new X509Store(targetStoreName, targetStoreLocation);
                // ReadWrite access is required for Add and fails without administrative rights on
                // the machine store.
                store.Open(OpenFlags.ReadWrite);
                store.Add(ServerCertificate);
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }
            }
        }
    }
}
