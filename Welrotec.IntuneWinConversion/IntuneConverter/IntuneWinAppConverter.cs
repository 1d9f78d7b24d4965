/*
 * Builds an .intunewin package from a setup file by running IntuneWinAppUtil.exe from this
 * assembly's folder. The tool reads the setup file's own directory and writes to an Output
 * subfolder inside it. RunConversionProcess polls the tool and returns its exit code, or kills it
 * and returns the timeout code. ConvertPackage treats any nonzero code as failure and wraps every
 * error in one exception. RenameSpsIntuneFile can then rename the resulting package in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Welrotec.IntuneWinConversion.IntuneConverter
{
    public class IntuneWinAppConverter
    {
        public string ConvertPackage(string primaryFile)
        {
            try
            {
                string sourceFilePath = Path.GetDirectoryName(primaryFile);
                //Folder where generated package will be saved
                var outputFolder = Path.Combine(sourceFilePath, "Output");

                // Each path is wrapped in double quotes so that paths containing spaces reach the
                // tool as single arguments.
                string arguments = "-c \"" + sourceFilePath + "\"" + " -s \"" + primaryFile + "\"" + " -o \"" + outputFolder + "\"" + " -q";

                // With 20-second polls and a 1,000,000 ms limit, the timeout is reached at the
                // 51st check, when 1,020,000 ms have passed.
                int returnCode = RunConversionProcess(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"IntuneWinAppUtil.exe"), 1000000, "", arguments);

                if (returnCode != 0)
                {
                    throw new ArgumentException("Failed to convert to intunewin. Return Code: " + returnCode);
                }

                // The path is computed, not checked on disk: C:\pkg\setup.exe gives
                // C:\pkg\Output\setup.intunewin.
                return Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(primaryFile) + ".intunewin");
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, including the nonzero-code message from above;
                // the inner exception and its stack trace are dropped.
                throw new Exception("Failed to Convert to Intune Win Package. " + ex.Message);
            }
        }

        /// <summary>
        /// Run the process for the IntuneWinAppUtil.exe
        /// </summary>
        /// <param name="sExe"></param>
        /// <param name="nWait"></param>
        /// <param name="workingDirectory"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public static int RunConversionProcess(string sExe, int nWait, string workingDirectory = "", string arguments = "")
        {
            var startInfo = new ProcessStartInfo { CreateNoWindow = false, FileName = sExe, WindowStyle = ProcessWindowStyle.Hidden, Arguments = arguments };

            // An empty string keeps the default working directory.
            startInfo.WorkingDirectory = workingDirectory.Length > 0 ? workingDirectory : startInfo.WorkingDirectory;

            try
            {
                using var exeProcess = Process.Start(startInfo);

                int currTime = 0;
                int delay = 20000;
                bool isTimedOut = false;

                while (!isTimedOut)
                {
                    // The sleep comes before the first check, so even a tool that exits at once
                    // takes at least 20 seconds.
                    Thread.Sleep(delay);
                    currTime = currTime + delay;

                    //The process has exited before the timeout period expires.
                    if (exeProcess.HasExited)
                    {
                        return exeProcess.ExitCode;
                    }

                    //The timeout period expires before the process exits. break from loop.
                    if (currTime > nWait)
                    {
                        isTimedOut = true;
                    }
                }

                //kill the process due to timeout and return the timeout code
                exeProcess.Kill();
                // This code is nonzero, so ConvertPackage reports a timeout as a failed
                // conversion.
                return Constants.OPERATION_TIMEOUT_PERIOD_EXPIRED_CODE;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Renames the Package using the given file name
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="fileNameTobeRenamed"></param>
        /// <returns></returns>
        public string RenameSpsIntuneFile(string sourceFile, string fileNameTobeRenamed)
        {

            // A null or empty name returns an empty string and leaves the file untouched.
            if (string.IsNullOrEmpty(fileNameTobeRenamed))
            {
                return string.Empty;
            }
            var fileToBeRenamed = new FileInfo(sourceFile);
            if (fileToBeRenamed.Exists)
            {
                try
                {
                    // The source extension is kept, so app.intunewin renamed to MyApp becomes
                    // MyApp.intunewin in the same folder.
                    var newName = fileNameTobeRenamed + Path.GetExtension(sourceFile);
                    var renamedFile = Path.Combine(Path.GetDirectoryName(sourceFile), newName);
                    // This throws if a file with the new name already exists.
                    fileToBeRenamed.MoveTo(renamedFile);
                    return renamedFile;
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to rename Package. " + ex.Message);
                }
            }
            // A missing source file also returns an empty string, the same result as an empty
            // name.
            return string.Empty;
        }
    }
}
