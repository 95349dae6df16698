using log4net;
using Misaria.Norterel.FidoStandalone.Common.Define;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
	/// <summary>
	/// ConfigBundle の HMAC 署名に使用する鍵。
	/// loader（書き出し）・service（復元検証）の双方から参照する。
	/// </summary>
	internal static class ConfigBundleHmacKey
	{
		/// <summary>
		/// HMAC鍵（32バイト固定）。
		/// プレースホルダー。実際の鍵を設定すること。
		/// </summary>
		internal static readonly byte[] Key = new byte[32];
	}
}
