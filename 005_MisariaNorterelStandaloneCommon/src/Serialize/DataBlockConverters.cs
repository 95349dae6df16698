/*
 * Turns a value into a self-describing byte block and back: each block is a 4-byte type code
 * followed by the payload written by the converter registered for that code. When writing,
 * DataBlockSerializer finds the converter by the value's exact runtime type. When reading, it
 * reads the code first and dispatches on it, returning default when the code has no converter.
 * Converters derive from DataBlockTypeConverterBase, which adds object-typed overloads and a
 * length-checked stream reader. Fixed-size values, null-flagged strings and count-prefixed lists
 * build on it, and lists nest their item converter's output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Misaria.Norterel.Standalone.Common.Serialize
{
	/// <summary>
	/// Holds two static tables from type code to DataBlockTypeInfo: the built-in one, filled by
	/// static initializers in textual order, and the custom one, filled by
	/// RegisterCustomDataConverter. typeConv only reads and writes the 4-byte header code. Built-in
	/// converters look up their own code lazily by finding their base type in the built-in table,
	/// so that table can be built before any code is requested. The None entry holds null info.
	/// </summary>
	public static class DataBlockSerializer
	{
		/// <summary>データブロック型を区別するために設定する「独自データ型のコード」の下限値。これ以上の値のみ「独自データ型のコード」として使用できる。</summary>
		private const int CustomDataTypeCodeLimit = 65536;

		/// <summary>本クラスに不足している独自の値タイプをフォーマットするためのコンバーターを登録します。</summary>
		public static void RegisterCustomDataConverter(IDataBlockTypeConverter converter)
		{
			if (converter == null)
			{
				throw new ArgumentNullException("converter is null.");
			}

			if (converter.GetSerializedTypeCode() < CustomDataTypeCodeLimit)
			{
				throw new ArgumentException("Set the SerializedTypeCode to " + CustomDataTypeCodeLimit + " or higher.");
			}

			// A code already in the custom table is refused here; Dictionary.Add would otherwise
			// throw for the same key.
			if (customDataTypeInfoDic.ContainsKey(converter.GetSerializedTypeCode()))
			{
				throw new ArgumentException("converter is already exists.");
			}

			// Each base type may belong to only one converter across both tables, because
			// GetDataTypeInfo(Type) and GetSettingType use SingleOrDefault, which throws when two
			// entries match. The ?. skips the null entry kept for None.
			if (dataTypeInfoDic.Union(customDataTypeInfoDic).Select(x => x.Value?.BaseType).Contains(converter.GetBaseType()))
			{
				throw new ArgumentException("converter's type is already exists.");
			}

			customDataTypeInfoDic.Add(converter.GetSerializedTypeCode(), new DataBlockTypeInfo(converter));
		}

		// 内部利用の整数データのコンバーター。
		private static readonly IntDataTypeConverter typeConv = new IntDataTypeConverter();

		// データブロック型の情報を保持する辞書。
		private static readonly Dictionary<int, DataBlockTypeInfo> dataTypeInfoDic =
			new Dictionary<int, DataBlockTypeInfo>
			{
				{ (int)DataBlockTypes.None, null },
				{ (int)DataBlockTypes.Bool, new DataBlockTypeInfo(new BoolDataTypeConverter())},
				{ (int)DataBlockTypes.Byte, new DataBlockTypeInfo(new ByteDataTypeConverter())},
				{ (int)DataBlockTypes.Int, new DataBlockTypeInfo(new IntDataTypeConverter())},
				{ (int)DataBlockTypes.Long, new DataBlockTypeInfo(new LongDataTypeConverter())},
				{ (int)DataBlockTypes.String, new DataBlockTypeInfo(new StringDataTypeConverter())},
				{ (int)DataBlockTypes.DateTime, new DataBlockTypeInfo(new DateTimeDataTypeConverter())},
				{ (int)DataBlockTypes.BoolList, new DataBlockTypeInfo(new BoolListDataTypeConverter())},
				{ (int)DataBlockTypes.ByteList, new DataBlockTypeInfo(new ByteListDataTypeConverter())},
				{ (int)DataBlockTypes.IntList, new DataBlockTypeInfo(new IntListDataTypeConverter())},
				{ (int)DataBlockTypes.LongList, new DataBlockTypeInfo(new LongListDataTypeConverter())},
				{ (int)DataBlockTypes.StringList, new DataBlockTypeInfo(new StringListDataTypeConverter())},
				{ (int)DataBlockTypes.ObjectDictionary, new DataBlockTypeInfo(new ObjectDictionaryDataTypeConverter())},
			};

		// 独自データブロック型の情報を保持する辞書。
		private static readonly Dictionary<int, DataBlockTypeInfo> customDataTypeInfoDic = new Dictionary<int, DataBlockTypeInfo>();

		/// <summary>
		/// The MemoryStream over data is disposed after reading, and any bytes after the first
		/// block are ignored.
		/// </summary>
		public static T Deserialize<T>(byte[] data)
		{
			using (var ms = new MemoryStream(data))
			{
				return Deserialize<T>(ms);
			}
		}

		public static T Deserialize<T>(Stream stream)
		{
			// Reads the 4 header bytes first; a stream with fewer bytes throws
			// EndOfStreamException from GetBytesFromStream.
			var typeInfo = GetDataTypeInfo(typeConv.ConvertFromDataStream(stream));

			if (typeInfo != null)
			{
				// The cast throws InvalidCastException when T does not match the stored type; for
				// example, a block written from an int and read as long fails.
				return (T)typeInfo.DataConverter.ConvertFromDataStream(stream);
			}

			// Reached for the None code, whose entry is null, and for any code found in neither
			// table.
			return default;
		}

		public static object Deserialize(byte[] data)
		{
			return Deserialize<object>(data);
		}

		public static object Deserialize(Stream stream)
		{
			return Deserialize<object>(stream);
		}

		public static byte[] SerializeToBytes(object data)
		{
			using (var ms = SerializeToStream(data))
			{
				return ms.ToArray();
			}
		}

		public static MemoryStream SerializeToStream(object data)
		{
			// 直列化常態ストリームを生成。
			var ms = new MemoryStream();

			// データの型情報を一旦クリアが入る。
			DataBlockTypeInfo typeInfo = null;

			// データはnullではない場合、直列化の型情報をストリームに書き込む（nullの場合、型情報が指定しない）。
			if (data != null)
			{
				// The lookup uses the exact runtime type, so an instance of a subclass of a
				// registered type finds no entry.
				typeInfo = GetDataTypeInfo(data.GetType());
			}

			// 直列化型情報を出力する。
			int type = data == null ? (int)DataBlockTypes.None : typeInfo.DataConverter.GetSerializedTypeCode();
			// Example: the string "ab" becomes 4 code bytes, then 1 flag byte, 4 length bytes and
			// 2 UTF-8 bytes, 11 bytes in all.
			byte[] typeInfoByte = typeConv.ConvertToDataBytes(type);
			ms.Write(typeInfoByte, 0, typeInfoByte.Length);

			// データはnullではない場合、直列化出力を行う（nullの場合、nullの既定値が読み込むのこと）。
			if (typeInfo != null)
			{
				// データタイプに応じでデータを直列化して、ストリームに書き込む。
				byte[] res = typeInfo.DataConverter.ConvertToDataBytes(data);
				ms.Write(res, 0, res.Length);
			}

			// Rewound so the caller can read the block from the start; the caller owns the
			// returned stream and must dispose it.
			ms.Seek(0, SeekOrigin.Begin);

			return ms;
		}

		/// <summary>
		/// Searches only the built-in table, so custom converters never get their code from here; a
		/// type not found gives the default entry, whose key is 0.
		/// </summary>
		public static DataBlockTypes GetSettingType(this Type type)
		{
			return
				(DataBlockTypes)dataTypeInfoDic.SingleOrDefault(x => x.Value?.BaseType == type).Key;
		}

		/// <summary>
		/// When both tables hold the same key, the built-in entry wins.
		/// </summary>
		public static DataBlockTypeInfo GetDataTypeInfo(int binType)
		{
			if (dataTypeInfoDic.ContainsKey(binType))
			{
				return dataTypeInfoDic[binType];
			}

			if (customDataTypeInfoDic.ContainsKey(binType))
			{
				return customDataTypeInfoDic[binType];
			}

			return null;
		}

		/// <summary>
		/// Searches both tables by exact Type and returns null when nothing matches.
		/// </summary>
		public static DataBlockTypeInfo GetDataTypeInfo(this Type type)
		{
			return dataTypeInfoDic.Union(customDataTypeInfoDic)
				.SingleOrDefault(x => x.Value?.BaseType == type).Value;
		}
	}

	/// <summary>データブロック型の情報を保持するクラス。</summary>
	public class DataBlockTypeInfo
	{
		/// <summary>Initializes a new instance of the <see cref="DataBlockTypeInfo"/> class. コンストラクタ。</summary>
		public DataBlockTypeInfo(IDataBlockTypeConverter dataConverter)
		{
			BaseType = dataConverter.GetBaseType();
			DataConverter = dataConverter;
		}

		/// <summary>データタイプの基本型のプロパティ。</summary>
		public Type BaseType { get; private set; }

		/// <summary>直列化型情報を処理するためのコンバーターのプロパティ。</summary>
		public IDataBlockTypeConverter DataConverter { get; private set; }
	}

	/// <summary>
	/// Bridges the typed converter to the non-generic interface that DataBlockSerializer stores:
	/// the object overloads cast to T, and the explicit ConvertFromDataStream boxes the typed
	/// result.
	/// </summary>
	public abstract class DataBlockTypeConverterBase<T> : IDataBlockTypeConverter<T>, IDataBlockTypeConverter
	{
		public abstract int GetSerializedTypeCode();

		public Type GetBaseType() => typeof(T);

		public abstract T ConvertFromDataStream(Stream stream);

		/// <summary>
		/// Passing an object of another type throws InvalidCastException; for a value-type T, a
		/// null argument throws NullReferenceException.
		/// </summary>
		public virtual byte[] ConvertToDataBytes(object prm) => ConvertToDataBytes((T)prm);

		public abstract byte[] ConvertToDataBytes(T prm);

		public virtual void WriteTo(Stream stream, object prm) => WriteTo(stream, (T)prm);

		/// <summary>
		/// Writes the whole encoding at once; the string and list converters call this for each
		/// nested value.
		/// </summary>
		public virtual void WriteTo(Stream stream, T prm)
		{
			byte[] bin = ConvertToDataBytes(prm);
			stream.Write(bin, 0, bin.Length);
		}

		object IDataBlockTypeConverter.ConvertFromDataStream(Stream stream) =>
			ConvertFromDataStream(stream);

		/// <summary>ストリームから指定長さの単位でバイト配列を取得する。</summary>
		protected static byte[] GetBytesFromStream(Stream stream, int length)
		{
			// A negative length, such as a corrupt string length read from the stream, is reported
			// as InvalidDataException.
			if (length < 0)
			{
				throw new InvalidDataException("Invalid data length: " + length);
			}

			// 出力したストリームの長さを記録するため。
			int readLen = 0;

			// ストリームから読み込むための作業用バイト配列。
			var incomingDataBytes = new byte[Math.Min(length, 8192)];

			// 読み込んだデータが入るストリーム。
			using (var inms = new MemoryStream())
			{
				// The buffer holds at most 8192 bytes: a 4-byte read allocates 4 bytes, and a
				// 20000-byte read takes at least three reads of 8192, 8192 and 3616 bytes.
				while (readLen < length)
				{
					// Reads in chunks of up to 8192 bytes until exactly length bytes arrive (none for
					// length 0). A stream that ends early throws EndOfStreamException.
					int readedLen = stream.Read(incomingDataBytes, 0, Math.Min(incomingDataBytes.Length, length - readLen));
					if (readedLen <= 0)
					{
						throw new EndOfStreamException();
					}

					readLen += readedLen;
					inms.Write(incomingDataBytes, 0, readedLen);
				}

				return inms.ToArray();
			}
		}
	}

	/// <summary>
	/// 内部用のデータタイプを変換するコンバーターの共通実装クラス。
	/// <see cref="GetSerializedTypeCode"/>は<see cref="DataBlockSerializer"/>に登録された型コードを返す。
	/// </summary>
	public abstract class InnerDataBlockTypeConverterBase<T> : DataBlockTypeConverterBase<T>
	{
		/// <summary>
		/// Computed on every call and never cached; a base type absent from the built-in table
		/// gives 0.
		/// </summary>
		public override int GetSerializedTypeCode() =>
			(int)DataBlockSerializer.GetSettingType(GetBaseType());
	}

	/// <summary>
	/// 単純な型をシリアライズするためのデータ変換クラスの共通実装
	/// 取得する余地は固定とする場合の実装
	/// </summary>
	public abstract class SimpleDataTypeConverter<T> : InnerDataBlockTypeConverterBase<T>
	{
		protected abstract int GetLength();

		protected abstract T ConvertFromBytes(byte[] bytes);

		public override T ConvertFromDataStream(Stream stream)
		{
			// Fixed width: these types are written with no length prefix and no null flag.
			int dataLen = GetLength();

			byte[] data = GetBytesFromStream(stream, dataLen);

			return ConvertFromBytes(data);
		}

		public abstract override byte[] ConvertToDataBytes(T prm);
	}

	/// <summary>Bool型到データブロックフォマット変換のクラス。</summary>
	public class BoolDataTypeConverter : SimpleDataTypeConverter<bool>
	{
		public override byte[] ConvertToDataBytes(bool prm) => new[] { prm ? (byte)1 : (byte)0 };

		/// <summary>
		/// Any nonzero byte reads as true, not only 1.
		/// </summary>
		protected override bool ConvertFromBytes(byte[] bytes) => bytes[0] != 0;

		protected override int GetLength() => 1;
	}

	/// <summary>Byte型到データブロックフォマット変換のクラス。</summary>
	public class ByteDataTypeConverter : SimpleDataTypeConverter<byte>
	{
		public override byte[] ConvertToDataBytes(byte prm) => new[] { prm };

		protected override byte ConvertFromBytes(byte[] bytes) => bytes[0];

		protected override int GetLength() => 1;
	}

	/// <summary>整数型到データブロックフォマット変換のクラス。</summary>
	public class IntDataTypeConverter : SimpleDataTypeConverter<int>
	{
		public override byte[] ConvertToDataBytes(int prm) => BitConverter.GetBytes(prm);

		protected override int ConvertFromBytes(byte[] bytes) => BitConverter.ToInt32(bytes, 0);

		/// <summary>
		/// Gives 4 bytes. BitConverter uses the machine byte order, so a block read on a machine
		/// with the other byte order decodes differently.
		/// </summary>
		protected override int GetLength() => BitConverter.GetBytes(0).Length;
	}

	/// <summary>Long型到データブロックフォマット変換のクラス。</summary>
	public class LongDataTypeConverter : SimpleDataTypeConverter<long>
	{
		public override byte[] ConvertToDataBytes(long prm) => BitConverter.GetBytes(prm);

		protected override long ConvertFromBytes(byte[] bytes) => BitConverter.ToInt64(bytes, 0);

		/// <summary>
		/// Gives 8 bytes, read and written with BitConverter in the same way as the int converter.
		/// </summary>
		protected override int GetLength() => BitConverter.GetBytes(0L).Length;
	}

	/// <summary>日時型到データブロックフォマット変換のクラス。</summary>
	public class DateTimeDataTypeConverter : SimpleDataTypeConverter<DateTime>
	{
		/// <summary>
		/// ToBinary packs the ticks and the DateTimeKind into one long, so the Kind survives the
		/// round trip through FromBinary.
		/// </summary>
		public override byte[] ConvertToDataBytes(DateTime prm) => BitConverter.GetBytes(prm.ToBinary());

		protected override DateTime ConvertFromBytes(byte[] bytes) =>
			DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));

		protected override int GetLength() => BitConverter.GetBytes(0L).Length;
	}

	/// <summary>文字列型到データブロックフォマット変換のクラス。</summary>
	public class StringDataTypeConverter : InnerDataBlockTypeConverterBase<string>
	{
		protected static readonly IntDataTypeConverter intConv = new IntDataTypeConverter();

		protected static readonly BoolDataTypeConverter boolConv = new BoolDataTypeConverter();

		private static readonly Encoding enc = Encoding.UTF8;

		public override string ConvertFromDataStream(Stream stream)
		{
			// Layout: a flag byte, then, for a non-null string, the UTF-8 byte count and the
			// bytes; a null string is the single byte 0.
			bool notnull = boolConv.ConvertFromDataStream(stream);
			if (!notnull)
			{
				return null;
			}

			// The prefix counts bytes, not characters: "é" is one char but 2 bytes.
			int stringBytesLength = intConv.ConvertFromDataStream(stream);

			byte[] data = GetBytesFromStream(stream, stringBytesLength);

			return enc.GetString(data);
		}

		public override byte[] ConvertToDataBytes(string prm)
		{
			using (var ms = new MemoryStream())
			{
				var notNull = prm != null;
				boolConv.WriteTo(ms, notNull);

				if (notNull)
				{
					var bytes = enc.GetBytes(prm);
					intConv.WriteTo(ms, bytes.Length);
					ms.Write(bytes, 0, bytes.Length);
				}

				return ms.ToArray();
			}
		}
	}

	/// <summary><see cref="List"/>到変換基本クラス</summary>
	public abstract class ListDataTypeConverter<T> : DataBlockTypeConverterBase<List<T>>
	{
		protected static readonly IntDataTypeConverter intConv = new IntDataTypeConverter();

		protected static readonly BoolDataTypeConverter boolConv = new BoolDataTypeConverter();

		public abstract IDataBlockTypeConverter<T> GetItemConverter();

		/// <summary>
		/// Layout: a null flag, a 4-byte item count, then each item in its converter's own format.
		/// A negative count yields an empty list because the loop never runs.
		/// </summary>
		public override List<T> ConvertFromDataStream(Stream stream)
		{
			var notnull = boolConv.ConvertFromDataStream(stream);
			if (!notnull)
			{
				return null;
			}

			var itemConverter = this.GetItemConverter();

			int listCount = intConv.ConvertFromDataStream(stream);

			var list = new List<T>();
			for (int i = 0; i < listCount; i++)
			{
				list.Add(itemConverter.ConvertFromDataStream(stream));
			}

			return list;
		}

		/// <summary>
		/// Example: List&lt;int&gt; {5, 6} becomes 1 + 4 + 4 + 4 = 13 bytes; a List&lt;string&gt;
		/// also carries each item's own null flag.
		/// </summary>
		public override byte[] ConvertToDataBytes(List<T> prm)
		{
			using (var ms = new MemoryStream())
			{
				var notNull = prm != null;
				boolConv.WriteTo(ms, notNull);

				if (notNull)
				{
					// Each subclass shown here creates a new item converter on every call.
					var itemConverter = GetItemConverter();

					intConv.WriteTo(ms, prm.Count);

					foreach (var item in prm)
					{
						itemConverter.WriteTo(ms, item);
					}
				}

				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// ブロック内部利用用の<see cref="List{T}"/>型に対して、
	/// シリアライスのための変換を行うのクラスの共通実装。
	/// <see cref="GetSerializedTypeCode"/>は<see cref="DataBlockSerializer"/>に登録された型コードを返す。
	/// </summary>
	public abstract class InnerListDataTypeConverter<T> : ListDataTypeConverter<T>
	{
		/// <summary>
		/// Uses the same lookup as InnerDataBlockTypeConverterBase, applied to List&lt;T&gt;, so
		/// the list type itself must be in the built-in table.
		/// </summary>
		public override int GetSerializedTypeCode() =>
			(int)DataBlockSerializer.GetSettingType(GetBaseType());
	}

	/// <summary><see cref="List{Bool}"/>到データブロックフォマット変換のクラス。</summary>
	public class BoolListDataTypeConverter : InnerListDataTypeConverter<bool>
	{
		public override IDataBlockTypeConverter<bool> GetItemConverter() => new BoolDataTypeConverter();
	}

	/// <summary><see cref="List{Byte}"/>到データブロックフォマット変換のクラス。</summary>
	public class ByteListDataTypeConverter : InnerListDataTypeConverter<byte>
	{
		public override IDataBlockTypeConverter<byte> GetItemConverter() => new ByteDataTypeConverter();
	}

	/// <summary><see cref="List{Int}"/>到データブロックフォマット変換のクラス。</summary>
	public class IntListDataTypeConverter : InnerListDataTypeConverter<int>
	{
		public override IDataBlockTypeConverter<int> GetItemConverter() => new IntDataTypeConverter();
	}

	/// <summary><see cref="List{long}"/>到データブロックフォマット変換のクラス。</summary>
	public class LongListDataTypeConverter : InnerListDataTypeConverter<long>
	{
		public override IDataBlockTypeConverter<long> GetItemConverter() => new LongDataTypeConverter();
	}

	/// <summary><see cref="List{string}"/>到データブロックフォマット変換のクラス。</summary>
	public class StringListDataTypeConverter : InnerListDataTypeConverter<string>
	{
		public override IDataBlockTypeConverter<string> GetItemConverter() => new StringDataTypeConverter();
	}
}
