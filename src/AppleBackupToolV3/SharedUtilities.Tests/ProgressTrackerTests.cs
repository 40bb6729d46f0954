/*
 * Checks ProgressTracker by reading back the JSON file it writes. The file name comes from the
 * tracker's name, and update dictionaries cannot replace the Timestamp, Operation or SubOperation
 * keys. Percentages are worked out from sub-process values, and LogError records an error.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace SharedUtilities.Tests
{
    public class ProgressTrackerTests : TempFolderTests
    {
        [Fact]
        public void UpdateProgressWritesTheFileNamedAfterTheProgress()
        {
            // Named Backup rather than Progress, so the base class's ReadProgress would look for
            // the wrong file and the file is read here by hand.
            var progressTracker = new ProgressTracker("Backup", TempPath) { Operation = "Archive" };

            progressTracker.UpdateProgress("Status", "Started");

            var progress = JObject.Parse(File.ReadAllText(Path.Combine(TempPath, "Backup.json")));
            Assert.Equal("Archive", (string?)progress["Operation"]);
            Assert.Equal("Started", (string?)progress["Status"]);
        }

        [Fact]
        public void UpdateKeysCannotReplaceTimestampOperationOrSubOperation()
        {
            ProgressTracker.Operation = "Archive";
            ProgressTracker.SubOperation = "FileCopy";
            var updateDict = new Dictionary<string, object>
            {
                { "Timestamp", "never" },
                { "Operation", "other" },
                { "SubOperation", "other" },
                { "Status", "Complete" }
            };

            // The same keys go in once as a Dictionary and once as a JObject, so both overloads
            // have to protect the three reserved keys.
            ProgressTracker.UpdateProgress(updateDict);
            var fromDict = ReadProgress();
            ProgressTracker.UpdateProgress(JObject.FromObject(updateDict));
            var fromJObject = ReadProgress();

            foreach (var progress in new[] { fromDict, fromJObject })
            {
                // The tracker sets Timestamp itself, so the only check is that it differs from the
                // supplied "never".
                Assert.NotEqual("never", (string?)progress["Timestamp"]);
                Assert.Equal("Archive", (string?)progress["Operation"]);
                Assert.Equal("FileCopy", (string?)progress["SubOperation"]);
                Assert.Equal("Complete", (string?)progress["Status"]);
            }
        }

        [Fact]
        public void UpdateProgressPercentageCountsEachNonZeroSubProcessAtAQuarter()
        {
            ProgressTracker.UpdateProgressPercentage(new Dictionary<string, double> { { "Copy", 0 }, { "Zip", 0 } });
            // With every value at zero, nothing is written, not even the file.
            Assert.False(File.Exists(Path.Combine(TempPath, "Progress.json")));

            ProgressTracker.UpdateProgressPercentage(new Dictionary<string, double> { { "Copy", 100 }, { "Zip", 40 }, { "Archive", 0 }, { "Verify", -20 } });
            // 35 is a quarter of 100 plus a quarter of 40 (25 + 10); the 0 and -20 entries add
            // nothing.
            Assert.Equal(35, (double)ReadProgress()["PercentageComplete"]!);

            // A plain number is stored as given, with no weighting.
            ProgressTracker.UpdateProgressPercentage(80.5);
            Assert.Equal(80.5, (double)ReadProgress()["PercentageComplete"]!);
        }

        [Fact]
        public void LogErrorWritesTheErrorAndReturnsFalse()
        {
            Assert.False(ProgressTracker.LogError("Device not found"));

            Assert.Equal("Device not found", (string?)ReadProgress()["Error"]);
        }
    }
}
