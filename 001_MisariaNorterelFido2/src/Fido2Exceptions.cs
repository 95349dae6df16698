/*
 * Defines the exception types the library throws to report FIDO2 failures: device and transport
 * states, CTAP and HID error codes, PIN rules, registration status, server and WebSocket errors,
 * and platform refusals. Most of them derive from Fido2Exception, so one catch of that type covers
 * them. Several derive straight from Exception and are marked where they occur. Some types carry
 * extra data that only a dedicated constructor sets: an error code, a device key, a PIN length
 * limit, a transport or a verification flag. Each such property has a private setter, so it is
 * fixed once the object is built.
 */
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Hid;
using Misaria.Norterel.Fido2.Network.Data;
using System;

namespace Misaria.Norterel.Fido2
{
    /// <summary>
    /// FIDO2共通の例外
    /// </summary>
    public class Fido2Exception : Exception
    {
        /// <summary>
        /// The three constructors mirror those of Exception and pass the message and inner
        /// exception through unchanged. The derived types below chain their matching constructors
        /// to these, so Message and InnerException behave the same across the family.
        /// </summary>
        public Fido2Exception() { }
        public Fido2Exception(string message) : base(message) { }
        public Fido2Exception(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// デバイス処理をリトライさせる例外
    /// </summary>
    public class Fido2RetryException : Exception
    {
        /// <summary>
        /// Derives from Exception, not Fido2Exception, so a handler for Fido2Exception does not see
        /// it. It has to be caught by its own type.
        /// </summary>
        public Fido2RetryException() { }
        public Fido2RetryException(string message) : base(message) { }
        public Fido2RetryException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PINがセットされていない場合に送出する例外
    /// </summary>
    public class Fido2ShouldSetPinException : Exception
    {
        /// <summary>
        /// DeviceKey is set only by the (message, deviceKey) constructor and stays null with the
        /// other three.
        /// </summary>
        public string DeviceKey { get; private set; }
        public Fido2ShouldSetPinException() { }
        public Fido2ShouldSetPinException(string message) : base(message) { }
        /// <summary>
        /// A call such as ("m", null) does not compile, because null fits both this overload and
        /// the innerException overload; cast the null to pick one.
        /// </summary>
        public Fido2ShouldSetPinException(string message, string deviceKey) : base(message) { DeviceKey = deviceKey; }
        public Fido2ShouldSetPinException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// デバイスが認識されていない場合に送出する例外
    /// </summary>
    public class Fido2DeviceNotSelectedException : Exception
    {
        /// <summary>
        /// Also derives from Exception directly, so a Fido2Exception handler lets it pass.
        /// </summary>
        public Fido2DeviceNotSelectedException() { }
        public Fido2DeviceNotSelectedException(string message) : base(message) { }
        public Fido2DeviceNotSelectedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// ユーザ検証行われなかった場合に送出する例外
    /// </summary>
    public class Fido2UserVerificationException : Exception
    {
        /// <summary>
        /// Outside the Fido2Exception hierarchy as well; catching Fido2Exception will not stop it.
        /// </summary>
        public Fido2UserVerificationException() { }
        public Fido2UserVerificationException(string message) : base(message) { }
        public Fido2UserVerificationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// デバイスが抜かれた場合に送出する例外
    /// </summary>
    public class Fido2DeviceRemovedException : Exception
    {
        /// <summary>
        /// Derives from Exception, so code that reacts to a removed device must catch this type
        /// itself rather than rely on a Fido2Exception handler.
        /// </summary>
        public Fido2DeviceRemovedException() { }
        public Fido2DeviceRemovedException(string message) : base(message) { }
        public Fido2DeviceRemovedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// APDU通信の返答コードが異常な場合に送出する例外
    /// </summary>
    public class Fido2ApduCommunicateException : Exception
    {
        /// <summary>
        /// Another type based directly on Exception; a failed APDU status surfaces only to a catch
        /// of this type or of Exception.
        /// </summary>
        public Fido2ApduCommunicateException() { }
        public Fido2ApduCommunicateException(string message) : base(message) { }
        public Fido2ApduCommunicateException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// CTAPレベルでエラーの応答が戻ってきた場合に送出する例外
    /// </summary>
    public class Fido2CtapResultException : Fido2Exception
    {
        /// <summary>
        /// エラーの応答コード
        /// </summary>
        public CtapResult Result { get; private set; }

        /// <summary>
        /// There is no parameterless constructor, so every instance carries the CTAP result code in
        /// Result. A handler can read the code there instead of parsing Message.
        /// </summary>
        public Fido2CtapResultException(CtapResult result) { Result = result; }
        public Fido2CtapResultException(string message, CtapResult result) : base(message) { Result = result; }
        public Fido2CtapResultException(string message, Exception innerException, CtapResult result) : base(message, innerException) { Result = result; }
    }

    /// <summary>
    /// HIDレベルでエラーの応答が戻ってきた場合に送出する例外
    /// </summary>
    public class Fido2HidResultException : Fido2Exception
    {
        /// <summary>
        /// エラーの応答コード
        /// </summary>
        public HidResponseStatus Result { get; private set; }

        /// <summary>
        /// Same pattern as the CTAP variant, but Result holds the HID-level status; each of the
        /// three constructors assigns it.
        /// </summary>
        public Fido2HidResultException(HidResponseStatus result) { Result = result; }
        public Fido2HidResultException(string message, HidResponseStatus result) : base(message) { Result = result; }
        public Fido2HidResultException(string message, Exception innerException, HidResponseStatus result) : base(message, innerException) { Result = result; }
    }

    /// <summary>
    /// タイムアウトの例外
    /// </summary>
    public class Fido2TimeoutException : Fido2Exception
    {
        public Fido2TimeoutException() { }
        public Fido2TimeoutException(string message) : base(message) { }
        public Fido2TimeoutException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// 登録済みエラー
    /// </summary>
    public class Fido2AlreadyRegisteredException : Fido2Exception
    {
        /// <summary>
        /// ユーザ検証(PIN入力)が行われたかどうか
        /// </summary>
        public bool UserVerified { get; private set; }

        /// <summary>
        /// UserVerified is false for every constructor except (message, userVerified). That one
        /// first runs the (message) constructor through this(...) and then stores the flag. For
        /// example, new Fido2AlreadyRegisteredException("x", true) has Message "x" and UserVerified
        /// true.
        /// </summary>
        public Fido2AlreadyRegisteredException() { }
        public Fido2AlreadyRegisteredException(string message) : base(message) { }
        public Fido2AlreadyRegisteredException(string message, bool userVerified) : this(message) { UserVerified = userVerified; }
        public Fido2AlreadyRegisteredException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// 未登録キーの例外
    /// </summary>
    public class Fido2NotRegisteredException : Fido2Exception
    {
        public Fido2NotRegisteredException() { }
        public Fido2NotRegisteredException(string message) : base(message) { }
        public Fido2NotRegisteredException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// FIDO2認証器が見つからなかった場合に送出する例外
    /// </summary>
    public class Fido2AuthenticatorNotExistException : Fido2Exception
    {
        public Fido2AuthenticatorNotExistException() { }
        public Fido2AuthenticatorNotExistException(string message) : base(message) { }
        public Fido2AuthenticatorNotExistException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// 操作開始以前にキャンセルが行われた際に送出する例外
    /// </summary>
    public class Fido2AbortException : Fido2Exception
    {
        public Fido2AbortException() { }
        public Fido2AbortException(string message) : base(message) { }
        public Fido2AbortException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// FIDO2クライアントがすでに動作中にも関わらず、処理を開始したときに送出する例外。
    /// </summary>
    public class Fido2AlreadyRunningException : Fido2Exception
    {
        public Fido2AlreadyRunningException() { }
        public Fido2AlreadyRunningException(string message) : base(message) { }
        public Fido2AlreadyRunningException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// サーバ通信エラー
    /// </summary>
    public class Fido2ServerCommunicateException : Fido2Exception
    {
        /// <summary>
        /// Base of the Hybrid WebSocket exception below, so a handler for this type catches both.
        /// </summary>
        public Fido2ServerCommunicateException() { }
        public Fido2ServerCommunicateException(string message) : base(message) { }
        public Fido2ServerCommunicateException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// HybridDevice(QRコードリーダ)通信要求中のWebSocket通信エラー
    /// </summary>
    public class Fido2HybridWebSocketCommunicateException : Fido2ServerCommunicateException
    {
        /// <summary>
        /// Derives from Fido2ServerCommunicateException. When both are caught, the catch for this
        /// type must come first; the compiler rejects it after the base catch because it could
        /// never be reached.
        /// </summary>
        public Fido2HybridWebSocketCommunicateException() { }
        public Fido2HybridWebSocketCommunicateException(string message) : base(message) { }
        public Fido2HybridWebSocketCommunicateException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PINポリシー違反時のエラー
    /// </summary>
    public class Fido2PinPolicyViolationException : Fido2Exception
    {
        /// <summary>
        /// Carries no limit values, unlike the too-long and too-short PIN types below, which report
        /// theirs.
        /// </summary>
        public Fido2PinPolicyViolationException() { }
        public Fido2PinPolicyViolationException(string message) : base(message) { }
        public Fido2PinPolicyViolationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// 最大文字数を超えたPINが設定されてきた際のエラー
    /// </summary>
    public class Fido2PinTooLongException : Fido2Exception
    {
        /// <summary>
        /// 最大文字数
        /// </summary>
        public int MaxPinLength { get; private set; } = 63;

        /// <summary>
        /// MaxPinLength starts at 63 and only the (message, maxPinLength) constructor replaces it.
        /// new Fido2PinTooLongException("x") reports 63, while new Fido2PinTooLongException("x",
        /// 32) reports 32.
        /// </summary>
        public Fido2PinTooLongException() { }
        public Fido2PinTooLongException(string message) : base(message) { }
        public Fido2PinTooLongException(string message, int maxPinLength) : base(message) { MaxPinLength = maxPinLength; }
        public Fido2PinTooLongException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// 最小文字数以下のPINが設定されてきた際のエラー
    /// </summary>
    public class Fido2PinTooShortException : Fido2Exception
    {
        /// <summary>
        /// 最小文字数
        /// </summary>
        public int MinPinLength { get; private set; } = 4;

        /// <summary>
        /// MinPinLength starts at 4 and changes only through the (message, minPinLength)
        /// constructor. With ("x", 6) the property reads 6; with ("x") it reads 4.
        /// </summary>
        public Fido2PinTooShortException() { }
        public Fido2PinTooShortException(string message) : base(message) { }
        public Fido2PinTooShortException(string message, int minPinLength) : base(message) { MinPinLength = minPinLength; }
        public Fido2PinTooShortException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PIN認証に失敗した場合に発生する例外。リトライ可能。
    /// </summary>
    public class Fido2InvalidPinException : Fido2Exception
    {
        /// <summary>
        /// The invalid, auth-blocked and blocked PIN cases are three unrelated classes under
        /// Fido2Exception, so a caller that treats them differently needs a catch for each.
        /// </summary>
        public Fido2InvalidPinException() { }
        public Fido2InvalidPinException(string message) : base(message) { }
        public Fido2InvalidPinException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PIN認証が指定回数以上失敗したため、今回起動中はPIN認証が無効になった場合に発生する例外
    /// </summary>
    public class Fido2PinAuthBlockedException : Fido2Exception
    {
        /// <summary>
        /// Distinct from Fido2PinBlockedException below; only the type tells a caller which of the
        /// two blocking states applies.
        /// </summary>
        public Fido2PinAuthBlockedException() { }
        public Fido2PinAuthBlockedException(string message) : base(message) { }
        public Fido2PinAuthBlockedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PIN認証が誤りすぎてデバイスがブロックされている場合に発生する例外
    /// </summary>
    public class Fido2PinBlockedException : Fido2Exception
    {
        public Fido2PinBlockedException() { }
        public Fido2PinBlockedException(string message) : base(message) { }
        public Fido2PinBlockedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PIN入力が必要な状態で、PINが入力されなかった場合の例外
    /// </summary>
    public class Fido2PinRequiredException : Fido2Exception
    {
        public Fido2PinRequiredException() { }
        public Fido2PinRequiredException(string message) : base(message) { }
        public Fido2PinRequiredException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// PINの再設定が必要な場合の例外
    /// </summary>
    public class Fido2PinResetRequiredException : Fido2Exception
    {
        /// <summary>
        /// デバイスを選定するためのキー
        /// </summary>
        public string DeviceKey { get; private set; }

        /// <summary>
        /// DeviceKey is filled only by the (message, deviceKey) constructor and is null otherwise.
        /// </summary>
        public Fido2PinResetRequiredException() { }
        public Fido2PinResetRequiredException(string message) : base(message) { }
        public Fido2PinResetRequiredException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// As with Fido2ShouldSetPinException, a literal null as the second argument is ambiguous
        /// between this overload and the innerException one.
        /// </summary>
        public Fido2PinResetRequiredException(string message, string deviceKey) : base(message) { DeviceKey = deviceKey; }
    }

    /// <summary>
    /// PIN設定に使用したPIN認証プロトコルがデバイスでサポートされていなかった場合の例外
    /// </summary>
    public class Fido2PinProtocolNotSupportedException : Fido2Exception
    {
        public Fido2PinProtocolNotSupportedException() { }
        public Fido2PinProtocolNotSupportedException(string message) : base(message) { }
        public Fido2PinProtocolNotSupportedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// このライブラリでサポートしていない機能
    /// </summary>
    public class Fido2NotSupportedException : Fido2Exception
    {
        public Fido2NotSupportedException() { }
        public Fido2NotSupportedException(string message) : base(message) { }
        public Fido2NotSupportedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// スマートフォン側で登録/認証がユーザにより拒否されました
    /// </summary>
    public class Fido2RejectedBySmartphoneException : Fido2Exception
    {
        public Fido2RejectedBySmartphoneException() { }
        public Fido2RejectedBySmartphoneException(string message) : base(message) { }
        public Fido2RejectedBySmartphoneException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// BLE通信ができない状態
    /// </summary>
    public class Fido2BleNotReadyException : Fido2Exception
    {
        public Fido2BleNotReadyException() { }
        public Fido2BleNotReadyException(string message) : base(message) { }
        public Fido2BleNotReadyException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Authenticatorがビジー
    /// </summary>
    public class Fido2BusyException : Fido2Exception
    {
        public Fido2BusyException() { }
        public Fido2BusyException(string message) : base(message) { }
        public Fido2BusyException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Windowsハローがアプリケーションに対して拒否を行いました。
    /// </summary>
    public class Fido2NotAllowedException : Fido2Exception
    {
        /// <summary>
        /// UsedTransport keeps its type's default value unless one of the three constructors that
        /// take usedTransport is used.
        /// </summary>
        public AuthenticatorTransport UsedTransport { get; private set; }

        public Fido2NotAllowedException() { }
        /// <summary>
        /// Sets only UsedTransport, so Message falls back to the framework's default text for the
        /// exception type.
        /// </summary>
        public Fido2NotAllowedException(AuthenticatorTransport usedTransport) { UsedTransport = usedTransport; }
        public Fido2NotAllowedException(string message) : base(message) { }
        public Fido2NotAllowedException(string message, AuthenticatorTransport usedTransport) : base(message) { UsedTransport = usedTransport; }
        public Fido2NotAllowedException(string message, Exception innerException) : base(message, innerException) { }
        public Fido2NotAllowedException(string message, Exception innerException, AuthenticatorTransport usedTransport) : base(message, innerException) { UsedTransport = usedTransport; }
    }

    /// <summary>
    /// スマートフォンを利用したリモートFIDOは、Windows Hello非対応アプリケーションでは利用できません。
    /// </summary>
    public class Fido2RemoteNotSupportedException : Fido2Exception
    {
        public Fido2RemoteNotSupportedException() { }
        public Fido2RemoteNotSupportedException(string message) : base(message) { }
        public Fido2RemoteNotSupportedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Android認証アプリがユーザ認証をブロックしている
    /// </summary>
    public class Fido2UserVerificationBlockedException : Exception
    {
        /// <summary>
        /// Derives from Exception, outside the Fido2Exception hierarchy like the device-level types
        /// near the top of the file.
        /// </summary>
        public Fido2UserVerificationBlockedException() { }
        public Fido2UserVerificationBlockedException(string message) : base(message) { }
        public Fido2UserVerificationBlockedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
