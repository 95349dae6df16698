/*
 * Creates a data directory if needed and replaces its access list with full control for
 * LocalSystem and the built-in Administrators group, inherited by all subfolders and files. On
 * platforms without ACL support, only the directory is created and a warning is logged.
 */
using log4net;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// データ保存先ディレクトリを作成し、SYSTEM と Administrators のみにアクセスを制限する。
    /// </summary>
    public static class DataDirectorySecurity
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DataDirectorySecurity));

        public static void EnsureSecured(string dir)
        {
            // CreateDirectory does nothing for an existing directory, so calling EnsureSecured
            // again just reapplies the ACL.
            Directory.CreateDirectory(dir);

            var security = new DirectorySecurity();
            // 親からの継承を切り、SYSTEM / Administrators のフルコントロールのみを配下へ継承させる
            security.SetAccessRuleProtection(true, false);
            foreach (var sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sidType, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            try
            {
                // Other failures, such as lacking the right to change the ACL, are not caught and
                // reach the caller.
                Directory.SetAccessControl(dir, security);
            }
            catch (PlatformNotSupportedException ex)
            {
                // ACL の無い環境（Mono on Linux 等）ではディレクトリ作成のみ
                logger.Warn("Directory ACLs are not supported on this platform. Path=" + dir, ex);
            }
        }
    }
}
