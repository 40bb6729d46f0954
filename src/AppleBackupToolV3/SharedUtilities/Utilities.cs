/*
 * Restarts the Windows service named Apple Mobile Device Service by running "net stop" and then
 * "net start" as hidden child processes. It waits for each process to exit before running the
 * next. The start runs whatever the stop's exit code was, for example when the service was not
 * already running. Any exception, such as net not being found, is swallowed, so callers get no
 * result either way.
 */
using System.Diagnostics;

namespace SharedUtilities
{
    public class Utilities
    {
        public static void TryRestartAppleMobileDeviceService()
        {
            var stopService = new ProcessStartInfo()
            {
                FileName = "net",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "stop \"Apple Mobile Device Service\""
            };
            var startService = new ProcessStartInfo()
            {
                FileName = "net",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "start \"Apple Mobile Device Service\""
            };

            try
            {
                // The stop has to finish before the start begins, because net cannot start a
                // service that is still stopping.
                using (var process = new Process() { StartInfo = stopService })
                {
                    process.Start();
                    process.WaitForExit();
                }
                using (var process = new Process() { StartInfo = startService })
                {
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch{ }
        }
    }
}
