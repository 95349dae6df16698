using System;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// ログオン時のフィド認証パスワード暗号化方式
    /// </summary>
    public enum LogonPasswordCryptType
    {
        /// <summary>Hmac-Secretを使った方式</summary>
        HmacSecret = 0x04,

        /// <summary>Certificate不要でAAGUID+KeyStoreで安全を担保する方式</summary>
        AaguidAndKeyStore = 0x05,

        /// <summary>
        /// 方式（暗号化／復号）が特定できていない状態を表す。
        /// データベースから読み込んだパスワードの方式判別に失敗した場合、アクセス不能にして認証拒否させるために使用する。
        /// 画面表示や新規生成には使用しない。
        /// </summary>
        Unknown = 0x00
    }
}
