/*
 * Finds the companion administration and setup executables and the credential provider folder by
 * trying candidate paths in order. Each candidate is resolved against the location of this
 * assembly, so relative entries point at sibling install folders or at a build output tree, while
 * the last entry is an absolute path under Program Files. The first candidate that exists is
 * returned, and null means none did. The candidate arrays are fixed once by the static constructor
 * and are checked again on every property read.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace Misaria.Norterel.Standalone.Common.Environment
{
    public static class ExeFilePathResolver
    {

        /// <summary>
        /// 管理ツールの相対パス
        /// </summary>
        private static readonly string ProgramFilesBasePath;
        private static readonly string[] AdministratorToolPathCandidateAry;
        private static readonly string[] SetupToolPathCandidateAry;
        private static readonly string[] CpDirPathCandidateAry;
        private static readonly ILog logger;
        /// <summary>
        /// Checked again on every read, so a tool added later is found on the next read; null when
        /// no candidate exists.
        /// </summary>
        public static String AdministratorToolPath
        {
            get
            {
                return GetExistPath(AdministratorToolPathCandidateAry);
            }
        }
        public static String SetupToolPath
        {
            get
            {
                return GetExistPath(SetupToolPathCandidateAry);
            }
        }

        public static String CredentialProviderDirPath
        {
            get
            {
                return GetExistDirPath(CpDirPathCandidateAry);
            }
        }

        static ExeFilePathResolver()
        {
            // Uses the Program Files folder that matches the bitness of the current process; for
            // example, a 32-bit process on 64-bit Windows gets the x86 folder.
            ProgramFilesBasePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\" + @"NorteRel\Standalone\";
            // Order matters: a sibling install folder is tried before a Release build output,
            // which is tried before the Program Files location.
            AdministratorToolPathCandidateAry = new string[] {
                @"..\StandaloneAdministrateTool\StandaloneAdministrateTool.exe",
                @"..\..\..\StandaloneAdministrateTool\bin\Release\StandaloneAdministrateTool.exe",
                ProgramFilesBasePath + @"StandaloneAdministrateTool\StandaloneAdministrateTool.exe"
            };
            SetupToolPathCandidateAry = new string[] {
                @"..\StandaloneSetupTool\StandaloneSetupTool.exe",
                @"..\..\..\StandaloneSetupTool\bin\Release\StandaloneSetupTool.exe",
                ProgramFilesBasePath + @"StandaloneSetupTool\StandaloneSetupTool.exe"
            };
            CpDirPathCandidateAry = new string[] {
                @"..\StandaloneCredentialProvider\",
                @"..\..\..\StandaloneCredentialProvider\bin\Release\",
                ProgramFilesBasePath + @"StandaloneCredentialProvider\"
            };
            logger = LogManager.GetLogger("ExeFilePathResolver");

        }
        private static String GetExistPath(string[] candidateAry)
        {
            if (candidateAry == null)
            {
                return null;
            }
            // CodeBase is a file URI of this assembly. Relative candidates resolve against the
            // folder that contains it, while an absolute candidate replaces the base entirely.
            var cb = Assembly.GetExecutingAssembly().GetName().CodeBase;
            logger.Debug("Assmbly base:" + cb);
            var baseUri = new Uri(cb);

            foreach (var targetRelativePath in candidateAry)
            {
                var target = new Uri(baseUri, targetRelativePath);
                logger.Debug("Target uri:" + target.AbsolutePath);

                // Only file URIs are checked; a candidate that resolves to any other scheme is
                // skipped.
                if (target.IsFile)
                {
                    // LocalPath turns the URI back into an unescaped Windows path that File.Exists
                    // can test.
                    string targetPath = target.LocalPath;
                    logger.Debug("target path:" + targetPath);

                    if (File.Exists(targetPath))
                    {
                        logger.Debug("is target.");
                        return targetPath;
                    }
                    else
                    {
                        logger.Debug("not exist.");
                    }
                }
                else
                {
                    logger.Debug("not file.");
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the same search as GetExistPath but tests for a directory; the returned path keeps
        /// the trailing separator of the matching candidate.
        /// </summary>
        private static String GetExistDirPath(string[] candidateAry)
        {
            if (candidateAry == null)
            {
                return null;
            }
            var cb = Assembly.GetExecutingAssembly().GetName().CodeBase;
            logger.Debug("Assmbly base:" + cb);
            var baseUri = new Uri(cb);

            foreach (var targetRelativePath in candidateAry)
            {
                var target = new Uri(baseUri, targetRelativePath);
                logger.Debug("Target uri:" + target.AbsolutePath);

                if (target.IsFile)
                {
                    string targetPath = target.LocalPath;
                    logger.Debug("target path:" + targetPath);

                    if (Directory.Exists(targetPath))
                    {
                        logger.Debug("is target.");
                        return targetPath;
                    }
                    else
                    {
                        logger.Debug("not exist.");
                    }
                }
                else
                {
                    logger.Debug("not file.");
                }
            }
            return null;
        }

    }
}
