/*
 * Appends timestamped lines to log.txt beside the executable and prunes lines older than 24 hours
 * on every write. It can also post an error report, tagged with the HwidProvider machine ID, to a
 * remote endpoint. File and network failures are swallowed, so logging never throws into its
 * callers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VeltaVo.Licensing;

namespace VeltaVo.Core
{
    public class LogManager
    {
        private static string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
        /// <summary>
        /// Error reports go to this base URL plus /api_log_error.php.
        /// </summary>
        private static string apiUrl = "https://printservice.example/DirectPrint";

        public static void Log(string message)
        {
            try
            {
                // Cleanup reads the whole file, and may rewrite it, before every append, so each
                // Log call costs a full file read.
                CleanupLogs();

                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(logPath, logLine);
            }
            catch { }
        }

        public static void LogError(string context, Exception ex, bool isImportant = false)
        {
            // The message embeds a newline, so the stack trace lands on lines with no leading
            // timestamp.
            Log($"ERROR in {context}: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
            if (isImportant)
            {
                // The Task is discarded, so reporting never delays the caller, and its failures
                // are swallowed inside.
                _ = ReportErrorToAdmin(context, ex.Message, ex.StackTrace);
            }
        }

        private static void CleanupLogs()
        {
            try
            {
                if (!File.Exists(logPath)) return;

                var lines = File.ReadAllLines(logPath).ToList();
                DateTime now = DateTime.Now;
                var keepLines = new System.Collections.Generic.List<string>();
                bool keepEntry = true;

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    
                    // Format is [yyyy-MM-dd HH:mm:ss] message
                    if (line.StartsWith("[") && line.Length > 20)
                    {
                        // The timestamp fills positions 1 to 19 inside the brackets. Lines of 20
                        // characters or fewer, lines not starting with "[", and lines whose date
                        // fails to parse belong to the entry above them, such as a stack trace,
                        // and are kept or dropped with it.
                        try
                        {
                            string dateStr = line.Substring(1, 19);
                            DateTime lineTime = DateTime.ParseExact(dateStr, "yyyy-MM-dd HH:mm:ss", null);
                            // Both times are local. An entry logged 23 hours ago stays, and one
                            // logged 25 hours ago is dropped.
                            keepEntry = (now - lineTime).TotalHours < 24;
                            if (keepEntry)
                            {
                                keepLines.Add(line);
                            }
                        }
                        catch { if (keepEntry) keepLines.Add(line); }
                    }
                    else if (keepEntry)
                    {
                        keepLines.Add(line);
                    }
                }

                // The file is rewritten only when at least one line was dropped.
                if (keepLines.Count < lines.Count)
                {
                    File.WriteAllLines(logPath, keepLines);
                }
            }
            catch { }
        }

        private static async Task ReportErrorToAdmin(string context, string message, string stackTrace)
        {
            try
            {
                string hwid = HwidProvider.GetHWID();
                using (HttpClient client = new HttpClient())
                {
                    // Caps how long a single report can wait on the network at five seconds.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var json = JsonConvert.SerializeObject(new
                    {
                        hwid = hwid,
                        error_type = context,
                        message = message,
                        details = stackTrace
                    });
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    await client.PostAsync(apiUrl + "/api_log_error.php", content);
                }
            }
            catch { }
        }
    }
}
