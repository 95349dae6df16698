/*
 * U2F instruction bytes, numbered one to three, for register, authenticate and version.
 */
namespace Misaria.Norterel.Fido2.Device.Hid
{
    public enum U2FCommands : byte
    {
        U2FRegister = 0x01, // 公開鍵の登録、認証情報の作成を行う
        U2FAuthenticate = 0x02, // 秘密鍵を使用したチャレンジの署名を行う
        U2FVersion = 0x03, // バージョンの確認を行う。
    }
}
