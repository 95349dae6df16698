using Newtonsoft.Json;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Extensions;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Network
{
    //
    // サーバーの実装と通信する接続クラスのインターフェースです。
    //                                                        2024.01.31
    public interface IServerConnector<TUser, TRegisterResult, TAuthenticateResult>
        where TUser : PublicKeyCredentialUserEntity
    {
        //
        // ユーザー登録の開始を要求します。
        RegisterParameter StartRegister(TUser userInfo);

        // ユーザー登録の完成を要求します。
        TRegisterResult FinishRegister(TUser userInfo, RegisterResponse regResp);

        // ユーザー認証の開始を要求します。
        AuthenticateParameter StartAuthenticate(TUser userInfo);

        // ユーザー認証の完成を要求します。
        TAuthenticateResult FinishAuthenticate(TUser userInfo, AuthenticateResponse authResp);

        // ユーザー登録処理が完了したかどうかを判定します。
        bool IsRegisterCompleted(TRegisterResult result);

        // ユーザー認証要求を満たしているかどうかを判定します。
        bool IsAuthenticateCompleted(TAuthenticateResult result);
    }

    //
    // ユーザー資格情報を削除可能な処理の実装と通信する接続クラスのインターフェースです。
    //                                                        2024.01.31
    public interface IUserCredentialDeletableServerConnector<TUser, TRegisterResult, TAuthenticateResult> :
        IServerConnector<TUser, TRegisterResult, TAuthenticateResult>
        where TUser : PublicKeyCredentialUserEntity
    {
        //
        // ユーザー資格情報の削除を要求します。
        bool DeleteUserCredential(TUser userInfo, byte[] credentialId);
    }

    //
    // ユーザーの演算資格情報群を取得可能な処理の実装と通信する接続クラスのインターフェースです。
    //                                                        2024.01.31
    public interface IUserCredentialsGetableServerConnector<TUser, TRegisterResult, TAuthenticateResult> :
        IServerConnector<TUser, TRegisterResult, TAuthenticateResult>
        where TUser : PublicKeyCredentialUserEntity
    {
        //
        // ユーザーの演算資格情報群の取得を要求します。
        PublicKeyCredential[] GetUserCredentials(TUser userInfo);
    }

    //
    // ユーザー情報を削除可能な処理の実装と通信する接続クラスのインターフェースです。
    //                                                        2024.01.31
    public interface IUserDeletableServerConnector<TUser, TRegisterResult, TAuthenticateResult> :
        IServerConnector<TUser, TRegisterResult, TAuthenticateResult>
        where TUser : PublicKeyCredentialUserEntity
    {
        //
        // ユーザー情報の削除を要求します。
        bool DeleteUser(TUser userInfo);
    }
}
