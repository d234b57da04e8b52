/*
 * Writes request log entries to JSON array files in one folder. Each file covers one hour, one
 * week or one day, depending on the configured frequency. Add holds a lock around WriteToFile. For
 * each entry, WriteToFile reads the whole current file, appends the entry and rewrites the file.
 * The path and frequency come from the CredSettings section once, when LogManager is first used.
 * Any error while writing drops that entry silently.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System.Net;

namespace DelineaCredentialCache
{
    public class Log
    {
        public Uri? RequestURI { get; set; }
        public string? Action { get; set; }
        public string? User { get; set; }
        public DateTime DateTime { get; set; }
        public HttpStatusCode ResponseStatus { get; set; }
        public string? Message { get; set; }
        public string? Origin { get; set; }
    }

    public static class LogManager
    {
        /// <summary>
        /// These are read once, during static initialization. If Program.configuration is null at
        /// that point, both stay null for the life of the process and the defaults below apply.
        /// </summary>
        private static string? _logPath = Program.configuration?.GetSection("CredSettings")["LOG_PATH"];
        private static string? _logFrequency = Program.configuration?.GetSection("CredSettings")["LOG_FREQUENCY"];

        public static string LogFolder {
            get
            {
                // An empty path falls back to "Log/" under the app domain's ContentRootPath. If
                // that value is null, Combine gets "" and the result is the relative path "Log/".
                return string.IsNullOrEmpty(_logPath) ? Path.Combine(Convert.ToString(AppDomain.CurrentDomain.GetData("ContentRootPath")) ?? "", "Log/") : _logPath;
            } 
        }

        private static readonly object _fileLock = new object();

        public static void Add(Log log)
        {
            // Each entry rewrites the whole file, so concurrent requests take turns.
            lock (_fileLock)
            {
                WriteToFile(log);
            }
        }

        /// <summary>
        /// This method is public, so a caller that skips Add also skips the file lock.
        /// </summary>
        public static void WriteToFile(Log log)
        {
            try
            {
                var logFilename = string.Empty;
                // A missing setting means Hourly. Enum.Parse is case-sensitive, so an unknown name
                // throws, and the catch below discards the entry.
                var logFrequency = (LogFrequency)Enum.Parse(typeof(LogFrequency), _logFrequency ?? LogFrequency.Hourly.ToString());

                switch (logFrequency)
                {
                    case LogFrequency.Hourly:
                        logFilename = DateTime.Now.ToString("yyyyMMddHH");
                        break;
                    case LogFrequency.Weekly:
                        var calendar = System.Globalization.CultureInfo.CurrentCulture.Calendar;
                        // The week number is not zero-padded. Week 3 appends "3" and week 12
                        // appends "12", so file names for different years can differ in length.
                        int weekOfYear = calendar.GetWeekOfYear(DateTime.Now, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                        logFilename = DateTime.Now.Year.ToString() + weekOfYear.ToString();
                        break;
                    // Any other LogFrequency value gets one file per local day, named yyyyMMdd.
                    default:
                        logFilename = DateTime.Now.ToString("yyyyMMdd");
                        break;
                }

                var logFolder = LogFolder;
                var filepath = Path.Combine(logFolder, logFilename + ".log");

                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }

                var logs = new List<Log>();

                if (File.Exists(filepath))
                {
                    var fileContent = File.ReadAllText(filepath);
                    // Empty or "null" content deserializes to null, and the null check below then
                    // skips the write. Malformed JSON throws, and the entry is dropped.
                    logs = JsonConvert.DeserializeObject<List<Log>>(fileContent);
                }

                if (logs != null)
                {
                    logs.Add(log);
                    // JToken.ToString produces indented JSON, so each file holds one
                    // pretty-printed array.
                    var strContents = Convert.ToString(Newtonsoft.Json.Linq.JToken.FromObject(logs));

                    if (!string.IsNullOrEmpty(strContents))
                    {
                        File.WriteAllText(filepath, strContents);
                    }
                }
            }
            catch (Exception) 
            {
                
            }
        }
    }
}
