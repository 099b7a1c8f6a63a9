/*
 * Exercises the local HTTP hub end to end. One LocalServer serves a receipt printer and a page
 * printer on two fixed ports for the whole class. Each test posts a body to a port, and
 * Printed.NextJob captures the bytes that reach the matching queue. The tests look in those bytes
 * for ESC/POS raster, QR and cut commands, for raw passthrough or for PostScript, and they check
 * the replies to GET, OPTIONS, JSON and ePOS SOAP requests. The PDF test instead watches the temp
 * folder for the file handed to the print verb.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VeltaVo.Core;
using VeltaVo.Models;
using VeltaVo.Networking;
using Xunit;

namespace VeltaVo.Tests
{
    /// <summary>
    /// xUnit builds this once for all tests in HubTests and disposes it after the last one, so the
    /// server and its ports are shared by every test.
    /// </summary>
    public class HubFixture : IDisposable
    {
        public const int PosPort = 19089, LaserPort = 19090;
        public readonly LocalServer Server;

        public HubFixture()
        {
            // Licence state is loaded before the server starts, because prints are gated on
            // ActivationManager.CurrentInfo.
            Licensing.ActivationManager.LoadLocal();
            Server = new LocalServer(new List<PrinterConfig>
            {
                new PrinterConfig { PrinterName = "POS-80", LocalPort = PosPort },
                new PrinterConfig { PrinterName = "Office-Laser", LocalPort = LaserPort }
            });
            Server.Start();
            // A constructor cannot await, so .Result blocks until both ports answer; a failure
            // here fails every test in the class.
            Assert.True(Printed.Answers(PosPort).Result && Printed.Answers(LaserPort).Result);
        }

        public void Dispose() => Server.Stop();
    }

    public class HubTests : IClassFixture<HubFixture>
    {
        /// <summary>
        /// One static client serves all tests, and the 10-second timeout bounds a request that
        /// hangs.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// GS v 0 with mode 0, the raster image header; finding it means the content was drawn as
        /// an image rather than sent as characters.
        /// </summary>
        private static readonly byte[] GsV0 = { 0x1D, 0x76, 0x30, 0x00 };

        public HubTests(HubFixture hub)
        {
            // A free licence must have synced within 12 hours to print.
            Licensing.ActivationManager.CurrentInfo.last_sync_date = DateTime.Now;
        }

        /// <summary>
        /// Returns the reply body whatever the status code, so callers check its text.
        /// </summary>
        private static async Task<string> Post(int port, string body)
        {
            var res = await client.PostAsync($"http://127.0.0.1:{port}/", new StringContent(body));
            return await res.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The queue name picks the port: POS-80 posts to PosPort and any other name to LaserPort.
        /// Without checkReply, the reply must be exactly the JSON success body.
        /// </summary>
        private static Task<byte[]> PrintOn(string queue, string body, Action<string> checkReply = null) =>
            Printed.NextJob(queue, async () =>
            {
                string reply = await Post(queue == "POS-80" ? HubFixture.PosPort : HubFixture.LaserPort, body);
                (checkReply ?? (r => Assert.Equal("{\"status\":\"success\"}", r)))(reply);
            });

        /// <summary>
        /// Wraps ePOS elements in the body of a SOAP 1.1 envelope.
        /// </summary>
        private static string Epos(string inner) =>
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><epos-print>" + inner + "</epos-print></s:Body></s:Envelope>";

        [Fact]
        public async Task Get_AnswersStatusJson()
        {
            var status = JObject.Parse(await client.GetStringAsync($"http://127.0.0.1:{HubFixture.PosPort}/"));
            Assert.Equal("active", (string)status["status"]);
            Assert.Equal("POS-80", (string)status["printer"]);
        }

        [Fact]
        public async Task Options_AnswersCorsHeaders()
        {
            var res = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{HubFixture.PosPort}/"));
            Assert.Equal("*", res.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("POST", res.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Contains("SOAPAction", res.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        [Fact]
        public async Task EmptyPost_IsAnswered()
        {
            var res = await client.PostAsync($"http://127.0.0.1:{HubFixture.PosPort}/", new StringContent(""));
            Assert.True(res.IsSuccessStatusCode);
        }

        [Fact]
        public async Task PlainText_PrintsRightToLeftRaster()
        {
            byte[] job = await PrintOn("POS-80", "Hello from the till");
            int header = Printed.IndexOf(job, GsV0);
            Assert.True(header > 0);
            // The width field, low + high × 256, is 64 bytes, so the text was drawn 512 dots wide.
            Assert.Equal(512 / 8, job[header + 4] + job[header + 5] * 256);
            // No 0x48 byte appears anywhere in the job, so the letters did not go out as character
            // codes.
            Assert.DoesNotContain(job, b => b == (byte)'H');
        }

        [Fact]
        public async Task Text_OfTwentyCharactersIsNotTakenForBase64()
        {
            // "QUJDREVGR0hJSktMTU5P" is valid Base64, but only text longer than 20 characters is.
            byte[] job = await PrintOn("POS-80", "{\"job_type\":\"text\",\"content\":\"QUJDREVGR0hJSktMTU5P\"}");
            Assert.True(Printed.IndexOf(job, GsV0) > 0);
        }

        [Fact]
        public async Task JsonQr_PrintsQrCommandWithItsLength()
        {
            byte[] job = await PrintOn("POS-80", "{\"job_type\":\"text\",\"content\":\"QR:https://shop.example/r/1\"}");
            byte[] data = Encoding.UTF8.GetBytes("https://shop.example/r/1");
            // For 24 data bytes, pL is 27 (24 + 3) and pH is 0, followed by cn fn m = 0x31 0x50
            // 0x30.
            int store = Printed.IndexOf(job, 0x1D, 0x28, 0x6B, (byte)(data.Length + 3), 0x00, 0x31, 0x50, 0x30);
            Assert.True(store >= 0);
            Assert.Equal(data, job.Skip(store + 8).Take(data.Length));
            // The print-symbol command (fn 0x51) must come after the store command.
            Assert.True(Printed.IndexOf(job, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30) > store);
        }

        [Fact]
        public async Task JsonBase64_SendsRawBytesUnchanged()
        {
            // ESC @, a text line and GS V A 0. Its Base64 form is well over 20 characters, so the
            // hub takes it as raw bytes.
            byte[] raw = new byte[] { 27, 64 }.Concat(Encoding.ASCII.GetBytes("RAW RECEIPT LINE\n")).Concat(new byte[] { 29, 86, 65, 0 }).ToArray();
            byte[] job = await PrintOn("POS-80", "{\"job_type\":\"text\",\"content\":\"" + Convert.ToBase64String(raw) + "\"}");
            // The whole job equals the input: nothing is added before or after it.
            Assert.Equal(raw, job);
        }

        [Fact]
        public async Task EposText_AnswersEposSuccessAndPrints()
        {
            // ePOS requests get an XML response element instead of the JSON body.
            byte[] job = await PrintOn("POS-80", Epos("<text>Table 4</text><text> total 12.50</text>"),
                reply => Assert.Contains("<response success=\"true\"", reply));
            Assert.True(Printed.IndexOf(job, GsV0) > 0);
        }

        /// <summary>
        /// 72 bytes a row is 576 dots; the pattern mixes values, so any change to the data would
        /// show up.
        /// </summary>
        private static byte[] Raster(int rows) => Enumerable.Range(0, 72 * rows).Select(i => (byte)(i % 7 == 0 ? 0xF0 : i % 5)).ToArray();

        [Fact]
        public async Task EposImage_OnReceiptPrinter_PrintsRasterFeedAndCut()
        {
            byte[] raster = Raster(10);
            byte[] job = await PrintOn("POS-80", Epos($"<image width=\"576\" height=\"10\">{Convert.ToBase64String(raster)}</image>"), r => { });
            // Expected bytes: ESC @ twice, GS L 0 0, ESC 3 0, then GS v 0 0 with width 72 and
            // height 10 as low/high pairs. The raster follows unchanged, then ESC 2, ESC d 5 and
            // GS V A 0.
            var expected = new List<byte> { 27, 64, 27, 64, 0x1D, 0x4C, 0, 0, 27, 51, 0, 0x1D, 0x76, 0x30, 0, 72, 0, 10, 0 };
            expected.AddRange(raster);
            expected.AddRange(new byte[] { 27, 50, 27, 100, 5, 29, 86, 65, 0 });
            Assert.Equal(expected.ToArray(), job);
        }

        [Fact]
        public async Task EposImage_OnPagePrinter_PrintsPostScriptPage()
        {
            // Office-Laser is not a receipt printer name, so the same image goes out as a one-page
            // PostScript job.
            byte[] job = await PrintOn("Office-Laser", Epos($"<image width=\"576\" height=\"10\">{Convert.ToBase64String(Raster(10))}</image>"), r => { });
            string ps = Encoding.ASCII.GetString(job);
            Assert.StartsWith("%!PS", ps);
            Assert.Contains("%%Pages: 1", ps);
            Assert.Equal(-1, Printed.IndexOf(job, GsV0));
            // Only the receipt printers' names count: "Printer" alone does not.
            var isThermal = typeof(PrinterManager).GetMethod("IsThermalPrinter", BindingFlags.NonPublic | BindingFlags.Static);
            // The private static method is invoked through reflection with a null target.
            Assert.False((bool)isThermal.Invoke(null, new object[] { "Office Printer" }));
            Assert.True((bool)isThermal.Invoke(null, new object[] { "XPrinter" }));
        }

        [Fact]
        public async Task JsonPngDataUrl_OnReceiptPrinter_PrintsDitheredRaster()
        {
            string png;
            using (var bmp = new Bitmap(40, 6))
            using (var ms = new MemoryStream())
            {
                // Gray 100 throughout; the 40 × 6 size gives 5 bytes a row.
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(100, 100, 100));
                bmp.Save(ms, ImageFormat.Png);
                png = Convert.ToBase64String(ms.ToArray());
            }
            byte[] job = await PrintOn("POS-80", "{\"job_type\":\"image\",\"content\":\"data:image/png;base64," + png + "\"}");
            int header = Printed.IndexOf(job, GsV0);
            // 40 / 8 = 5 bytes wide and 6 rows high, each as low and high byte.
            Assert.Equal(new byte[] { 5, 0, 6, 0 }, job.Skip(header + 4).Take(4));
            // 5 × 6 = 30 bytes cover the whole image.
            var bits = job.Skip(header + 8).Take(5 * 6).ToArray();
            // Gray 100 is below the threshold: without dithering every pixel would be black.
            Assert.Contains(bits, b => b != 0xFF);
            Assert.Contains(bits, b => b != 0x00);

            // A PNG whose length is a whole number of 512-, 576- or 384-dot rows is still a PNG.
            byte[] file = null;
            // The loop starts at width 16 and grows one dot at a time. It stops at the first PNG
            // over 100 bytes whose length divides by 64, 72 or 48, the byte widths of 512-, 576-
            // and 384-dot rows.
            int w = 15;
            while (file == null)
                using (var bmp = new Bitmap(++w, 6))
                using (var ms = new MemoryStream())
                {
                    // Seeding with the width makes the noise, and so the chosen width, the same on
                    // every run.
                    var random = new Random(w);
                    for (int x = 0; x < w; x++) for (int y = 0; y < 6; y++) bmp.SetPixel(x, y, Color.FromArgb(random.Next(256), 0, 0));
                    bmp.Save(ms, ImageFormat.Png);
                    if (ms.Length > 100 && new[] { 64, 72, 48 }.Any(n => ms.Length % n == 0)) file = ms.ToArray();
                }
            job = await PrintOn("POS-80", "{\"job_type\":\"image\",\"content\":\"" + Convert.ToBase64String(file) + "\"}");
            header = Printed.IndexOf(job, GsV0);
            // The header carries the PNG's own width rounded up to whole bytes, (w + 7) / 8, so
            // the data was decoded as an image.
            Assert.Equal(new byte[] { (byte)((w + 7) / 8), 0, 6, 0 }, job.Skip(header + 4).Take(4));
        }

        [Fact]
        public async Task JsonPdf_IsWrittenToTempFileForThePrintVerb()
        {
            // The GUID makes the content unique, so the file found below can only be this test's.
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 VeltaVo test " + Guid.NewGuid());
            var before = Directory.GetFiles(Path.GetTempPath(), "*.pdf");
            Assert.Equal("{\"status\":\"success\"}", await Post(HubFixture.LaserPort, "{\"job_type\":\"pdf\",\"content\":\"" + Convert.ToBase64String(pdf) + "\"}"));
            // Polls up to 100 times at 100 ms, about 10 seconds in all, since the file may appear
            // after the reply.
            for (int i = 0; i < 100; i++)
            {
                var written = Directory.GetFiles(Path.GetTempPath(), "*.pdf").Except(before).Where(f => File.ReadAllBytes(f).SequenceEqual(pdf)).ToList();
                // Exactly one new matching file passes the test, and that file is removed from the
                // temp folder.
                if (written.Count == 1) { File.Delete(written[0]); return; }
                await Task.Delay(100);
            }
            Assert.Fail("The PDF was not written for printing.");
        }
    }
}
