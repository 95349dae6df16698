/*
 * Plain data row for the admin tool's user list, one per SID, with flags for credential presence
 * and for unresolved, orphaned or deleted accounts; it has no logic.
 */
namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// 管理ツールのユーザー一覧の 1 行（LocalUserEnumerator が作る）。
    /// </summary>
    public class LocalUserInfo
    {
        public string Sid { get; set; }

        public string UserName { get; set; }

        /// <summary>credentials\{SID}.cred.enc が存在するか</summary>
        public bool HasFidoCredential { get; set; }

        /// <summary>プロファイルの無い割り当てファイルのみのユーザーか</summary>
        public bool IsOrphaned { get; set; }

        public bool IsNameUnresolved { get; set; }

        public bool IsAccountDeleted { get; set; }
    }
}
