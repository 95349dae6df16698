/*
 * Maps the raw registration-route values self and admin to localized display labels; any other
 * value passes through unchanged.
 */
namespace Misaria.Norterel.FidoStandalone.Administrate.Helpers
{
    /// <summary>
    /// 登録経路（<c>self</c>／<c>admin</c>）を表示語へ変換する。
    /// </summary>
    internal static class RegisteredByLabels
    {
        /// <summary>
        /// 登録経路の生値を表示語へ変換する。
        /// </summary>
        public static string ToLabel(string raw)
        {
            // Null and empty input both yield an empty label, so the display gets empty text
            // rather than null.
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            switch (raw)
            {
                case "self":
                    return Properties.AdminStrings.RegisteredViaSelf;
                case "admin":
                    return Properties.AdminStrings.RegisteredViaAdmin;
                default:
                    return raw;
            }
        }
    }
}
