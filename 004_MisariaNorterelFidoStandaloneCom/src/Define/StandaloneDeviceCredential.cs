using System;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// FIDO デバイス情報 1件（認証端末情報 Json の Devices[] に格納）
    /// </summary>
    public class StandaloneDeviceCredential
    {
        /// <summary>端末名の最大文字数</summary>
        public const int MaxDeviceNameLength = 64;

        /// <summary>FIDO2 クレデンシャルID</summary>
        public string CredentialId { get; set; }

        /// <summary>FIDO2 公開鍵</summary>
        public string PublicKey { get; set; }

        /// <summary>FIDO2 公開鍵アルゴリズム（IANA 値: ES256=-7）</summary>
        public int PublicKeyAlgorithm { get; set; }

        /// <summary>FIDO 認証器モデル識別子（AAGUID）</summary>
        public string Aaguid { get; set; }

        /// <summary>端末表示名</summary>
        public string DeviceName { get; set; }

        /// <summary>署名カウント（リプレイ攻撃対策）</summary>
        public int SignCount { get; set; }

        /// <summary>登録日時</summary>
        public DateTime RegisteredAt { get; set; }

        /// <summary>登録操作者</summary>
        public string RegisteredBy { get; set; }
    }
}
