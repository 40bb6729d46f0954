/*
 * Writes progress as a JSON file named after ProgressName under OutputRootPath. Each write opens
 * the file with FileMode.Create, so the file only ever holds the latest record. Every writer
 * starts its record with a timestamp and the current Operation and SubOperation, then adds its own
 * fields, so callers set SubOperation before writing. All writers except the JObject overload also
 * echo the record to the debug output. Handlers that share one tracker therefore overwrite each
 * other's records in call order.
 */
using Newtonsoft.Json.Linq;
using System.Text;

namespace SharedUtilities
{
    public class ProgressTracker
    {
        // Constructors
        public ProgressTracker(string progressName, string outputPath)
        {
            ProgressName = progressName;
            OutputRootPath = outputPath;
        }


        // Properties
        public string OutputRootPath { get; set; }
        public string ProgressName { get; set; }
        public string Operation { get; set; }
        public string SubOperation { get; set; }


        // Methods
        public void UpdateProgress(Dictionary<string, object> updateDict)
        {
            // An empty name or root path turns the call into a no-op rather than an error, as does
            // an empty update.
            if (string.IsNullOrEmpty(ProgressName)) return;
            if (string.IsNullOrEmpty(OutputRootPath)) return;
            if (updateDict == null || updateDict.Count == 0) return;
            // The timestamp uses day/month/year order with hundredths of a second after the last
            // colon.
            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
            };

            foreach (var pair in updateDict)
            {
                // Caller keys that match the three header fields are dropped, so a caller cannot
                // replace Timestamp, Operation or SubOperation.
                if (jo.ContainsKey(pair.Key)) continue;
                jo.Add(new JProperty(pair.Key, pair.Value));
            }

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");

            // FileShare.Read lets another process read the file while it is written. If that
            // process holds the file without sharing write access, this open throws to the caller.
            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }

            System.Diagnostics.Debug.WriteLine($"{ProgressName} => \n {jo.ToString()}");
        }

        /// <summary>
        /// Does the same as the dictionary overload but takes an existing JObject, and it writes no
        /// debug trace.
        /// </summary>
        public void UpdateProgress(JObject updateJO)
        {
            if (string.IsNullOrEmpty(ProgressName)) return;
            if (string.IsNullOrEmpty(OutputRootPath)) return;
            if (updateJO == null || updateJO.Count == 0) return;

            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
            };

            foreach (var pair in updateJO)
            {
                if (jo.ContainsKey(pair.Key)) continue;
                jo.Add(new JProperty(pair.Key, pair.Value));
            }

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");

            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }
        }

        /// <summary>
        /// Writes a single key/value next to the header fields. Handlers use it with the key
        /// "Error", which replaces whatever detailed record was there before.
        /// </summary>
        public void UpdateProgress(string key, object value)
        {
            if (string.IsNullOrEmpty(ProgressName)) return;
            if (string.IsNullOrEmpty(OutputRootPath)) return;
            if (string.IsNullOrEmpty(key)) return;

            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
                new JProperty(key, value)
            };

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");

            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }

            System.Diagnostics.Debug.WriteLine($"{ProgressName} => \n {jo.ToString()}");
        }

        /// <summary>
        /// Writes only the header fields, which can mark a change of Operation or SubOperation
        /// without any data.
        /// </summary>
        public void UpdateProgress()
        {
            if (string.IsNullOrEmpty(ProgressName)) return;
            if (string.IsNullOrEmpty(OutputRootPath)) return;

            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
            };

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");


            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }

            System.Diagnostics.Debug.WriteLine($"{ProgressName} => \n {jo.ToString()}");
        }

        /// <summary>
        /// Each value counts for a quarter of the total. Example: {A: 100, B: 50, C: 0} drops C and
        /// gives 25 + 12.5 = 37.5, and four parts at 100 give 100. Zero or negative values are
        /// filtered out. If every value is 0 the method returns before writing anything.
        /// </summary>
        public void UpdateProgressPercentage(Dictionary<string, double> subProcessesProgressDict)
        {
            if (subProcessesProgressDict == null || subProcessesProgressDict.Count == 0) return;
            if (subProcessesProgressDict.Values.All(x => x == 0.0)) return;

            // Filter out no-data values 
            var dataOnlyDict = subProcessesProgressDict.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value);

            // Update summary - total 25% increase from a total of 4 sub-process
            var progress = dataOnlyDict.Sum(x => (x.Value * 0.25));

            System.Diagnostics.Debug.WriteLine("Update with " + string.Join(", ", dataOnlyDict));

            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
                new JProperty("PercentageComplete", progress)
            };

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");


            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }

            System.Diagnostics.Debug.WriteLine($"{ProgressName} => \n {jo.ToString()}");
        }
        /// <summary>
        /// Writes the given value unchanged as PercentageComplete; it does no range check and no
        /// filtering.
        /// </summary>
        public void UpdateProgressPercentage(double exactValue)
        {
            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
                new JProperty("PercentageComplete", exactValue)
            };

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");


            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }

            System.Diagnostics.Debug.WriteLine($"{ProgressName} => \n {jo.ToString()}");
        }

        /// <summary>
        /// Writes an Error record and always returns false, so a caller can return its result
        /// directly from a failing path.
        /// </summary>
        public bool LogError(string error)
        {
            var jo = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("Operation", Operation),
                new JProperty("SubOperation", SubOperation),
                new JProperty("Error", error),
            };

            var outputPath = Path.Combine(OutputRootPath, $"{ProgressName}.json");

            using (var aStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var aStreamWriter = new StreamWriter(aStream, Encoding.UTF8))
            {
                aStreamWriter.Write(jo.ToString());
            }

            System.Diagnostics.Debug.WriteLine($"{ProgressName} => \n {jo.ToString()}");

            return false;
        }
    
    }

}
