/*
 * Checks that TryRestartAppleMobileDeviceService runs net stop and then net start for the service.
 * It puts a script named net first on PATH and reads back the lines the script logs to the file
 * named by NET_LOG.
 */
using Xunit;

namespace SharedUtilities.Tests
{
    public class UtilitiesTests : TempFolderTests
    {
        [Fact]
        public void TryRestartAppleMobileDeviceServiceStopsThenStartsTheService()
        {
            // Put the stand-in for Windows' `net` (stubs/ at the project root) first on PATH
            var rootPath = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(rootPath, "stubs", "net"))) rootPath = Path.GetDirectoryName(rootPath)!;
            var netLogPath = Path.Combine(TempPath, "net.log");
            // PATH and NET_LOG are set for the whole process, so the net call made by Utilities
            // finds the script in stubs first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(rootPath, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NET_LOG", netLogPath);

            Utilities.TryRestartAppleMobileDeviceService();

            Assert.Equal(new[] { "stop Apple Mobile Device Service", "start Apple Mobile Device Service" }, File.ReadAllLines(netLogPath));
        }
    }
}
