/*
 * Checks licence bookkeeping and the print gates built on it. Each test starts from a deleted
 * activation file that ActivationManager.LoadLocal reloads, so it begins with the free defaults.
 * Tests then drive PrinterManager.Print or the licence classes directly. They cover print counting
 * and saving, rejection of a hand-edited file, the 12-hour sync rule, a wrong offline key, the
 * cloud quota, and the ordering of jobs per printer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VeltaVo.Core;
using VeltaVo.Licensing;
using VeltaVo.Utils;
using Xunit;

namespace VeltaVo.Tests
{
    public class LicenceTests
    {
        private static readonly string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "activation.dat");

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets this reset of the shared
        /// static CurrentInfo.
        /// </summary>
        public LicenceTests()
        {
            if (File.Exists(dataPath)) File.Delete(dataPath);
            ActivationManager.LoadLocal();
        }

        /// <summary>
        /// Base64 of ASCII text with the EscPos type, so the text reaches the queue as raw bytes,
        /// as the sync test's last assertion shows.
        /// </summary>
        private static Task PrintRaw(string text) =>
            PrinterManager.Print("POS-80", Convert.ToBase64String(Encoding.ASCII.GetBytes(text)), false, PrinterManager.PrinterType.EscPos);

        [Fact]
        public async Task EachPrint_IsCountedAndSaved()
        {
            await Printed.NextJob("POS-80", () => PrintRaw("counted print number one"));
            await Printed.NextJob("POS-80", () => PrintRaw("counted print number two"));

            // The count is checked in memory, in the saved JSON, and again after reloading the
            // file.
            Assert.Equal(2, ActivationManager.CurrentInfo.local_prints_used);
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(dataPath))["local_prints_used"]);
            ActivationManager.LoadLocal();
            Assert.Equal(2, ActivationManager.CurrentInfo.local_prints_used);
        }

        [Fact]
        public void HandEditedActivationFile_ResetsToFree()
        {
            ActivationManager.CurrentInfo.local_prints_used = 250;
            ActivationManager.SaveLocal();
            var json = JObject.Parse(File.ReadAllText(dataPath));
            // One field is changed from 250 to 3 without going through SaveLocal.
            json["local_prints_used"] = 3;
            File.WriteAllText(dataPath, json.ToString());

            ActivationManager.LoadLocal();

            // LoadLocal rejected the edited file and fell back to the free defaults: 0 used of
            // 300.
            Assert.Equal(0, ActivationManager.CurrentInfo.local_prints_used);
            Assert.Equal("free", ActivationManager.CurrentInfo.subscription_type);
            Assert.Equal(300, ActivationManager.CurrentInfo.max_local_prints);
        }

        [Fact]
        public async Task FreeLicenceNotSyncedFor12Hours_PrintsNothing()
        {
            // 13 hours is past the 12-hour limit, so the first print is refused.
            ActivationManager.CurrentInfo.last_sync_date = DateTime.Now.AddHours(-13);
            byte[] job = await Printed.NextJob("POS-80", async () =>
            {
                await PrintRaw("blocked: sync is overdue");
                ActivationManager.CurrentInfo.last_sync_date = DateTime.Now;
                await PrintRaw("allowed after a fresh sync");
            });
            // The refused print produced no job, so the next job seen is the one after the fresh
            // sync.
            Assert.Equal("allowed after a fresh sync", Encoding.ASCII.GetString(job));
        }

        [Fact]
        public async Task WrongKey_FailsAndChangesNothing()
        {
            // The key does not match this device, so activation fails and the free state checked
            // below is untouched.
            var result = await ActivationManager.ActivateOffline("1234-5678");

            Assert.Equal("failed", result.status);
            Assert.Equal("Invalid activation key for this device.", result.message);
            Assert.Equal("free", ActivationManager.CurrentInfo.subscription_type);
            Assert.Null(ActivationManager.CurrentInfo.license_key);
        }

        [Fact]
        public void CanPrintCloud_KeepsToTheCloudLimit()
        {
            // 24 of 25 may print and 25 may not; a pro subscription ignores the count; with cloud
            // printing disabled, nothing may print.
            var info = ActivationManager.CurrentInfo;
            info.cloud_printing_enabled = true;
            info.max_cloud_prints = 25;
            info.cloud_prints_used = 24;
            Assert.True(UsageTracker.CanPrintCloud());
            info.cloud_prints_used = 25;
            Assert.False(UsageTracker.CanPrintCloud());
            info.subscription_type = "pro";
            Assert.True(UsageTracker.CanPrintCloud());
            info.cloud_printing_enabled = false;
            Assert.False(UsageTracker.CanPrintCloud());
        }

        [Fact]
        public async Task JobsForOnePrinter_RunOneAtATime_OtherPrintersInParallel()
        {
            // The hook holds each print for 300 ms while counting how many run at once; most keeps
            // the peak across both rounds.
            int active = 0, most = 0;
            UsageTracker.OnUsageChanged = () =>
            {
                int now = Interlocked.Increment(ref active);
                lock (this) most = Math.Max(most, now);
                Thread.Sleep(300);
                Interlocked.Decrement(ref active);
            };
            try
            {
                // Three jobs on one queue never overlap, so the peak stays 1; the hook is reached
                // even though the queue does not exist.
                await Task.WhenAll(Enumerable.Range(0, 3).Select(i => Task.Run(() => PrinterManager.Print("No-Such-Queue", "x", false, PrinterManager.PrinterType.EscPos))));
                Assert.Equal(1, most);
                // Two different queues run at the same time, which raises the peak to 2.
                await Task.WhenAll(new[] { "No-Such-Queue-A", "No-Such-Queue-B" }.Select(name => Task.Run(() => PrinterManager.Print(name, "x", false, PrinterManager.PrinterType.EscPos))));
                Assert.Equal(2, most);
            }
            finally { UsageTracker.OnUsageChanged = null; }
        }
    }
}
