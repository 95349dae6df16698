/*
 * Converts a string-keyed dictionary of mixed values to bytes and reads it back from a stream. The
 * layout is a presence flag, an entry count, then per entry its key, a value-present flag and,
 * when set, the value as produced by DataBlockSerializer. The reader decodes each value by looking
 * up a type id and passing the stream to that type's converter. Reader and writer must handle the
 * fields in the same order.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Misaria.Norterel.Standalone.Common.Serialize
{
    /// <summary>
    /// オブジェクトディクショナリデータ型のデータブロック⇔データ型変換クラス
    /// </summary>
    public class ObjectDictionaryDataTypeConverter : InnerDataBlockTypeConverterBase<Dictionary<string, object>>
    {
        /// <summary>
        /// Int型 データブロック⇔データ型変換クラスを取得します。
        /// </summary>
        protected static readonly IntDataTypeConverter intConv = new IntDataTypeConverter();

        /// <summary>
        /// bool型 データブロック⇔データ型変換クラスを取得します。
        /// </summary>
        protected static readonly BoolDataTypeConverter boolConv = new BoolDataTypeConverter();

        /// <summary>
        /// byte型 データブロック⇔データ型変換クラスを取得します。
        /// </summary>
        protected static readonly ByteDataTypeConverter byteConv = new ByteDataTypeConverter();

        /// <summary>
        /// string型 データブロック⇔データ型変換クラスを取得します。
        /// </summary>
        protected static readonly StringDataTypeConverter strConv = new StringDataTypeConverter();

        /// <summary>
        /// 指定したバイトストリームからオブジェクトディクショナリを読み取ります。
        /// </summary>
        /// <param name="stream">読み取り対象のバイトストリーム</param>
        /// <returns>読み取った値</returns>
        public override Dictionary<string, object> ConvertFromDataStream(Stream stream)
        {
            // A false flag means the writer got a null dictionary, so null is returned and nothing
            // more is read. An empty dictionary instead reads back as flag true and count 0.
            bool dictionaryExists = boolConv.ConvertFromDataStream(stream);
            if (!dictionaryExists)
            {
                return null;
            }

            int count = intConv.ConvertFromDataStream(stream);
            var dict = new Dictionary<string, object>();
            for (int i = 0; i < count; i++)
            {
                // Entries are stored by indexer, so a repeated key overwrites the earlier entry
                // instead of throwing.
                string itemName = strConv.ConvertFromDataStream(stream);
                bool itemValueExists = boolConv.ConvertFromDataStream(stream);
                if (itemValueExists)
                {
                    // An integer type id comes before each present value, and the converter
                    // registered for it reads the value's bytes.
                    var itemDataType = DataBlockSerializer.GetDataTypeInfo(intConv.ConvertFromDataStream(stream));

                    if (itemDataType != null)
                    {
                        dict[itemName] = itemDataType.DataConverter.ConvertFromDataStream(stream);
                    }
                    else
                    {
                        // An id with no registered type leaves the entry null.
                        dict[itemName] = null;
                    }
                }
                else
                {
                    dict[itemName] = null;
                }
            }

            return dict;
        }

        /// <summary>
        /// 指定したオブジェクトディクショナリの内容をバイト配列に変換します。
        /// </summary>
        /// <param name="prm">変換するオブジェクトディクショナリ</param>
        /// <returns>変換したバイト配列</returns>
        /// <remarks>シリアル化できない型のオブジェクトは、null要素として扱われます。</remarks>
        public override byte[] ConvertToDataBytes(Dictionary<string, Object> prm)
        {
            using (var stream = new MemoryStream())
            {
                bool dictionaryExists = prm != null;
                boolConv.WriteTo(stream, dictionaryExists);

                if (dictionaryExists)
                {
                    // The count includes entries whose values end up written as absent, so the
                    // reader still loops over every key.
                    intConv.WriteTo(stream, prm.Count);

                    foreach (var item in prm)
                    {
                        strConv.WriteTo(stream, item.Key);

                        bool itemValueExists = item.Value != null;
                        if (itemValueExists)
                        {
                            // Values of a type the serializer has no info for are flagged absent
                            // and read back as null. For example, {"a": null} writes flag true,
                            // count 1, key "a", flag false.
                            if (DataBlockSerializer.GetDataTypeInfo(item.Value.GetType()) == null)
                            {
                                itemValueExists = false;
                            }
                        }
                        boolConv.WriteTo(stream, itemValueExists);

                        if (itemValueExists)
                        {
                            // The reader expects these bytes to begin with the type id it passes
                            // to GetDataTypeInfo.
                            var data = DataBlockSerializer.SerializeToBytes(item.Value);
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
