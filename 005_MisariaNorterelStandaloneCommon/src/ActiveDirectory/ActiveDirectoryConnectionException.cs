/*
 * Carries the Win32 status of a failed directory call, such as the nonzero result of
 * NetGetJoinInformation, alongside the message.
 */
using System;

namespace Misaria.Norterel.Standalone.Common.ActiveDirectory
{
    /// <summary>
    /// ドメインコントローラーへの接続に失敗したときの例外。Win32 エラーコードを持つ。
    /// </summary>
    public class ActiveDirectoryConnectionException : Exception
    {
        public int Win32ErrorCode { get; private set; }

        public ActiveDirectoryConnectionException(string message, int win32ErrorCode)
            : base(message)
        {
            Win32ErrorCode = win32ErrorCode;
        }
    }
}
