/*
 * Derives a machine code from the BIOS UUID, which it reads through WMI's
 * Win32_ComputerSystemProduct class. It rewrites the UUID in upper-case hyphenated form and
 * rejects listed placeholder values. The query runs once per process: GetMachineCode, GetRawValue
 * and IsAvailable all go through EnsureLoaded, which caches both the raw string and the normalized
 * code in static fields behind a lock. A query that throws, a value that cannot be parsed, or a
 * placeholder leaves the machine code null, so callers must check IsAvailable or test for null.
 */
using System;
using System.Management;
using log4net;

namespace Misaria.Norterel.FidoStandalone.Common.License
{
    public static class MachineCodeProvider
    {
        public const int CodeVersion = 1;

        private static readonly ILog logger = LogManager.GetLogger(typeof(MachineCodeProvider));

        /// <summary>
        /// Entries are compared ordinally against values already normalized, so they must stay in
        /// the upper-case D format that Normalize produces.
        /// </summary>
        private static readonly string[] InvalidUuids = new string[]
        {
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "03000200-0400-0500-0006-000700080009"
        };

        /// <summary>
        /// EnsureLoaded sets _loaded last, after both value fields are written, and its first check
        /// reads _loaded without taking the lock.
        /// </summary>
        private static bool _loaded;
        private static string _machineCode;
        private static string _rawValue;

        private static readonly object _lock = new object();

        /// <summary>
        /// Returns null when the UUID is missing, cannot be parsed, is a listed placeholder or the
        /// query threw; the result is fixed after the first call.
        /// </summary>
        public static string GetMachineCode()
        {
            EnsureLoaded();
            return _machineCode;
        }

        /// <summary>
        /// Returns the string exactly as WMI reported it, even when it was rejected as a machine
        /// code; it is null only if the query threw or returned nothing.
        /// </summary>
        public static string GetRawValue()
        {
            EnsureLoaded();
            return _rawValue;
        }

        public static bool IsAvailable
        {
            get
            {
                return GetMachineCode() != null;
            }
        }

        /// <summary>
        /// Accepts any format that Guid.TryParse accepts after trimming, and rewrites it in the
        /// hyphenated D form in upper case; for example, "a1b2c3d4e5f60718293a4b5c6d7e8f90" becomes
        /// "A1B2C3D4-E5F6-0718-293A-4B5C6D7E8F90".
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            Guid guid;
            if (!Guid.TryParse(value.Trim(), out guid))
            {
                return null;
            }

            return guid.ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// Treats null as invalid, so a failed Normalize result is rejected too; the match is
        /// case-sensitive, so pass only Normalize output.
        /// </summary>
        public static bool IsInvalidUuid(string normalized)
        {
            if (normalized == null)
            {
                return true;
            }

            foreach (string invalid in InvalidUuids)
            {
                if (string.Equals(normalized, invalid, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses double-checked locking: the outer check skips the lock once loading is done, and
        /// the inner check stops a thread that waited on the lock from querying again.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            lock (_lock)
            {
                if (_loaded)
                {
                    return;
                }

                try
                {
                    string raw = QueryBiosUuid();
                    _rawValue = raw;
                    string normalized = Normalize(raw);
                    if (normalized == null)
                    {
                        logger.Warn("Cannot interpret the BIOS UUID as a UUID. raw=" + (raw ?? "(null)"));
                        _machineCode = null;
                    }
                    else if (IsInvalidUuid(normalized))
                    {
                        logger.Warn("BIOS UUID is a known placeholder value. uuid=" + normalized);
                        _machineCode = null;
                    }
                    else
                    {
                        _machineCode = normalized;
                        logger.Info("Obtained the machine code. machineCode=" + _machineCode);
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and stored as a null result, including the raw
                    // value.
                    logger.Warn("Failed to obtain the BIOS UUID.", e);
                    _rawValue = null;
                    _machineCode = null;
                }

                // This line is reached after every branch, including the catch, so a failed query
                // is cached and not retried for the life of the process.
                _loaded = true;
            }
        }

        /// <summary>
        /// Reads the UUID property of the first row only and returns it; the using block disposes
        /// the entry before that early return. Returns null when there are no rows or the property
        /// is null.
        /// </summary>
        private static string QueryBiosUuid()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct"))
            {
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    using (ManagementObject entry = (ManagementObject)obj)
                    {
                        object value = entry["UUID"];
                        return value == null ? null : value.ToString();
                    }
                }
            }

            return null;
        }
    }
}
