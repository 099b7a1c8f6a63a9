using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeltaVo.Tests
{
    /// <summary>
    /// Reads back what the stand-in CUPS queues printed: one file per job in the capture folder.
    /// </summary>
    public static class Printed
    {
        public static readonly string Folder = Path.Combine(Environment.GetEnvironmentVariable("VELTAVO_STUBS") ?? "/var/lib/veltavo-stubs", "printed");

        private static string[] Jobs(string queue) => Directory.GetFiles(Folder, queue + "-*.prn");

        /// <summary>Runs the action and returns the bytes of the one new job it leaves on the queue.</summary>
        public static async Task<byte[]> NextJob(string queue, Func<Task> action)
        {
            var before = Jobs(queue);
            await action();
            for (int i = 0; i < 150; i++)
            {
                var added = Jobs(queue).Except(before).ToArray();
                if (added.Length > 0)
                {
                    Assert.Single(added);
                    return File.ReadAllBytes(added[0]);
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("Nothing was printed on " + queue);
        }

        public static int IndexOf(byte[] data, params byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
                if (data.Skip(i).Take(pattern.Length).SequenceEqual(pattern)) return i;
            return -1;
        }

        /// <summary>Tries a GET on the port the given number of times, 200 ms apart.</summary>
        public static async Task<bool> Answers(int port, int tries = 50)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                for (int i = 0; i < tries; i++)
                {
                    try { await client.GetStringAsync($"http://127.0.0.1:{port}/"); return true; }
                    catch { await Task.Delay(200); }
                }
            }
            return false;
        }
    }
}
