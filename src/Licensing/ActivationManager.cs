/*
 * Keeps the licence and print-count record in the static CurrentInfo, stored as JSON in
 * Data\activation.dat beside the executable. LoadLocal must run first. It restores the file and
 * checks a SHA-256 checksum over selected fields. If the file is missing, unreadable or fails the
 * check, it falls back to InitializeFree, which writes a fresh free record. SaveLocal recomputes
 * the checksum on every write, so changed counters pass the next LoadLocal. ActivateOffline
 * upgrades the record when a key matches the hardware ID, while Activate and SyncWithServer post
 * to the server and replace or merge the record from its JSON reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VeltaVo.Core;

namespace VeltaVo.Licensing
{
    /// <summary>
    /// The property names match the JSON keys used both in the local file and in server replies, so
    /// renaming one changes both formats; the initializers below apply whenever a JSON document
    /// omits that key.
    /// </summary>
    public class ActivationInfo
    {
        public string status { get; set; }
        public string subscription_type { get; set; }
        public int local_prints_used { get; set; }
        public int cloud_prints_used { get; set; }
        public bool is_pro_local { get; set; }
        public string device_id { get; set; }
        public string license_key { get; set; }
        public string external_url_token { get; set; }
        public string external_url { get; set; }
        public string telegram_chat_id { get; set; }
        public string signal_bot_token { get; set; }
        public string monitor_bot_token { get; set; }
        public string monitor_channel_id { get; set; }
        public bool cloud_printing_enabled { get; set; }
        public DateTime? cloud_unlimited_until { get; set; }
        public DateTime last_sync_date { get; set; } = DateTime.Now;
        public int last_reset_month { get; set; } = DateTime.Now.Month;
        public int max_local_prints { get; set; } = 100;
        public int max_cloud_prints { get; set; } = 25;
        /// <summary>
        /// Filled only from sync replies, where SyncWithServer compares it with last_reset_month; 0
        /// means the reply carried no month.
        /// </summary>
        public int server_month { get; set; }
        public int server_year { get; set; }
        public string checksum { get; set; }
    }

    public class ActivationManager
    {
        /// <summary>
        /// Shared by all callers in the process; null until LoadLocal, InitializeFree or a
        /// successful Activate assigns it.
        /// </summary>
        public static ActivationInfo CurrentInfo { get; private set; }
        private static string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "activation.dat");

        /// <summary>
        /// Joins device_id, local_prints_used, max_local_prints, subscription_type and
        /// last_reset_month with '|' and a fixed suffix, so a hand edit to any of these makes
        /// LoadLocal reject the file; other fields, such as cloud_prints_used or status, are not
        /// part of the hash. Null info gives an empty string.
        /// </summary>
        private static string CalculateChecksum(ActivationInfo info)
        {
            if (info == null) return "";
            // Secret Salt for local tamper protection
            string data = $"{info.device_id}|{info.local_prints_used}|{info.max_local_prints}|{info.subscription_type}|{info.last_reset_month}|CHECKSUM_SALT_PLACEHOLDER";
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(bytes);
            }
        }

        public static void LoadLocal()
        {
            if (File.Exists(dataPath))
            {
                // Unreadable files and invalid JSON reach the catch and are replaced by a free
                // record, so CurrentInfo is set on every path through this method.
                try
                {
                    string json = File.ReadAllText(dataPath);
                    // A file holding only the JSON literal null gives a null obj; reading
                    // obj.checksum then throws, and the catch resets to free.
                    var obj = JsonConvert.DeserializeObject<ActivationInfo>(json);
                    
                    // Verify Integrity
                    string expectedChecksum = CalculateChecksum(obj);
                    if (obj.checksum != expectedChecksum)
                    {
                        LogManager.Log("TAMPER DETECTED: Local print counts modified manually.");
                        LogManager.LogError("SECURITY_TAMPER", new Exception("Local activation file modified manually"), true);
                        InitializeFree(); // Reset to fresh free state on tamper
                        return;
                    }

                    CurrentInfo = obj;
                }
                catch { InitializeFree(); }
            }
            else
            {
                InitializeFree();
            }
        }
 
         /// <summary>
         /// Builds the first-run free record with 300 local prints, 0 cloud prints, cloud printing
         /// off and an empty device_id, which a later sync fills in. It then saves the record,
         /// overwriting any existing file.
         /// </summary>
         private static void InitializeFree()
         {
             LogManager.Log("Initializing first-run free local activation.");
             CurrentInfo = new ActivationInfo
             {
                 status = "unregistered",
                 subscription_type = "free",
                 max_local_prints = 300,
                 max_cloud_prints = 0,
                 device_id = "", // Real ID fetched on demand
                 last_sync_date = DateTime.Now,
                 last_reset_month = DateTime.Now.Month,
                 cloud_printing_enabled = false
             };
             CurrentInfo.checksum = CalculateChecksum(CurrentInfo);
             SaveLocal();
         }

        /// <summary>
        /// Creates the Data folder on first use and replaces the whole file. Every error, such as a
        /// locked file or denied access, is swallowed, so only the in-memory record changes.
        /// </summary>
        public static void SaveLocal()
        {
            try
            {
                if (CurrentInfo != null) CurrentInfo.checksum = CalculateChecksum(CurrentInfo);
                Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
                string json = JsonConvert.SerializeObject(CurrentInfo);
                File.WriteAllText(dataPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Runs without network access. CurrentInfo must already be set, because it is changed with
        /// no null check. On a match it sets the basic plan, a local limit of 999999 and active
        /// status, then saves; on a mismatch the record is left untouched.
        /// </summary>
        public static async Task<ActivationResult> ActivateOffline(string key)
        {
            string hwid = HwidProvider.GetHWID();
            
            if (ValidateOfflineKey(hwid, key))
            {
                CurrentInfo.subscription_type = "basic";
                CurrentInfo.license_key = key.Replace("-", "").Trim(); // Store normalized key
                CurrentInfo.max_local_prints = 999999; // Unlimited local
                CurrentInfo.status = "active"; // CRITICAL
                SaveLocal();
                return new ActivationResult { status = "success", message = "Offline activation successful!" };
            }
            return new ActivationResult { status = "failed", message = "Invalid activation key for this device." };
        }

        /// <summary>
        /// The sum of the hardware ID's character codes is multiplied and XORed into a seed. The
        /// first eight or fewer characters, read as hexadecimal, are added, and the total is taken
        /// modulo 100000000. Dashes and outer spaces in the input are ignored, so "0000-1234" and
        /// "00001234" both match an expected value of 1234.
        /// </summary>
        private static bool ValidateOfflineKey(string hwid, string inputKey)
        {
            if (string.IsNullOrEmpty(inputKey)) return false;
            
            // 1. Calculate Seed from HWID
            long hwidSum = 0;
            foreach (char c in hwid) hwidSum += (int)c;
            
            long fixedMultiplier = 1337;
            long salt = 6995166;
            long seed = (hwidSum * fixedMultiplier) ^ salt;
            
            // 2. Calculate Expected Key
            string prefix = hwid.Substring(0, Math.Min(8, hwid.Length));
            long prefixValue = 0;
            // A prefix that is empty or not hexadecimal leaves prefixValue at 0 rather than
            // failing validation.
            try { prefixValue = Convert.ToInt64(prefix, 16); } catch { }
            
            // Every term is non-negative, so the value lies in 0..99999999; "D8" pads with leading
            // zeros, so 1234 becomes "00001234".
            long expectedLong = (seed + prefixValue) % 100000000; // 8 Digits key
            string expectedKey = expectedLong.ToString("D8"); 
            
            // 3. Match
            string cleanInput = inputKey.Replace("-", "").Trim();
            return cleanInput == expectedKey;
        }

        /// <summary>
        /// Posts the key and hardware ID to api_activate.php and returns the server's status and
        /// message. On "success" the same reply text is also read as an ActivationInfo, becomes
        /// CurrentInfo and is written to the data file as received. Network errors, or a reply that
        /// is not a JSON object (which makes result null), end in the catch with status "error".
        /// </summary>
        public static async Task<ActivationResult> Activate(string key, string apiUrl)
        {
            string hwid = HwidProvider.GetHWID();
            using (var client = new HttpClient())
            {
                try 
                {
                    var payload = new { license_key = key, hwid = hwid };
                    var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                    var resp = await client.PostAsync($"{apiUrl}/api_activate.php", content);
                    var respText = await resp.Content.ReadAsStringAsync();
                    
                    var result = JsonConvert.DeserializeObject<ActivationResult>(respText);
                    if (result.status == "success")
                    {
                        CurrentInfo = JsonConvert.DeserializeObject<ActivationInfo>(respText);
                        Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
                        File.WriteAllText(dataPath, respText);
                    }
                    else LogManager.Log($"Activation Failed for {hwid}: {result.status}");
                    
                    return result;
                }
                catch (Exception ex) 
                { 
                    LogManager.LogError("Activation_Critical", ex, true);
                    return new ActivationResult { status = "error", message = ex.Message }; 
                }
            }
        }

        /// <summary>
        /// Sends the counters, licence key and identifiers to api_sync.php and merges the reply
        /// into CurrentInfo. It returns true only after a 2xx reply that is not an API error has
        /// been merged and saved. A missing record, a non-2xx status, an error reply or a parse
        /// failure returns false before any field changes.
        /// </summary>
        public static async Task<bool> SyncWithServer(string apiUrl)
        {
            if (CurrentInfo == null) return false;

            using (var client = new HttpClient())
            {
                try
                {
                    var deviceId = CurrentInfo.device_id;
                    var hwid = HwidProvider.GetHWID();

                    var payload = new 
                    { 
                        device_id = deviceId, 
                        hwid = hwid,
                        telegram_chat_id = CurrentInfo.telegram_chat_id,
                        local_prints_used = CurrentInfo.local_prints_used,
                        cloud_prints_used = CurrentInfo.cloud_prints_used,
                        license_key = CurrentInfo.license_key
                    };

                    var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync($"{apiUrl}/api_sync.php", content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var responseText = await response.Content.ReadAsStringAsync();
                        
                        // Check for API level error
                        if (responseText.Contains("\"status\":\"error\""))
                        {
                            LogManager.Log("Sync Server Error: " + responseText);
                            return false;
                        }

                        var syncData = JsonConvert.DeserializeObject<ActivationInfo>(responseText);
                        
                        // Handle Monthly Reset if server month changed
                        if (syncData.server_month > 0 && syncData.server_month != CurrentInfo.last_reset_month)
                        {
                            CurrentInfo.local_prints_used = 0;
                            CurrentInfo.last_reset_month = syncData.server_month;
                        }

                        // Copied unconditionally, so a reply without device_id clears the stored
                        // one.
                        CurrentInfo.device_id = syncData.device_id;
                        
                        // CRITICAL: If server detects REAL License Key (free -> basic)
                        if (!string.IsNullOrEmpty(syncData.license_key) && CurrentInfo.subscription_type == "free")
                        {
                            CurrentInfo.subscription_type = "basic";
                            CurrentInfo.max_local_prints = 999999;
                            CurrentInfo.status = "active";
                        }

                         CurrentInfo.status = "active"; 

                        CurrentInfo.external_url_token = syncData.external_url_token;
                        CurrentInfo.external_url = syncData.external_url;
                        CurrentInfo.signal_bot_token = syncData.signal_bot_token;
                        CurrentInfo.monitor_bot_token = syncData.monitor_bot_token;
                        CurrentInfo.subscription_type = syncData.subscription_type;
                        CurrentInfo.is_pro_local = syncData.is_pro_local;
                        CurrentInfo.max_local_prints = syncData.max_local_prints;
                        CurrentInfo.max_cloud_prints = syncData.max_cloud_prints;
                        CurrentInfo.cloud_printing_enabled = syncData.cloud_printing_enabled;
                        CurrentInfo.cloud_unlimited_until = syncData.cloud_unlimited_until;
                        
                        // Only accept higher local counts (re-installation/recovery)
                        CurrentInfo.local_prints_used = Math.Max(CurrentInfo.local_prints_used, syncData.local_prints_used); 
                        CurrentInfo.cloud_prints_used = Math.Max(CurrentInfo.cloud_prints_used, syncData.cloud_prints_used);
                        // UsageTracker.CheckInternetRequirement measures its 12-hour window from
                        // this value.
                        CurrentInfo.last_sync_date = DateTime.Now;
                        
                        SaveLocal();
                        return true;
                    }
                    else
                    {
                        LogManager.Log($"Sync HTTP Failed: {response.StatusCode}");
                    }
                }
                catch (Exception ex) { LogManager.Log("Sync Exception: " + ex.Message); }
            }
            return false;
        }

        /// <summary>
        /// Reply shape used by both activation methods: a status such as "success", "failed",
        /// "error" or whatever the server sends, plus a message.
        /// </summary>
        public class ActivationResult
        {
            public string status { get; set; }
            public string message { get; set; }
        }
        
        /// <summary>
        /// LoadLocal assigns CurrentInfo on every path, so once it has run this returns true.
        /// </summary>
        public static bool IsActivated() => CurrentInfo != null; // Always true now due to free tier
    }
}
