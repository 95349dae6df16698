using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Misaria.Norterel.Fido2.Device.Hid;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Store;
using log4net;

namespace Misaria.Norterel.FidoStandalone.Common.Logging
{
    /// <summary>
    /// Context information collection utility for tracing FIDO failures.
    /// Aggregates the key information needed to identify the cause.
    /// </summary>
    public static class FidoFailureContext
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FidoFailureContext));

        /// <summary>
        /// Get the currently connected FIDO device key list as of failure.
        /// </summary>
        public static List<string> GetConnectedDeviceKeys()
        {
            // Device enumeration errors are logged and turned into an empty list, so the result is
            // never null.
            try
            {
                return Fido2HidDeviceUtils.GetCurrentDeviceKeys() ?? new List<string>();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get connected device keys", ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Get the list of registration device names for the specified user (determined by SID).
        /// If the allowedCredentialIds parameter is specified, only the devices that match it will be targeted.
        /// </summary>
        public static string DescribeRegisteredAuthenticators(string userSid, IEnumerable<string> allowedCredentialIds)
        {
            // Without a SID there is nothing to look up. Null means BuildExtraLines adds no
            // registration line.
            if (string.IsNullOrEmpty(userSid))
            {
                return null;
            }

            try
            {
                var store = new CredentialFileStore(StandalonePathConst.CredentialDir);
                // The store is queried by the UTF-8 bytes of the SID string.
                var userEntity = new PublicKeyCredentialUserEntity
                {
                    Id = Encoding.UTF8.GetBytes(userSid)
                };
                var registeredDevices = store.GetDevices(userEntity) ?? new List<StandaloneDeviceCredential>();

                List<StandaloneDeviceCredential> filtered;
                if (allowedCredentialIds == null)
                {
                    filtered = registeredDevices;
                }
                else
                {
                    // Null and empty ids are dropped, and duplicates collapse. If none remain, no
                    // filter is applied, the same as a null list.
                    var allowSet = new HashSet<string>(allowedCredentialIds.Where(x => !string.IsNullOrEmpty(x)));
                    filtered = allowSet.Count == 0
                        ? registeredDevices
                        : registeredDevices.Where(d => allowSet.Contains(d.CredentialId)).ToList();
                }

                // Null rather than a line, so an empty match adds nothing to the output.
                if (filtered.Count == 0)
                {
                    return null;
                }

                // Single registration: Tell the device name directly (for user confirmation)
                if (filtered.Count == 1)
                {
                    var name = string.IsNullOrEmpty(filtered[0].DeviceName) ? "(no name)" : filtered[0].DeviceName;
                    return $"Registered authenticator: {name}";
                }

                // Multiple registrations: Only record the count
                return $"Registered authenticators: {filtered.Count} registered";
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get registered authenticators", ex);
                return null;
            }
        }

        /// <summary>
        /// Build a group of additional information lines describing the failure.
        /// </summary>
        public static string[] BuildExtraLines(
            string failedDeviceKey,
            string userSid,
            IEnumerable<string> allowedCredentialIds,
            string errorCodeDetail)
        {
            // Line order is failed key, registration, connected keys, then detail. Each line is
            // skipped when its source is empty.
            var lines = new List<string>();

            if (!string.IsNullOrEmpty(failedDeviceKey))
            {
                lines.Add("Failed authenticator device ID: " + failedDeviceKey);
            }

            var registeredDesc = DescribeRegisteredAuthenticators(userSid, allowedCredentialIds);
            if (!string.IsNullOrEmpty(registeredDesc))
            {
                lines.Add(registeredDesc);
            }

            var connected = GetConnectedDeviceKeys();
            if (connected.Count > 0)
            {
                lines.Add("Connected:");
                foreach (var key in connected)
                {
                    lines.Add("  " + key);
                }
            }

            if (!string.IsNullOrEmpty(errorCodeDetail))
            {
                lines.Add("Detail: " + errorCodeDetail);
            }

            // Null, not an empty array, when there is nothing to report.
            return lines.Count == 0 ? null : lines.ToArray();
        }
    }
}
