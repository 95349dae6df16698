/*
 * Holds named command-byte constants and turns raw integers read from HID responses into command
 * and status enum members. Each lookup is a linear scan over the enum's declared values that falls
 * back to an Unknown member when nothing matches.
 */
namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// Hid constants.
    /// </summary>
    public static class HidConstants
    {
        /// <summary>
        /// The type init.
        /// </summary>
        public const int TypeInit = 0b10000000;

        /// <summary>
        /// Vender 1つ目のHIDコマンドID
        /// </summary>
        public const int HidCommandsVenderFirst = 0b11000000;

        /// <summary>
        /// Vender ラストのHIDコマンドID
        /// </summary>
        public const int HidCommandsVenderLast = 0b11111111;


        /// <summary>
        /// 整数から対応したHIDコマンド種別を取得する
        /// </summary>
        /// <param name="value">整数</param>
        /// <returns>整数に対応したHIDコマンド種別</returns>
        public static HidCommands GetHidCommand(int value)
        {
            // GetEnumValues lists the members in value order, so the lowest-ordered member holding
            // the value is returned.
            foreach (HidCommands type in typeof(HidCommands).GetEnumValues())
            {
                if ((int)type == value)
                {
                    return type;
                }
            }

            // Unrecognized command bytes land here, for example a byte in the vendor range with no
            // declared member.
            return HidCommands.Unknown;
        }


        /// <summary>
        /// 整数から対応したレスポンスステータスを取得する
        /// </summary>
        /// <param name="value">整数</param>
        /// <returns>整数に対応したレスポンスステータス</returns>
        public static HidResponseStatus GetHidResponseStatus(short value)
        {
            // The status word is compared after casting each member to short.
            foreach (HidResponseStatus type in typeof(HidResponseStatus).GetEnumValues())
            {
                if ((short)type == value)
                {
                    return type;
                }
            }

            // An unmatched status word maps to SwUnknown rather than throwing.
            return HidResponseStatus.SwUnknown;
        }
    }
}
