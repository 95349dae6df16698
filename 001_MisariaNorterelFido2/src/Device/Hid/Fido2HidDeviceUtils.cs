/*
 * Answers device-presence and credential-presence questions for FIDO2 HID authenticators
 * identified by a device key. Each method runs a new, one-off scan through the HID device
 * enumerator and matches the scan's devices against the requested key. No state is kept between
 * calls, so every answer reflects the devices connected at the moment of the call.
 */
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Network;
using System.Collections.Generic;
using System.Linq;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// Fido2 HID デバイスユーティリティクラス
    /// </summary>
    public static class Fido2HidDeviceUtils
    {
        /// <summary>
        /// 指定キーのデバイスが存在しているかを確認する
        /// </summary>
        /// <param name="deviceKey">キー</param>
        /// <returns>キーのデバイスが存在していればtrue,存在していなければfalse</returns>
        public static bool IsExistsDeviceKey(string deviceKey)
        {
            // Passing false skips subscribing to the device-list change event, so this short-lived
            // enumerator leaves no handler attached.
            var hidDevices = new HidUsbDeviceEnumerator<PublicKeyCredentialUserEntity>(false);
            // Any device whose key matches is enough; an empty scan yields false.
            if (hidDevices.GetCurrentDeviceList().Exists(x => x.DeviceKey == deviceKey))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// 現在のデバイスキーのリストを取得する
        /// </summary>
        /// <returns>現在のデバイスキーのリスト</returns>
        public static List<string> GetCurrentDeviceKeys()
        {
            var hidDevices = new HidUsbDeviceEnumerator<PublicKeyCredentialUserEntity>(false);
            // Keys come back in scan order, and a key shared by several devices appears once per
            // device.
            return hidDevices.GetCurrentDeviceList().Select(x => x.DeviceKey).ToList();
        }


        /// <summary>
        /// 指定クレデンシャル情報が存在するかを調査する
        /// </summary>
        /// <param name="appId">AppId.</param>
        /// <param name="clientDataGenerator">クライアントデータジェネレータ</param>
        /// <param name="origin">Origin</param>
        /// <param name="rpId">リライングパーティID</param>
        /// <param name="credentialId">クレデンシャルID</param>
        /// <param name="deviceKey">デバイスキー</param>
        /// <returns>クレデンシャル情報が存在すればtrue、存在しない・初回登録(パスワード無し)の場合はfalse</returns>
        public static bool IsExistsCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, string credentialId, string deviceKey)
        {
            var hidDevices = new HidUsbDeviceEnumerator<PublicKeyCredentialUserEntity>(false);
            // If several devices share the key, only the first one found is queried.
            var device = hidDevices.GetCurrentDeviceList().Where(x => x.DeviceKey == deviceKey).FirstOrDefault();

            if (device == null)
            {
                // A missing device is reported the same way as a missing credential.
                return false;
            }

            // The device object was just created by this scan, so Init runs on it before the
            // credential query.
            device.Init();
            return device.IsExistsCredential(appId, clientDataGenerator, origin, rpId, credentialId);
        }
    }
}
