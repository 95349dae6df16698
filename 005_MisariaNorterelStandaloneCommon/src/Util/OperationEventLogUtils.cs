/*
 * Writes operation events to the log4net logger named "OperationLogger", each optionally followed
 * by the properties of a parameter object, one per line.
 */
using log4net;
using log4net.Config;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class OperationEventLogUtils
    {
        const string LoggerName = "OperationLogger";

        static ILog logger;

        static OperationEventLogUtils()
        {
            // Resolved once, when the type is first used; where the entries end up depends on the
            // log4net configuration.
            logger = LogManager.GetLogger(LoggerName);
        }

        public static void Info(string message)
        {
            logger.Info(message);
        }

        public static void Warn(string message)
        {
            logger.Warn(message);
        }

        public static void Info(string message, object prms)
        {
            Info(MakeParamsMessage(message, prms));
        }

        public static void Warn(string message, object prms)
        {
            Warn(MakeParamsMessage(message, prms));
        }

        private static string MakeParamsMessage(string message, object prms)
        {
            // With no parameter object the message is logged unchanged.
            if (prms == null)
            {
                return message;
            }
            // Each property goes on its own indented line, so "Saved" with new { Id = 3 } becomes
            // "Saved\n    Id:3"; the doubled braces survive interpolation as {0} and {1}.
            return message + "\n" + prms.ToStringProperties(
                separator: "\n",
                format: $"    {{0}}:{{1}}",
                excludePropNames: null);
        }
    }
}
