/*
 * Entry point of a command-line tool that sends its first argument to one of two modules and
 * returns that module's exit code. It switches the working directory to the executable's folder so
 * the relative log4net config path resolves, and restores the original directory in finally on
 * every exit path. Exit codes are 1 for a missing or unknown command, 99 for an unhandled
 * exception, and otherwise the module's result.
 */
using log4net;

namespace Misaria.Norterel.FidoStandalone.Cli
{
    static class Program
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Program));

        static int Main(string[] args)
        {
            string cwd = System.IO.Directory.GetCurrentDirectory();
            // This must run before Configure below, because the config path is relative.
            System.IO.Directory.SetCurrentDirectory(
                System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetEntryAssembly().Location));

            try
            {
                log4net.Config.XmlConfigurator.Configure(
                    new System.IO.FileInfo(@"Conf\Log4net.Config.xml"));

                logger.Info(string.Format("Start. (ver.{0})",
                    System.Reflection.Assembly.GetEntryAssembly().GetName().Version));

                if (args == null || args.Length < 1)
                {
                    System.Console.Error.WriteLine("Usage: FidoStandaloneCliTool.exe <command>");
                    System.Console.Error.WriteLine("  kill_app       - Kill FidoStandaloneAdministrateTool.exe");
                    System.Console.Error.WriteLine("  reset_all_data - Delete ProgramData settings (keeps logs)");
                    return 1;
                }

                // Lowercasing makes commands case-insensitive, so "KILL_APP" runs kill_app. A null
                // first element yields null and falls to default.
                switch (args[0]?.ToLower())
                {
                    case "kill_app":
                        return new Modules.KillAppModule().Execute(args, System.Console.Out, System.Console.Error);
                    case "reset_all_data":
                        return new Modules.ResetAllDataModule().Execute(args, System.Console.Out, System.Console.Error);
                    default:
                        System.Console.Error.WriteLine("Unknown command: " + args[0]);
                        return 1;
                }
            }
            catch (System.Exception ex)
            {
                logger.Warn("FidoStandaloneCliTool failed.", ex);
                System.Console.Error.WriteLine("FidoStandaloneCliTool failed.");
                return 99;
            }
            finally
            {
                // This runs after the return value is computed, so "Finish." is logged for every
                // outcome, including usage errors and failures.
                System.IO.Directory.SetCurrentDirectory(cwd);
                logger.Info("Finish.");
            }
        }
    }
}
