namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// Config bundle の HMAC 署名情報。
    /// </summary>
    public class ConfigBundleHmac
    {
        /// <summary>署名値</summary>
        public string Value { get; set; }

        /// <summary>署名アルゴリズム</summary>
        public string Algorithm { get; set; } = "HMAC-SHA256";
    }
}
