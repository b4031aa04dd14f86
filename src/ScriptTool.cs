using System;
using System.Diagnostics;
using loggers;

namespace ZapyaService
{
    static class ScriptTool
    {
        /// <summary>
        /// Runs the program without a window and waits for it. Returns its exit code, or -1 when it
        /// cannot be started.
        /// </summary>
        public static int RunExe(string path, string args, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(path, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                using (Process p = Process.Start(info))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("RunExe " + path + ": " + er.Message);
                return -1;
            }
        }
    }
}
