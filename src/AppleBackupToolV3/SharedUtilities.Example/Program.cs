/*
 * Runs the backup steps in order from the command line: restart the device service, copy the
 * backup folder recursively into the output folder, zip that copy, then copy the zip into an
 * Archive subfolder with MD5 verification. All steps share one ProgressTracker, so after each step
 * PrintStep shows the progress file as that step left it.
 */
namespace SharedUtilities.Example
{
    public class Program
    {
        // Restarts the device service, then copies, zips and archives a backup folder as AppleBackupToolV3 does
        public static int Main(string[] args)
        {
            // Anything but exactly two arguments prints the usage and exits with code 1 before any
            // folder is created.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: SharedUtilities.Example <backup-folder> <output-folder>");
                return 1;
            }

            var backupPath = args[0];
            var outputPath = args[1];
            // The zip is built from this copy rather than from the source folder, and the archive
            // step copies that zip, so each step reads the previous step's output.
            var backupCopyPath = Path.Combine(outputPath, "Backup");
            var zipPath = Path.Combine(outputPath, "Backup.zip");
            // Created first so the output folder exists before the tracker and the steps write
            // into it.
            Directory.CreateDirectory(outputPath);
            var progressTracker = new ProgressTracker("Progress", outputPath);

            // Its result is not kept, so PrintStep gets null and prints only the step name.
            Utilities.TryRestartAppleMobileDeviceService();
            PrintStep("Restart Apple Mobile Device Service", null, outputPath);

            var copied = new CopyHandler(backupPath, backupCopyPath, true, false, progressTracker).TryCopyDirectory(true);
            PrintStep("Copy backup folder", copied, outputPath);

            var zipped = new ZipHandler().TryZipDirectory(backupCopyPath, zipPath, progressTracker);
            PrintStep("Zip backup folder", zipped, outputPath);

            var archived = new CopyHandler(zipPath, Path.Combine(outputPath, "Archive", "Backup.zip"), true, true, progressTracker).TryCopy();
            PrintStep("Archive zip with MD5 verification", archived, outputPath);
            return 0;
        }

        // Prints the step's name, its result when it has one, and the progress file
        private static void PrintStep(string step, bool? result, string outputPath)
        {
            Console.WriteLine(result == null ? step : $"{step}: {result}");
            var progressPath = Path.Combine(outputPath, "Progress.json");
            if (File.Exists(progressPath)) Console.WriteLine(File.ReadAllText(progressPath));
        }
    }
}
