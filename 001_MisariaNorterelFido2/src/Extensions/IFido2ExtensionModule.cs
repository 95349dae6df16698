using PeterO.Cbor;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Network.Data;
using System;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Extensions
{
    /// <summary>
    /// FIDO 仕様の拡張機能を表現するインターフェースです。
    /// </summary>
    public interface IFido2ExtensionModule
    {
        /// <summary>
        /// 対応する拡張機能の名称。
        /// </summary>
        String ExtensionName { get; }

        /// <summary>
        /// ユーザーの登録要求を行うためのサーバーに渡す拡張機能情報を取得します。
        /// </summary>
        CBORObject GetRegisterParameter(DeviceRegisterParameter regPrm, object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo);

        /// <summary>
        /// ユーザーの認証要求を行うためのサーバーに渡す拡張機能情報を取得します。
        /// </summary>
        CBORObject GetAuthenticateParameter(object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo);

        /// <summary>
        /// ユーザー登録要求の結果を表すオブジェクトを取得します。
        /// </summary>
        object GetRegisterResponseObject(object extensionParameter, CBORObject registerResult);

        /// <summary>
        /// ユーザー認証要求の結果を表すオブジェクトを取得します。
        /// </summary>
        object GetAuthenticateResponseObject(object extensionParameter, CBORObject authenticateResult);
    }
}
