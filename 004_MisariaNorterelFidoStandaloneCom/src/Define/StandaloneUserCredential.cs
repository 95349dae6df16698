using System.Collections.Generic;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// ユーザー認証情報（認証端末情報 Json: credentials/{WinUserSid}.cred.enc）
    /// </summary>
    public class StandaloneUserCredential
    {
        /// <summary>バージョン識別子</summary>
        public string Version { get; set; } = "1.0";

        /// <summary>ユーザーID（Windows SID）</summary>
        public string UserId { get; set; }

        /// <summary>Windows ユーザー名（表示用）</summary>
        public string UserName { get; set; }

        /// <summary>認証対象 種別</summary>
        public string AuthTargetType { get; set; }

        /// <summary>認証済み FIDO デバイス情報（0〜N 件）</summary>
        public List<StandaloneDeviceCredential> Devices { get; set; }
            = new List<StandaloneDeviceCredential>();
    }
}
