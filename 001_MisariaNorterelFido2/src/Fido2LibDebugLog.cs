/*
 * Routes the library's internal log calls to whatever IFido2LibDebugLogger the host assigns to
 * Fido2LibDebugLogSetting.Logger. Internal code calls _Log.Debug, Info or Warn with a message and
 * optionally an exception. The compiler fills in the caller's member name, file path and line, and
 * GetMessage folds them into one prefixed string. The call is then forwarded to the logger method
 * of the same level. While Logger is null each call produces no output, and each call reads the
 * property afresh, so a logger can be assigned or swapped at any time.
 */
using System;
using System.Runtime.CompilerServices;

namespace Misaria.Norterel.Fido2
{
    /// <summary>
    /// Fido2ライブラリのデバッグログ設定
    /// </summary>
    public static class Fido2LibDebugLogSetting
    {
        /// <summary>
        /// デバッグログの取得設定
        /// </summary>
        public static IFido2LibDebugLogger Logger { get; set; }
    }

    /// <summary>
    /// FIDO2デバッグライタ
    /// </summary>
    public static class Fido2Debug
    {
        /// <summary>
        /// メッセージの出力
        /// </summary>
        /// <param name="msg">出力メッセージ</param>
        public static void WriteLine(string msg)
        {
        }
        /// <summary>
        /// メッセージのフォーマット付き出力
        /// </summary>
        /// <param name="format">出力フォーマット</param>
        /// <param name="arg">フォーマット変更引数</param>
        public static void WriteLine(string format, params object[] arg)
        {
        }
    }

    internal static class _Log
    {
        /// <summary>
        /// Leave the three Caller* parameters unset at call sites. An explicit argument replaces
        /// what the compiler supplies, and the prefix would then point at the wrong place.
        /// </summary>
        internal static void Debug(string msg,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = GetMessage(msg, memberName, sourceFilePath, sourceLineNumber);
            // The null-conditional call makes logging a no-op until a logger is set, but the
            // message above is still built on every call.
            Fido2LibDebugLogSetting.Logger?.Debug(message);
        }

        /// <summary>
        /// The exception overloads hand ex to the logger separately, so it is not folded into the
        /// text and the logger decides how to render it.
        /// </summary>
        internal static void Debug(string msg, Exception ex,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = GetMessage(msg, memberName, sourceFilePath, sourceLineNumber);
            Fido2LibDebugLogSetting.Logger?.Debug(message, ex);
        }

        internal static void Info(string msg,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = GetMessage(msg, memberName, sourceFilePath, sourceLineNumber);
            Fido2LibDebugLogSetting.Logger?.Info(message);
        }

        internal static void Info(string msg, Exception ex,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = GetMessage(msg, memberName, sourceFilePath, sourceLineNumber);
            Fido2LibDebugLogSetting.Logger?.Info(message, ex);
        }

        internal static void Warn(string msg,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = GetMessage(msg, memberName, sourceFilePath, sourceLineNumber);
            Fido2LibDebugLogSetting.Logger?.Warn(message);
        }

        internal static void Warn(string msg, Exception ex,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = GetMessage(msg, memberName, sourceFilePath, sourceLineNumber);
            Fido2LibDebugLogSetting.Logger?.Warn(message, ex);
        }

        private static string GetMessage(string msg, string memberName, string sourceFilePath, int sourceLineNumber)
        {
            var filePathName = sourceFilePath.Contains("\\") ? sourceFilePath.Substring(sourceFilePath.LastIndexOf('\\')) : sourceFilePath;
            return $"[{filePathName} ({sourceLineNumber})]{memberName} : {msg}";
        }
    }
}
