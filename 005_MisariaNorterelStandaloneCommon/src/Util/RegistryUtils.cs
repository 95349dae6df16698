/*
 * Reads, writes and deletes keys and values under HKEY_LOCAL_MACHINE. Each public method forwards
 * to its Impl counterpart. Every write or delete goes through OpenOrCreateSubkey, which opens a
 * key writable and creates it when missing. The readers open keys read-only, check the stored
 * value kind first, and return 0 or null when the key, the value or the expected kind is absent.
 */
using Microsoft.Win32;
using System;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class RegistryUtils
    {
        public static void CreateSubKey(string baseKey, string subKey)
        {
            CreateSubKeyImpl(baseKey, subKey);
        }

        public static void SetDwordValue(string subKey, string name, int value)
        {
            SetDwordValueImpl(subKey, name, value);
        }

        public static void SetStringValue(string subKey, string name, string value)
        {
            SetStringValueImpl(subKey, name, value);
        }

        public static void DeleteSubKeyTree(string baseKey, string subKey)
        {
            DeleteSubKeyTreeImpl(baseKey, subKey);
        }

        public static void DeleteValue(string baseKey, string name)
        {
            DeleteValueImpl(baseKey, name);
        }

        public static int GetDwordValue(string baseKey, string name)
        {
            return GetDwordValueImpl(baseKey, name);
        }

        /// <summary>
        /// Opens or creates baseKey, then creates subKey beneath it; the empty block only disposes
        /// both handles.
        /// </summary>
        public static void CreateSubKeyImpl(string baseKey, string subKey)
        {
            using (var key = OpenOrCreateSubkey(baseKey))
            using (var newKey = key.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
            }
        }

        /// <summary>
        /// subKey is a full path below HKEY_LOCAL_MACHINE, created if missing before the value is
        /// written.
        /// </summary>
        public static void SetDwordValueImpl(string subKey, string name, int value)
        {
            using (var key = OpenOrCreateSubkey(subKey))
            {
                // Stored as REG_DWORD, so a negative number keeps its bit pattern: -1 is stored as
                // 0xFFFFFFFF.
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        public static void SetStringValueImpl(string subKey, string name, string value)
        {
            using (var key = OpenOrCreateSubkey(subKey))
            {
                // Stored as REG_SZ; an existing value of any kind under that name is overwritten.
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        public static void SetBytesValueImpl(string subKey, string name, byte[] value)
        {
            using (var key = OpenOrCreateSubkey(subKey))
            {
                // Stored as REG_BINARY; GetBytesValueImpl reads it back.
                key.SetValue(name, value, RegistryValueKind.Binary);
            }
        }

        public static void DeleteSubKeyTreeImpl(string baseKey, string subKey)
        {
            // A missing baseKey is created empty before the delete, since it is opened through
            // OpenOrCreateSubkey.
            using (var key = OpenOrCreateSubkey(baseKey))
            {
                if (key != null)
                {
                    // With false, a missing subKey is not an error; otherwise the subKey and
                    // everything under it are removed.
                    key.DeleteSubKeyTree(subKey, false);
                }
            }
        }

        public static void DeleteValueImpl(string baseKey, string name)
        {
            using (var key = OpenOrCreateSubkey(baseKey))
            {
                if (key != null)
                {
                    // With false, a missing value is ignored.
                    key.DeleteValue(name, false);
                }
            }
        }

        /// <summary>
        /// Returns 0 for a missing key, a missing value or a value of another kind, so a stored 0
        /// and an absent value look the same; a REG_SZ "5" also gives 0.
        /// </summary>
        public static int GetDwordValueImpl(string baseKey, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(baseKey, false))
                {
                    if (key == null) return 0;
                    RegistryValueKind valueKind = RegistryValueKind.Unknown;

                    // 地味に値が存在しないと例外発生するらしいので、その時は未定義で食いとめる
                    try
                    {
                        valueKind = key.GetValueKind(name);
                    }
                    catch
                    {
                        ;
                    }

                    if (valueKind == RegistryValueKind.DWord)
                    {
                        // A DWORD comes back boxed as int, so the cast matches the kind checked
                        // above.
                        return (int)key.GetValue(name, 0);
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        static RegistryKey OpenOrCreateSubkey(string subKey)
        {
            // Tries to open for writing first, so an existing key keeps its values; CreateSubKey
            // runs only for a missing key and creates each missing level of the path.
            var key = Registry.LocalMachine.OpenSubKey(subKey, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(
                    subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            if (key == null)
            {
                // Callers can therefore rely on a non-null key.
                throw new System.InvalidOperationException("Can't create subkey.");
            }

            return key;
        }

        /// <summary>
        /// Returns text for REG_SZ, REG_MULTI_SZ and REG_EXPAND_SZ values, and null when the key or
        /// value is missing or has another kind.
        /// </summary>
        public static string GetStringValueImpl(string baseKey, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(baseKey, false))
                {
                    if (key == null) return null;
                    RegistryValueKind valueKind = RegistryValueKind.Unknown;

                    // 地味に値が存在しないと例外発生するらしいので、その時は未定義で食いとめる
                    try
                    {
                        valueKind = key.GetValueKind(name);
                    }
                    catch
                    {
                        ;
                    }

                    if (valueKind == RegistryValueKind.String
                      || valueKind == RegistryValueKind.MultiString
                      || valueKind == RegistryValueKind.ExpandString)
                    {
                        // GetValue without options expands environment references in REG_EXPAND_SZ
                        // values, so "%SystemRoot%" comes back as the actual directory.
                        var value = key.GetValue(name, null);
                        var parts = value as string[];
                        // REG_MULTI_SZ arrives as string[] and is joined with "\n", so {"a","b"}
                        // becomes "a\nb"; the other two kinds already arrive as a string.
                        return parts != null ? string.Join("\n", parts) : (string)value;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the REG_BINARY bytes, or null when the key or value is missing or has another
        /// kind.
        /// </summary>
        public static byte[] GetBytesValueImpl(string baseKey, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(baseKey, false))
                {
                    if (key == null) return null;
                    RegistryValueKind valueKind = RegistryValueKind.Unknown;

                    // 地味に値が存在しないと例外発生するらしいので、その時は未定義で食いとめる
                    try
                    {
                        valueKind = key.GetValueKind(name);
                    }
                    catch
                    {
                        ;
                    }

                    if (valueKind == RegistryValueKind.Binary)
                    {
                        return (byte[])key.GetValue(name, null);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
