/*
 * Runs external scripts as hidden child processes and reports their results. ExecuteScript
 * launches a ps1 file through PowerShell, a vbs file through cscript, or an inline PowerShell
 * command when the file is "-". It returns the captured output and passes error or timeout text
 * back through its ref parameter. ExecutePowershellXmlScript instead resolves a path with
 * GetScriptFile, builds a cmd.exe command line with GetArgs, optionally redirects output to a
 * file, and returns only error text. Both share GetScriptType and GetTimeout, and both kill the
 * process once it outlives the timeout, counted in seconds.
 */
namespace GalreTix.Script
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using GalreTix;

    class ScriptUtil
    {
        /// <summary>
        /// Set per instance and read only by GetArgs, which picks the PowerShell prefix from it;
        /// the static ExecuteScript does not use it.
        /// </summary>
        internal bool isPSV2;

        public ScriptUtil()
        {
            isPSV2 = false;
        }

        /// <summary>
        /// Yields "ps" when the suffix Util.GetStringAfterFromLast returns for "." equals ps1, and
        /// "vb" for vbs, both compared case-insensitively. Any other suffix, a null or empty name,
        /// or an exception gives an empty string.
        /// </summary>
        private static string GetScriptType(String scriptFile)
        {
            string scriptType = "";

            try
            {
                if (! string.IsNullOrEmpty(scriptFile))
                {
                    string extn = Util.GetStringAfterFromLast(scriptFile, ".");
                    if (! string.IsNullOrEmpty(extn))
                    {
                        if (String.Equals(extn, "ps1", StringComparison.OrdinalIgnoreCase))
                        {
                            scriptType = "ps";
                        }
                        else if (String.Equals(extn, "vbs", StringComparison.OrdinalIgnoreCase))
                        {
                            scriptType = "vb";
                        }
                    }
                    else
                    {
                        Global.log.PrintText("GetScriptType :: extn is null or empty!!!", Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("GetScriptType :: scriptFileName is null or empty!!!", Global.NORMAL_LEVEL);
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("GetScriptType :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return scriptType;
        }

        /// <summary>
        /// Timeout in seconds: Global.scriptTimeout unless timeoutStr parses to a positive integer.
        /// "30" gives 30, while "0", "-5" or an empty string keep the default. A non-numeric string
        /// throws inside the try and also keeps it.
        /// </summary>
        private static int GetTimeout(String timeoutStr)
        {
            int timeout = Global.scriptTimeout;

            try
            {
                if (! string.IsNullOrEmpty(timeoutStr))
                {
                    int tout = Convert.ToInt32(timeoutStr);
                    if (tout != 0 && tout > 0)
                    {
                        timeout = tout;
                    }
                }

                Global.log.PrintText("ExecuteScript :: timeout - " + timeout, Global.NORMAL_LEVEL);
            }
            catch(Exception e)
            {
                Global.log.PrintText("GetTimeout :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }

            return timeout;
        }

        /// <summary>
        /// Returns the collected standard output even when error is set. An empty scriptFile
        /// returns null and leaves error untouched; otherwise error ends up with standard error
        /// text, a timeout constant, an exception message, or an empty string.
        /// </summary>
        public static string ExecuteScript(String scriptFile, String cmdArgs, String timeoutStr, ref String error)
        {
            string output = String.Empty;
            Process p = new Process();
            bool isTimeout = false;

            try
            {
                if (String.IsNullOrEmpty(scriptFile))
                {
                    return null;
                }

                string scriptType = GetScriptType(scriptFile);
                int timeout = GetTimeout(timeoutStr);

                // A script file of "-" runs cmdArgs as an inline PowerShell command, quoted as a
                // single argument.
                if (scriptFile == "-")
                {
                    Global.log.PrintText("ExecuteScript :: Going to execute powershell command.....", Global.NORMAL_LEVEL);
                    p.StartInfo.FileName = "Powershell.exe";
                    p.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                }
                if (String.Equals(scriptType, "ps", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("ExecuteScript :: Going to execute powershell script.....", Global.NORMAL_LEVEL);
                    // The call operator with a single-quoted path lets a path containing spaces
                    // run; cmdArgs follow the path unquoted.
                    string args = "&'" + scriptFile + "'";

                    if (! string.IsNullOrEmpty(cmdArgs))
                    {
                        args = args + " " + cmdArgs;
                        Global.log.PrintText("ExecuteScript :: cmdArgs - " + args, Global.NORMAL_LEVEL);
                    }

                    p.StartInfo.FileName = "Powershell.exe";
                    p.StartInfo.Arguments = " -ExecutionPolicy RemoteSigned \"" + args + "\"";
                }
                else if (string.Equals(scriptType, "vb", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("ExecuteScript :: Going to execute vb script.....", Global.NORMAL_LEVEL);
                    string args = "\"" + scriptFile + "\"";
                    if (!string.IsNullOrEmpty(cmdArgs))
                    {
                        args = args + " " + cmdArgs;
                    }

                    Global.log.PrintText("Print :: args - " + args, Global.NORMAL_LEVEL);
                    p.StartInfo.FileName = "cscript";
                    // cscript's own //T: limit uses the same seconds value as the WaitForExit
                    // below, so either one can end the script.
                    p.StartInfo.Arguments = "//Nologo //T:" + timeout + " " + args;

                    Global.log.PrintText("ExecuteScript :: Arguments - " + p.StartInfo.Arguments, Global.NORMAL_LEVEL);
                }

                // If the type is neither ps nor vb and the file is not "-", FileName stays empty
                // and Start throws, which the catch reports through error.
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                // Output lines are appended with no separator between them; the final null Data at
                // end of stream adds nothing.
                p.OutputDataReceived += (sender, e) => {
                    output += e.Data;
                };
                p.Start();

                Global.log.PrintText("ExecuteScript :: script - " + scriptFile + " process id - " + p.Id, Global.NORMAL_LEVEL);

                p.BeginOutputReadLine();
                // Standard error is drained asynchronously while output arrives through events, so
                // neither redirected pipe can fill and block the child before WaitForExit returns.
                var errorRead = p.StandardError.ReadToEndAsync();

                // WaitForExit takes milliseconds, so a 30 second timeout waits 30000 ms before the
                // process is killed.
                if (! p.WaitForExit(timeout * 1000))
                {
                    Global.log.PrintText("ExecuteScript :: TimeOut Occurred for script:: " + scriptFile, Global.NORMAL_LEVEL);
                    p.Kill();
                    Global.log.PrintText("ExecuteScript :: TimeOut Occurred and process killed", Global.NORMAL_LEVEL);
                    isTimeout = true;
                }
                else
                {
                    p.WaitForExit(); // the asynchronous output handlers finish only then
                }

                 error = errorRead.Result;

                 // The checks run in order and the first match wins. Any standard error text is
                 // kept as error. Otherwise, a timeout marker in the output sets
                 // STD_SCRIPT_TIMEOUT_ERR, and STR_ERROR in the output is only logged. A kill with
                 // none of these sets STD_SCRIPT_TIMEOUT_ERR_1; for example, a killed script with
                 // empty stderr and clean output ends with that constant.
                 if (error.Length > 0)
                {
                    Global.log.PrintText("ExecuteScript :: error for " + scriptFile + " is " + error, Global.NORMAL_LEVEL);
                }
                else if (output.IndexOf(Constants.SCRIPT_TIMEOUT_1, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    output.IndexOf(Constants.SCRIPT_TIMEOUT_2, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Global.log.PrintText("ExecuteScript :: execution timeout for " + scriptFile + Environment.NewLine + "error - " + output, Global.NORMAL_LEVEL);
                    error = Constants.STD_SCRIPT_TIMEOUT_ERR;
                }
                else if (output.IndexOf(Constants.STR_ERROR, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Global.log.PrintText("ExecuteScript :: error in " + scriptFile + " error -> " + output, Global.NORMAL_LEVEL);
                }
                else if (isTimeout)
                {
                    error = Constants.STD_SCRIPT_TIMEOUT_ERR_1;
                }

                p.CancelOutputRead();

                // cleanup
                p.StandardError.Close();
                p.StandardError.Dispose();
            }
            catch (Exception e)
            {
                Global.log.PrintText("ExecuteScript :: " + e.ToString(), Global.NORMAL_LEVEL);
                error = e.Message;
            }
            finally
            {
                // Runs on every exit path, including the early null return and exceptions, so
                // Util.KillProcessTree and Close are called whatever happened above.
                Util.KillProcessTree(p, true);
                p.Close();
            }

            return output;
        }

        /// <summary>
        /// Joins a directory and file name by plain concatenation, so the directory must end with a
        /// separator. With no filePath, scripts default to the agent's Monitoring\conf\scripts
        /// folder and output files (isOpFile) to Global.scriptOutputDir; otherwise filePath is
        /// appended to Global.agentInstallDir. An empty fileName or an exception gives null.
        /// </summary>
        internal String GetScriptFile(String filePath, String fileName, bool isOpFile = false)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            try
            {
                string path = null;

                if (string.IsNullOrEmpty(filePath))
                {
                    if (!isOpFile)
                    {
                        path = Global.agentInstallDir + @"Monitoring\conf\scripts\";
                    }
                    else
                    {
                        path = Global.scriptOutputDir;
                    }
                }
                else
                {
                    // Users relative path should start with "/". For eg. for the path "Monitoring/conf/scripts", user should specify "/Monitoring/conf/scripts"
                    path = Global.agentInstallDir + filePath;
                }

                return path + fileName;
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetScriptFile :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }

            return null;
        }

        /// <summary>
        /// Builds the cmd.exe argument string. A PowerShell file runs through powershell.exe -File,
        /// or through the OS_CMD_AND_PS_PV2 prefix when isPSV2 is set. A VBScript uses
        /// OS_CMD_AND_VBS, the timeout and OS_NO_LOGO_SCRIPT before its path. Either path is closed
        /// with a double quote. Parameters follow after a space even for an unknown script type,
        /// and an empty script with no parameters gives an empty string, which the caller rejects.
        /// </summary>
        private String GetArgs(String scriptFile, String cmdParams, int timeout)
        {
            try
            {
                StringBuilder args = new StringBuilder();

                if (! string.IsNullOrEmpty(scriptFile))
                {
                    string scriptType = GetScriptType(scriptFile);
                    Global.log.PrintText("GetArgs :: Script type - " + scriptType, Global.NORMAL_LEVEL);

                    if (string.Equals(scriptType, "ps"))
                    {
                        Global.log.PrintText("GetArgs :: Powershell script....", Global.NORMAL_LEVEL);

                        if (! isPSV2)
                        {
                            args.Append("/C powershell.exe -NoLogo -File \"");
                        }
                        else
                        {
                            args.Append(Constants.OS_CMD_AND_PS_PV2);
                        }

                        args.Append(scriptFile);
                        args.Append(Constants.DOUBLE_QUOTES);
                    }
                    else if (string.Equals(scriptType, "vb"))
                    {
                        Global.log.PrintText("GetArgs :: vb script.....", Global.NORMAL_LEVEL);

                        args.Append(Constants.OS_CMD_AND_VBS);
                        args.Append(timeout);
                        args.Append(Constants.OS_NO_LOGO_SCRIPT);
                        args.Append(scriptFile);
                        args.Append(Constants.DOUBLE_QUOTES);
                    }
                }

                if (! string.IsNullOrEmpty(cmdParams))
                {
                    args.Append(Constants.WHITE_SPACE);
                    args.Append(cmdParams);
                }

                return args.ToString();
            }
            catch(Exception e)
            {
                Global.log.PrintText("GetArgs :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }

            return null;
        }

        /// <summary>
        /// Returns only error text. That is null when no command could be built, the standard error
        /// text (empty if there was none), STD_SCRIPT_TIMEOUT_ERR when the wait expires or the
        /// output contains SCRIPT_TIMEOUT_2, or an exception message. Standard output is read only
        /// for that timeout check.
        /// </summary>
        public String ExecutePowershellXmlScript(String scriptPath, String fileName, String cmdParams, String timeoutStr, bool createOutput, String opPath = null, String opFileName = null)
        {
            Process process = null;
            string error = null;

            try
            {
                string scriptFile = GetScriptFile(scriptPath, fileName);

                string opFilePath = null;
                int timeout = GetTimeout(timeoutStr);
                string cmdArgs = GetArgs(scriptFile, cmdParams, timeout);
                if (createOutput)
                {
                    opFilePath = GetScriptFile(opPath, opFileName, true);
                    if (! string.IsNullOrEmpty(opFilePath))
                    {
                        // An earlier output file is deleted first, so the file logged after the
                        // run holds only this run's output.
                        if (File.Exists(opFilePath))
                        {
                            File.Delete(opFilePath);
                        }

                        // Appends the redirect constant and the output path, closed with a double
                        // quote, so cmd.exe sends the script's output to that file.
                        cmdArgs = cmdArgs + Constants.STR_REDIRECT + opFilePath + Constants.DOUBLE_QUOTES;
                    }
                }

                Global.log.PrintText("ExecutePowershellXmlScript :: cmdargs - " + cmdArgs, Global.NORMAL_LEVEL);

                if (! string.IsNullOrEmpty(cmdArgs))
                {
                    process = new Process();
                    ProcessStartInfo psi = new ProcessStartInfo();
                    // cmd.exe is taken from the system directory and given the whole command line
                    // built by GetArgs.
                    psi.FileName = Environment.SystemDirectory + "\\" + "cmd.exe";
                    psi.Verb = "runas";
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.CreateNoWindow = true;
                    psi.RedirectStandardError = true;
                    psi.RedirectStandardOutput = true;
                    psi.UseShellExecute = false;

                    psi.Arguments = cmdArgs;
                    process.StartInfo = psi;
                    process.Start();

                    Global.log.PrintText("ExecutePowershellXmlScript :: process id - " + process.Id, Global.NORMAL_LEVEL);

                    // Both streams are read asynchronously before waiting, so a full pipe cannot
                    // stall the child. On timeout the whole process tree is killed, since the
                    // script runs under cmd.exe.
                    var errorRead = process.StandardError.ReadToEndAsync();
                    var outputRead = process.StandardOutput.ReadToEndAsync();
                    bool isTimeout = ! process.WaitForExit(timeout * 1000);
                    if (isTimeout)
                    {
                        Util.KillProcessTree(process, true);
                    }
                    string output = outputRead.Result;
                    error = errorRead.Result;

                    if (error.Length > 0)
                    {
                        Global.log.PrintText("ExecutePowershellXmlScript :: " + scriptFile + " :: error - " + error, Global.NORMAL_LEVEL);
                    }
                    // SCRIPT_TIMEOUT_2 is matched case-sensitively here, unlike the
                    // case-insensitive check in ExecuteScript.
                    if (isTimeout || output.Contains(Constants.SCRIPT_TIMEOUT_2))
                    {
                        Global.log.PrintText("ExecutePowershellXmlScript :: " + scriptFile + " timeout has happened!!!", Global.NORMAL_LEVEL);
                        error = Constants.STD_SCRIPT_TIMEOUT_ERR;
                    }

                    // cleanup
                    process.StandardOutput.Close();
                    process.StandardOutput.Dispose();
                    process.StandardError.Close();
                    process.StandardError.Dispose();
                    process.Close();
                    process.Dispose();

                    // The output file's content is only logged here, not returned.
                    if (! string.IsNullOrEmpty(opFilePath) && File.Exists(opFilePath))
                    {
                        Global.log.PrintText("ExecutePowershellXmlScript :: output file - " + opFilePath, Global.NORMAL_LEVEL);

                        Global.log.PrintText("ExecutePowershellXmlScript :: content - " + File.ReadAllText(opFilePath), Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("ExecutePowershellXmlScript :: Invalid cmdArgs!!!", Global.NORMAL_LEVEL);
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("ExecutePowershellXmlScript :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                error = e.Message;
            }

            return error;
        }
    }
}
