/*
 * Finds connected FIDO HID authenticators by reading each local HID device's report descriptor and
 * keeping those whose top-level usage page is 0xF1D0 with usage 1. Each match is wrapped in a
 * device object together with the ID of its first output report. Descriptor items are walked in
 * order while collection nesting depth is tracked, so only usage items outside any collection are
 * considered. Optionally, changes to HidSharp's local device list are forwarded as a parameterless
 * event.
 */
using System;
using System.Collections.Generic;

using HidSharp;
using HidSharp.Reports.Encodings;
using HidSharp.Utility;
using System.Linq;
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// HID.
    /// </summary>
    public class HidUsbDeviceEnumerator<TUser> : IFido2DeviceEnumerator<TUser>
        where TUser : PublicKeyCredentialUserEntity, new()
    {
        /// <summary>
        /// Gets the HID device enumerator identifier.
        /// </summary>
        /// <value>The HID device enumerator identifier.</value>
        public string DeviceEnumeratorId
        {
            get
            {
                // Fixed identifier for this enumerator kind, independent of the devices found.
                return "hid";
            }
        }

        /// <summary>
        /// Occurs when デバイスのリストに変更がありました.
        /// </summary>
        public event EventHandler CurrentDeviceChanged;

        /// <summary>
        /// The local device.
        /// </summary>
        private DeviceList localDevices = HidSharp.DeviceList.Local;

        /// <summary>
        /// Initializes a new instance of the <see cref="HidUsbDeviceEnumerator{TUser}"/> class.
        /// </summary>
        public HidUsbDeviceEnumerator() : this(true) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="HidUsbDeviceEnumerator{TUser}"/> class.
        /// </summary>
        /// <param name="useEvents">If set to <c>true</c> use events.</param>
        internal HidUsbDeviceEnumerator(bool useEvents)
        {
            // ローカルデバイスにイベント追加
            if (useEvents)
                localDevices.Changed += LocalDevices_Changed;
        }

        /// <summary>
        /// Raises the <see cref="CurrentDeviceChanged"/> event.
        /// </summary>
        /// <param name="e">E.</param>
        private void LocalDevices_Changed(object sender, DeviceListChangedEventArgs e)
        {
            // The change details are dropped, so subscribers must rescan to learn what changed.
            CurrentDeviceChanged?.Invoke(this, null);
        }

        /// <summary>
        ///　現在のFido2対応デバイスのリストを取得します
        /// </summary>
        /// <returns>現在のFido2対応デバイスのリスト</returns>
        public List<IFido2Device<TUser>> GetCurrentDeviceList()
        {
            var devices = localDevices.GetHidDevices();
            var foundDevices = new List<IFido2Device<TUser>>();
            foreach (var device in devices)
            {
                // A failure reading one device's descriptor skips only that device, and the scan
                // continues.
                try
                {
                    var rawReportDescriptor = device.GetRawReportDescriptor();
                    var reportDescriptor = device.GetReportDescriptor();

                    // Nesting depth of collections; usage items count only while it is zero.
                    int level = 0;
                    uint usagePage = 0, usage = 0;
                    bool hasUsagePage = false, hasUsage = false;
                    // Remains 0 when the descriptor exposes no output report.
                    byte reportID = 0;

                    // 16bit以下のデータがのこってしまうことがあるので、出力レポートの最初の一つだけ取得する
                    if (reportDescriptor.DeviceItems != null && reportDescriptor.DeviceItems.Count > 0)
                    {
                        // Only the first device item and its first output report are consulted.
                        var mdi = reportDescriptor.DeviceItems[0];
                        if (mdi != null && mdi.OutputReports != null && mdi.OutputReports.Count() > 0)
                        {
                            reportID = mdi.OutputReports.ElementAt(0).ReportID;
                        }
                    }

                    // メインアイテムを処理
                    foreach (var encodedItem in EncodedItem.DecodeItems(rawReportDescriptor, 0, rawReportDescriptor.Length))
                    {
                        // End Collection is decremented before the checks and Collection is
                        // incremented after them. For a descriptor such as Usage Page 0xF1D0,
                        // Usage 1, Collection, ..., End Collection, the first two items are
                        // therefore seen at depth 0, and everything inside the collection is
                        // ignored.
                        if (encodedItem.ItemType == ItemType.Main && encodedItem.TagForMain == MainItemTag.EndCollection)
                        {
                            level--;
                        }

                        // グローバルアイテムを処理
                        if (level == 0 && encodedItem.ItemType == ItemType.Global && encodedItem.TagForGlobal == GlobalItemTag.UsagePage)
                        {
                            // A later top-level Usage Page overwrites an earlier one, so with
                            // several top-level collections the last values seen are what get
                            // tested.
                            usagePage = encodedItem.DataValue;
                            hasUsagePage = true;
                        }
                        // ローカルアイテムを処理
                        else if (level == 0 && encodedItem.ItemType == ItemType.Local && encodedItem.TagForLocal == LocalItemTag.Usage)
                        {
                            usage = encodedItem.DataValue;
                            hasUsage = true;
                        }

                        if (encodedItem.ItemType == ItemType.Main && encodedItem.TagForMain == MainItemTag.Collection)
                        {
                            level++;
                        }
                    }

                    // U2F Hid Device 可能性の高いやつを返す
                    if (hasUsage && hasUsagePage && usagePage == 0xf1d0 && usage == 1)
                    {
                        // The report ID found above is passed along with the HidSharp device.
                        var hidDevice = new HidUsbDevice<TUser>(reportID, device);
                        foundDevices.Add(hidDevice);
                    }
                }
                catch (Exception)
                {
                    // エラー無視する
                }
            }

            // May be empty when no device matches or every device failed to parse.
            return foundDevices;
        }
    }
}
