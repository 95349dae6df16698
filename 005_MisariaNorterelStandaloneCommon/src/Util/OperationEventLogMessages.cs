/*
 * Fixed English message texts for screen lock and unlock, logon and logoff, system suspend and
 * resume, and authentication success or failure, kept as constants for operation event log
 * entries.
 */
namespace Misaria.Norterel.Standalone.Common.Util
{
    /// <summary>
    /// Being const, these strings are copied into each calling assembly at compile time, so
    /// changing a message requires rebuilding those callers.
    /// </summary>
    public static class OperationEventLogMessages
    {
        public const string Locked = "Screen is locked.";
        public const string Unlocked = "Screen is unlocked.";
        public const string LoggedOn = "Logged on.";
        public const string LoggedOff = "Logged off.";
        public const string Suspend = "The operating system is suspended.";
        public const string Resume = "The operating system resumes from a suspended state.";
        public const string AuthenticationSucceed = "Authentication by NorteRelWindowsLogon succeed.";
        public const string AuthenticationFailed = "Authentication by NorteRelWindowsLogon failed.";
    }
}
