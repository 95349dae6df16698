/*
 * Reads typed values out of PeterO CBOR objects. Each getter converts an item to a string, bool,
 * long, int, byte array or typed array, and turns a failed conversion into null or a default value
 * instead of an exception. Most getters come in three forms: one for the item itself, one that
 * first looks up a text key, and one that first looks up an integer key built from a ushort. In
 * the keyed forms, a missing entry and a wrongly typed entry give the same fallback, so callers
 * cannot tell an absent value from one that failed to convert.
 */
using PeterO.Cbor;
using System;

namespace Misaria.Norterel.Fido2.Utils.Cbor
{
    public static class CborObjectExt
    {
        /// <summary>
        /// A null obj short-circuits to null. Otherwise the item goes through
        /// ToObject(typeof(string)), and any exception there also yields null.
        /// </summary>
        public static string GetString(this CBORObject obj) // only CBORObject<=>string
        {
            if (obj == null) { return null; }

            try
            {
                return obj.ToObject(typeof(string)).ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The lookup sits inside the try, so a null obj or a failed lookup also returns null
        /// rather than throwing.
        /// </summary>
        public static string GetString(this CBORObject obj, string name)
        {
            try
            {
                return GetString(obj[name]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// idx becomes a CBOR integer used as the key, so GetString(obj, 1) reads the entry keyed
        /// by the integer 1, not the text key "1".
        /// </summary>
        public static string GetString(this CBORObject obj, ushort idx)
        {
            try
            {
                return GetString(obj[CBORObject.FromObject(idx)]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to false, so a false result can mean either a stored false or a value that
        /// could not be read.
        /// </summary>
        public static bool GetBool(this CBORObject obj)
        {
            return GetBool(obj, default(bool));
        }

        public static bool GetBool(this CBORObject obj, bool defaultValue)
        {
            try
            {
                return obj.AsBoolean();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Unlike the overload that takes defaultValue, the lookup obj[name] runs outside any try.
        /// An exception from the lookup itself, such as from a null obj, reaches the caller; only
        /// the conversion is guarded.
        /// </summary>
        public static bool GetBool(this CBORObject obj, string name)
        {
            return GetBool(obj[name]);
        }

        /// <summary>
        /// Same as the text-key form: a failing lookup on the integer key is not caught here.
        /// </summary>
        public static bool GetBool(this CBORObject obj, ushort idx)
        {
            return GetBool(obj[CBORObject.FromObject(idx)]);
        }

        /// <summary>
        /// Both the lookup and the conversion are inside the try, so this form returns defaultValue
        /// whatever fails.
        /// </summary>
        public static bool GetBool(this CBORObject obj, string name, bool defaultValue)
        {
            try
            {
                return GetBool(obj[name], defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }
        
        public static bool GetBool(this CBORObject obj, ushort idx, bool defaultValue)
        {
            try
            {
                return GetBool(obj[CBORObject.FromObject(idx)], defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static long GetLong(this CBORObject obj)
        {
            return GetLong(obj, default(long));
        }

        /// <summary>
        /// Any exception from ToObject(typeof(long)), including one from a null obj, gives
        /// defaultValue.
        /// </summary>
        public static long GetLong(this CBORObject obj, long defaultValue)
        {
            try
            {
                return (long)obj.ToObject(typeof(long));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Goes through the three-argument form, so unlike GetBool(obj, name) the lookup is guarded
        /// too; a missing key gives 0.
        /// </summary>
        public static long GetLong(this CBORObject obj, string name)
        {
            return GetLong(obj, name, default(long));
        }

        public static long GetLong(this CBORObject obj, ushort idx)
        {
            return GetLong(obj, idx, default(long));
        }

        public static long GetLong(this CBORObject obj, string name, long defaultValue)
        {
            try
            {
                return (long)obj[name].ToObject(typeof(long));
            }
            catch
            {
                return defaultValue;
            }
        }

        public static long GetLong(this CBORObject obj, ushort idx, long defaultValue)
        {
            try
            {
                return (long)obj[CBORObject.FromObject(idx)].ToObject(typeof(long));
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int GetInt(this CBORObject obj)
        {
            return GetInt(obj, default(int));
        }

        public static int GetInt(this CBORObject obj, int defaultValue)
        {
            try
            {
                return (int)obj.ToObject(typeof(int));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Like the long getters, the keyed int forms delegate to the guarded three-argument
        /// versions and return 0 for a missing key.
        /// </summary>
        public static int GetInt(this CBORObject obj, string name)
        {
            return GetInt(obj, name, default(int));
        }

        public static int GetInt(this CBORObject obj, ushort idx)
        {
            return GetInt(obj, idx, default(int));
        }

        public static int GetInt(this CBORObject obj, string name, int defaultValue)
        {
            try
            {
                return (int)obj[name].ToObject(typeof(int));
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int GetInt(this CBORObject obj, ushort idx, int defaultValue)
        {
            try
            {
                return (int)obj[CBORObject.FromObject(idx)].ToObject(typeof(int));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// GetByteString succeeds only on a CBOR byte string; any other type, or a null obj, ends
        /// in null.
        /// </summary>
        public static byte[] GetByteArray(this CBORObject obj)
        {
            try
            {
                return obj.GetByteString();
            }
            catch
            {
                return null;
            }
        }

        public static byte[] GetByteArray(this CBORObject obj, string name)
        {
            try
            {
                return GetByteArray(obj[name]);
            }
            catch
            {
                return null;
            }
        }

        public static byte[] GetByteArray(this CBORObject obj, ushort idx)
        {
            try
            {
                return GetByteArray(obj[CBORObject.FromObject(idx)]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks obj.Values in order and applies func to each item. If obj has no values to walk,
        /// or func throws for any one item, the whole result is null rather than a partial array.
        /// An empty container gives an empty array, so null and length 0 mean different things.
        /// Example: the CBOR array [1, 2] with x =&gt; x.GetInt() gives {1, 2}.
        /// </summary>
        public static T[] GetArray<T>(this CBORObject obj, Func<CBORObject, T> func)
        {
            try
            {
                var arr = obj.Values;
                var dat = new T[arr.Count];
                var idx = 0;
                foreach (var a in arr)
                {
                    dat[idx] = func(a);
                    idx++;
                }
                return dat;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The lookup is caught as well, so a missing key returns null.
        /// </summary>
        public static T[] GetArray<T>(this CBORObject obj, string name, Func<CBORObject, T> func)
        {
            try
            {
                return GetArray<T>(obj[name], func);
            }
            catch
            {
                return null;
            }
        }

        public static T[] GetArray<T>(this CBORObject obj, ushort idx, Func<CBORObject, T> func)
        {
            try
            {
                return GetArray<T>(obj[CBORObject.FromObject(idx)], func);
            }
            catch
            {
                return null;
            }
        }
    }
}
