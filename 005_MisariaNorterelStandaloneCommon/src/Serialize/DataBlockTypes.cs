/*
 * Codes are built from flag bits: 128 marks lists, 16 the String and DateTime group, 64 the
 * dictionary. For example, StringList = 128+16+1 = 145.
 */
namespace Misaria.Norterel.Standalone.Common.Serialize
{
	/// <summary>
	/// 組み込みデータブロック型のコード（<see cref="DataBlockSerializer"/> の dataTypeInfoDic のキー）。
	/// </summary>
	public enum DataBlockTypes : int
	{
		None = 0,
		Bool = 0 + 1,
		Byte = 0 + 2,
		Int = 0 + 3,
		Long = 0 + 4,
		String = 0 + 16 + 1,
		DateTime = 0 + 16 + 2,
		BoolList = 128 + 1,
		ByteList = 128 + 2,
		IntList = 128 + 3,
		LongList = 128 + 4,
		StringList = 128 + 16 + 1,
		ObjectDictionary = 0 + 64 + 128 + 1,
	}
}
