/*
 * Routes each print job to a printer, letting different printers print in parallel while one
 * printer takes jobs one at a time through a one-slot semaphore per name. Print is the single
 * entry point: it waits up to 60 seconds for the printer's slot, runs the usage and connectivity
 * checks in Utils.UsageTracker, unwraps XML receipts into an image or plain text, then dispatches
 * on printer type and job type. ESC/POS targets get raw bytes through RawPrinterHelper, built with
 * EscPosImagePrinter, EscPosQRCodePrinter, ArabicTextRenderer and Dithering. Standard targets go
 * through System.Drawing.Printing, or the shell print verb for PDFs. Failures below Print are
 * caught and logged with LogManager rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using VeltaVo.Licensing;

namespace VeltaVo.Core
{
    public class PrinterManager
    {
        /// <summary>
        /// One semaphore per printer name, created on first use and kept for the life of the
        /// process. Names are compared case-sensitively, so "POS-80" and "pos-80" get separate
        /// locks and can print at the same time.
        /// </summary>
        private static Dictionary<string, System.Threading.SemaphoreSlim> _printerLocks = new Dictionary<string, System.Threading.SemaphoreSlim>();
        /// <summary>
        /// Guards _printerLocks, because a Dictionary is not thread-safe when parallel Print calls
        /// insert into it.
        /// </summary>
        private static readonly object _lockObj = new object();
        /// <summary>
        /// Raised synchronously at the start of every Print call that has a non-empty printer name,
        /// before the job waits for its lock. An exception from a subscriber faults the returned
        /// Task before any lock is taken.
        /// </summary>
        public static event Action OnActivity;

        /// <summary>
        /// Returns the same SemaphoreSlim for every call with the same name. The check and the
        /// insert both run under _lockObj, so two first-time callers cannot create two different
        /// semaphores for one printer.
        /// </summary>
        private static System.Threading.SemaphoreSlim GetLock(string printerName)
        {
            lock (_lockObj)
            {
                if (!_printerLocks.ContainsKey(printerName))
                {
                    _printerLocks[printerName] = new System.Threading.SemaphoreSlim(1, 1);
                }
                return _printerLocks[printerName];
            }
        }

        private static readonly object _printLockSync = new object();

        /// <summary>
        /// EscPos sends raw command bytes. Standard goes through the Windows print system, except
        /// for image jobs on a printer whose name IsThermalPrinter matches.
        /// </summary>
        public enum PrinterType
        {
            EscPos = 0,
            Standard = 1
        }

        /// <summary>
        /// width and height describe raster image data, and 0 means unknown, which lets the image
        /// decoders infer them. isCloud is only passed to the usage counter and written to the log.
        /// </summary>
        public static async Task Print(string printerName, string content, bool isArabic, PrinterType type, string jobType = "text", int width = 0, int height = 0, bool isCloud = false)
        {
            LogManager.Log($"[PrinterManager] Print REQUESTED for {printerName} (Cloud: {isCloud}, Type: {jobType})");
            // A job with no printer name is dropped silently after the request is logged, and
            // OnActivity does not fire.
            if (string.IsNullOrEmpty(printerName)) return;

            // Signal activity start
            OnActivity?.Invoke();

            // Mark as "Queued" immediately so UI shows orange even while waiting for lock
            LogManager.Log($"[PrinterManager] Job Queued for {printerName} (Cloud: {isCloud})");

            var printerLock = GetLock(printerName);

            // Wait for our turn with a 60-second timeout to prevent deadlock
            if (!await printerLock.WaitAsync(60000))
            {
                // WaitAsync returned false, so the slot was never taken and must not be released.
                // The job is lost, not retried.
                LogManager.Log($"[PrinterManager] Warning: Print timeout reached while waiting for lock for {printerName}. Skipping job.");
                return;
            }

            // We now have exclusive access to this specific printer. RUN THE ACTUAL PRINT
            try 
            {
                LogManager.Log($"[PrinterManager] Lock acquired for {printerName}. Starting print...");

                // Count Usage
                Utils.UsageTracker.IncrementAndCheck(isCloud);

                // Enforce Internet Connectivity
                if (!Utils.UsageTracker.CheckInternetRequirement())
                {
                    // This return still runs the finally block, so the printer's slot is freed for
                    // the next job. The usage counter above has already been called for this job.
                    LogManager.Log("[PrinterManager] Print blocked: Free license internet sync required.");
                    return;
                }

                // These are working copies that XML unwrapping may replace. The jobType parameter,
                // by contrast, is overwritten directly.
                string actualContent = content;
                int actualWidth = width;
                int actualHeight = height;

                // Handle XML Receipt (ePos-Print)
                if (content.Trim().StartsWith("<"))
                {
                    // A null content throws at the Trim above and lands in the catch below. An XML
                    // document with an image element becomes an image job with that element's
                    // width and height. Only its first image is used, and text elements in the
                    // same document are not printed.
                    var xmlImg = ExtractImageFromXml(content);
                    if (xmlImg != null)
                    {
                        actualContent = xmlImg.Base64;
                        actualWidth = xmlImg.Width;
                        actualHeight = xmlImg.Height;
                        jobType = "image";
                    }
                    else
                    {
                        // Without an image, the contents of all text elements are joined. If there
                        // are none, or the XML doesn't parse, the raw XML stays as the content.
                        string textOnly = ExtractTextFromXml(content);
                        if (!string.IsNullOrEmpty(textOnly)) actualContent = textOnly;
                    }
                }

                // Job types not tested below, such as "pdf" sent to an EscPos printer, print
                // nothing, yet the finish line is still logged.
                if (type == PrinterType.EscPos)
                {
                    if (jobType == "text" || jobType == "epos" || jobType == "epos_raw")
                        PrintEscPos(printerName, actualContent, isArabic);
                    else if (jobType == "image")
                        PrintEscPosImage(printerName, actualContent, actualWidth, actualHeight);
                }
                else // Standard
                {
                    if (jobType == "text" || jobType == "epos" || jobType == "epos_raw")
                        PrintStandard(printerName, actualContent);
                    else if (jobType == "image")
                    {
                        // Image jobs on a Standard printer are rerouted to raw ESC/POS when the
                        // name looks like a receipt printer. IsThermalPrinter holds the name rule.
                        if (IsThermalPrinter(printerName))
                        {
                            LogManager.Log($"[PrinterManager] Thermal printer '{printerName}' detected. Using EscPosImage for quality.");
                            PrintEscPosImage(printerName, actualContent, actualWidth, actualHeight);
                        }
                        else
                        {
                            PrintStandardImage(printerName, actualContent, actualWidth, actualHeight);
                        }
                    }
                    else if (jobType == "pdf")
                    {
                        PrintStandardPdf(printerName, actualContent);
                    }
                }
                LogManager.Log($"[PrinterManager] Print Finished for {printerName}");
            }
            catch (Exception ex) 
            {
                // Catches failures the helpers don't handle themselves, such as null content.
                // LogError is called without isImportant, so nothing is reported remotely.
                LogManager.LogError("PrinterManager.PrintCatch", ex);
            }
            finally 
            {
                // ALWAYS release the lock so the next printer/job can start
                printerLock.Release();
            }
        }

        /// <summary>
        /// Joins the inner text of every text element with no separator and then trims, so
        /// &lt;text&gt;A&lt;/text&gt;&lt;text&gt;B&lt;/text&gt; yields "AB". Malformed XML yields
        /// an empty string.
        /// </summary>
        private static string ExtractTextFromXml(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the document are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                var sb = new StringBuilder();
                var textNodes = doc.GetElementsByTagName("text");
                // The first lookup matches the qualified name, so prefixed elements such as p:text
                // are missed. The second lookup matches the local name in any namespace.
                if (textNodes.Count == 0) textNodes = doc.GetElementsByTagName("text", "*");
                
                foreach (XmlNode node in textNodes)
                {
                    sb.Append(node.InnerText);
                }
                return sb.ToString().Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Holds the Base64 payload and the declared size of the first image element found in an
        /// XML job.
        /// </summary>
        private class XmlImageData { public string Base64; public int Width; public int Height; }
        /// <summary>
        /// Returns null when the XML doesn't parse, has no image element, or has a width or height
        /// that isn't an integer.
        /// </summary>
        private static XmlImageData ExtractImageFromXml(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                var imgNodes = doc.GetElementsByTagName("image");
                if (imgNodes.Count == 0) imgNodes = doc.GetElementsByTagName("image", "*");

                if (imgNodes.Count > 0)
                {
                    var node = imgNodes[0];
                    // A missing width defaults to 576 and a missing height to 0. The raster
                    // decoders read a height of 0 as "derive from the data length".
                    return new XmlImageData
                    {
                        Base64 = node.InnerText.Trim(),
                        Width = int.Parse(node.Attributes["width"]?.Value ?? "576"),
                        Height = int.Parse(node.Attributes["height"]?.Value ?? "0")
                    };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries, in order: Base64 raw bytes, XML with text or image elements, a QR: prefix, Arabic
        /// rendering, and finally plain ASCII text followed by a feed and a cut.
        /// </summary>
        private static void PrintEscPos(string printerName, string text, bool isArabic)
        {
            if (string.IsNullOrEmpty(text)) return;
            
            string trimmed = text.Trim();

            // RAW BINARY DETECTION (Base64 check)
            // ePos-Print 'raw' type often sends already formatted bytes encoded in Base64
            if (trimmed.Length > 20 && !trimmed.Contains(" ") && !trimmed.Contains("<"))
            {
                // Any trimmed text longer than 20 characters with no space or '<' that decodes as
                // Base64 is sent unchanged as printer bytes. This includes a plain 24-letter word
                // such as "ABCDEFGHIJKLMNOPQRSTUVWX". FromBase64String throws for other text,
                // which then falls through.
                try
                {
                    byte[] bytes = Convert.FromBase64String(trimmed);
                    LogManager.Log($"[PrinterManager] Detected Base64 binary in ESC/POS job. Sending {bytes.Length} raw bytes.");
                    RawPrinterHelper.SendBytesToPrinter(printerName, bytes);
                    return;
                }
                catch { 
                    // Not actually Base64, fall through to normal processing
                }
            }
            
            // XML / ePos Detection
            if (trimmed.StartsWith("<"))
            {
                // XML with neither tag falls through and is printed below as plain text, markup
                // included.
                if (trimmed.Contains("<image") || trimmed.Contains("<text"))
                {
                    // Extract text first
                    string plainText = ExtractTextFromXml(trimmed);
                    // The text is sent first as its own job, then the image. Each path catches and
                    // logs its own errors, so a failure in the text does not stop the image.
                    if (!string.IsNullOrEmpty(plainText)) PrintEscPos(printerName, plainText, isArabic);

                    // Extract and process image
                    var imgData = ExtractImageFromXml(trimmed);
                    if (imgData != null) 
                    {
                        PrintEscPosImage(printerName, imgData.Base64, imgData.Width, imgData.Height);
                    }
                    return;
                }
            }

            // Plain Text Processing
            try 
            {
                // QR CODE COMMAND
                if (text.StartsWith("QR:"))
                {
                    // Everything after the three-character prefix is encoded, with module size 4.
                    // The prefix is checked on the untrimmed text, so leading whitespace disables
                    // it.
                    string data = text.Substring(3);
                    byte[] qrCmd = EscPosQRCodePrinter.GenerateQRCodeCommand(data, 4);
                    RawPrinterHelper.SendBytesToPrinter(printerName, qrCmd);
                    return;
                }

                // Encoding.ASCII in the else branch turns every non-ASCII character into '?', so
                // Arabic has to take this branch to print legibly.
                if (isArabic)
                {
                    // The text is drawn right-to-left into a bitmap 512 pixels wide, dithered to
                    // pure black and white and sent as a raster. Unlike PrintEscPosImage, no feed
                    // or cut follows.
                    using (Bitmap bmp = ArabicTextRenderer.RenderArabicText(text, 512))
                    using (Bitmap dithered = Dithering.ApplyFloydSteinberg(bmp))
                    {
                        byte[] escCommands = EscPosImagePrinter.GetImagePrintCommands(dithered);
                        RawPrinterHelper.SendBytesToPrinter(printerName, escCommands);
                    }
                }
                else
                {
                    // Normal Text + Control commands for thermal
                    byte[] escText = Encoding.ASCII.GetBytes(text + "\n\n\n" + ((char)27) + "d" + ((char)3) + ((char)29) + "VA" + ((char)0));
                    // The bytes end with three newlines, then ESC d 3 to feed three more lines,
                    // then GS V A 0 to cut the paper.
                    RawPrinterHelper.SendBytesToPrinter(printerName, escText);
                }
            }
            catch (Exception ex) 
            {
                LogManager.LogError("PrintEscPos", ex);
            }
        }

        /// <summary>
        /// Keeps the part after the first comma of a data URL, so "data:image/png;base64,iVBO"
        /// gives "iVBO". Spaces become '+' because form-style URL decoding turns '+' into a space,
        /// and line breaks are removed.
        /// </summary>
        private static string CleanBase64(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return "";
            if (base64.Contains(",")) base64 = base64.Split(',')[1];
            return base64.Trim().Replace(" ", "+").Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Matches on the name only, ignoring case, so a name like "Office Printer" does not count
        /// as thermal while "XPrinter" does.
        /// </summary>
        private static bool IsThermalPrinter(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLower();
            return n.Contains("pos") || n.Contains("thermal") || 
                   n.Contains("xp-") || n.Contains("80mm") || n.Contains("58mm") || 
                   n.Contains("receipt") || n.Contains("xprinter") || n.Contains("hprt");
        }

        /// <summary>
        /// Decodes a Base64 image either as a 1-bit ESC/POS raster or as a file format GDI+ reads.
        /// It limits the image to 576 pixels wide and sends it wrapped in ESC @ before and a
        /// five-line feed and a cut after.
        /// </summary>
        private static void PrintEscPosImage(string printerName, string base64Image, int width = 0, int height = 0)
        {
            try 
            {
                byte[] rawBytes = Convert.FromBase64String(CleanBase64(base64Image));
                Bitmap bmp = null;
                bool isRawRaster = false;

                // ATTEMPT RAW RASTER DECODE (What ePos SDK sends for native Arabic)
                // PNG and JPEG files are known by their first bytes and skip this step.
                bool isEncodedImage = rawBytes.Length > 3 && ((rawBytes[0] == 0x89 && rawBytes[1] == 0x50 && rawBytes[2] == 0x4E && rawBytes[3] == 0x47) || (rawBytes[0] == 0xFF && rawBytes[1] == 0xD8 && rawBytes[2] == 0xFF));
                if (width == 0 && rawBytes.Length > 100 && !isEncodedImage)
                {
                    // Brute force check for any width that matches the data size
                    int[] commonWidths = { 512, 576, 384 };
                    // Widths are tried in the order 512, 576, 384, and the first whose bytes per
                    // row divide the payload wins. For example, 7200 bytes is not a multiple of 64
                    // but is a multiple of 72, so it decodes as 576 by 100. This runs before the
                    // PNG/JPEG attempt, which is why encoded files are recognised above.
                    foreach (int w in commonWidths)
                    {
                        if ((rawBytes.Length % (w / 8)) == 0)
                        {
                            try { bmp = ConvertRasterToBitmap(rawBytes, w, 0); if (bmp != null) { isRawRaster = true; width = w; LogManager.Log($"[PrinterManager] Brute-forced Raster width: {w}"); break; } } catch { }
                        }
                    }
                }

                // FALLBACK TO EXPLICIT WIDTH
                if (bmp == null && width > 0 && rawBytes.Length >= (width * Math.Max(1, height) / 8))
                {
                    // This path needs a full image's worth of bits: 576 by 200 requires 576*200/8
                    // = 14400 bytes. Here a height of 0 counts as one row, and the real height is
                    // derived inside ConvertRasterToBitmap.
                    try { bmp = ConvertRasterToBitmap(rawBytes, width, height); isRawRaster = true; LogManager.Log($"[PrinterManager] Interpreted as Raster Image: {width}x{height}"); } catch { }
                }

                // ATTEMPT GENERIC IMAGE DECODE (PNG/JPG)
                if (bmp == null)
                {
                    try 
                    {
                        // If no format matches, bmp stays null and only the failure message below
                        // is logged.
                        using (MemoryStream ms = new MemoryStream(rawBytes))
                        {
                            bmp = new Bitmap(ms);
                        }
                    }
                    catch { }
                }

                if (bmp != null)
                {
                    // NORMALIZATION
                    if (bmp.Width > 576)
                    {
                        int targetW = 576;
                        // Keeps the aspect ratio: a 1152 by 400 image becomes 576 by 200.
                        int targetH = (int)(bmp.Height * ((double)targetW / bmp.Width));
                        LogManager.Log($"[PrinterManager] Normalizing thermal width: {bmp.Width}px -> {targetW}px.");

                        Bitmap resized = new Bitmap(targetW, targetH);
                        using (Graphics g = Graphics.FromImage(resized))
                        {
                            // Nearest-neighbour scaling keeps raster pixels strictly black or
                            // white. Decoded images get bicubic scaling because they are dithered
                            // afterwards.
                            if (isRawRaster)
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            else
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.DrawImage(bmp, 0, 0, targetW, targetH);
                        }
                        // The original is released and replaced, so the single Dispose after
                        // printing covers whichever bitmap is current.
                        bmp.Dispose();
                        bmp = resized;
                    }

                    // PRINT
                    if (isRawRaster)
                    {
                        // NO DITHERING for raw rasters - preserve high quality from SDK
                        byte[] escCommands = EscPosImagePrinter.GetImagePrintCommands(bmp);
                        
                        // Send Init + Raster + Paper Cut
                        List<byte> finalBytes = new List<byte>();
                        finalBytes.AddRange(new byte[] { 27, 64 }); // Initialize printer
                        finalBytes.AddRange(escCommands);
                        finalBytes.AddRange(new byte[] { 27, 100, 5 }); // Feed 5 lines
                        finalBytes.AddRange(new byte[] { 29, 86, 65, 0 }); // Cut Paper
                        
                        RawPrinterHelper.SendBytesToPrinter(printerName, finalBytes.ToArray());
                    }
                    else
                    {
                        // Dither generic images for thermal thermal output quality
                        using (Bitmap dithered = Dithering.ApplyFloydSteinberg(bmp))
                        {
                            byte[] escCommands = EscPosImagePrinter.GetImagePrintCommands(dithered);
                            
                            // Send Init + Raster + Paper Cut
                            List<byte> finalBytes = new List<byte>();
                            finalBytes.AddRange(new byte[] { 27, 64 }); // Initialize printer
                            finalBytes.AddRange(escCommands);
                            finalBytes.AddRange(new byte[] { 27, 100, 5 }); // Feed 5 lines
                            finalBytes.AddRange(new byte[] { 29, 86, 65, 0 }); // Cut Paper

                            RawPrinterHelper.SendBytesToPrinter(printerName, finalBytes.ToArray());
                        }
                    }
                    bmp.Dispose();
                }
                else
                {
                    LogManager.Log("[PrinterManager] Failed to create Bitmap from image content.");
                }
            }
            catch (Exception ex) 
            {
                // Invalid Base64 is logged here, including text that CleanBase64 cannot repair.
                LogManager.LogError("PrintEscPosImage", ex);
            }
        }

        /// <summary>
        /// Draws the text in 10-point Arial on a single page. HasMorePages is never set, so text
        /// running past the bottom of the page is cut off.
        /// </summary>
        private static void PrintStandard(string printerName, string text)
        {
            try 
            {
                PrintDocument pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printerName;
                
                pd.PrintPage += (object sender, PrintPageEventArgs ev) => {
                    try {
                        // Setup drawing area compatible with Margins(0)
                        float x = Math.Max(0, 15 - ev.PageSettings.HardMarginX);
                        float y = Math.Max(0, 15 - ev.PageSettings.HardMarginY);
                        using (Font font = new Font("Arial", 10)) ev.Graphics.DrawString(text, font, Brushes.Black, x, y);
                    } catch { }
                };
                
                // Margin(0)
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // Print runs synchronously and raises PrintPage before it returns.
                pd.Print();
            }
            catch (Exception ex) 
            {
                LogManager.LogError("PrintStandard", ex);
            }
        }

        /// <summary>
        /// Decodes raw ESC/POS GS v 0 raster data into a high-quality monochrome Bitmap.
        /// </summary>
        /// <param name="data">Raw binary data from printer</param>
        /// <param name="width">Width in pixels</param>
        /// <param name="height">Height in pixels (if 0, calculated from data length)</param>
        public static Bitmap ConvertRasterToBitmap(byte[] data, int width, int height)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            // Rows are padded to whole bytes: a width of 576 uses 72 bytes per row, and a width of
            // 10 uses 2.
            int widthBytes = (width + 7) / 8;
            if (widthBytes > data.Length) throw new ArgumentException("Raster data is shorter than one row.", nameof(data));

            // Rows beyond the supplied data would stay blank, so the image never exceeds the data
            int availableRows = data.Length / widthBytes + ((data.Length % widthBytes) != 0 ? 1 : 0);
            // The derived height is total bits divided by width, which overshoots when the width
            // isn't a multiple of 8. Width 10 with 10 bytes gives 8, which the next line clamps to
            // the 5 rows the data holds. Width 576 with 7200 bytes gives 100 both ways.
            if (height <= 0) height = (int)((data.Length * 8L) / width);
            if (height > availableRows) height = availableRows;
            
            // Create bitmap and set explicit DPI to prevent scaling/blurring
            Bitmap bmp = new Bitmap(width, height);
            bmp.SetResolution(203.0f, 203.0f); // Standard thermal printer resolution
            
            // The bitmap starts all white, so only set bits need drawing.
            using (Graphics g = Graphics.FromImage(bmp)) { g.Clear(Color.White); }
            int blackPixels = 0;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int byteIndex = (y * widthBytes) + (x / 8);
                    // Only the last, partial row can run past the data, and its remaining pixels
                    // stay white.
                    if (byteIndex >= data.Length) break;

                    // Bit 7 of each byte is the leftmost of its eight pixels.
                    int bitPos = 7 - (x % 8);
                    // Standard ESC/POS bit set = black pixel
                    if ((data[byteIndex] & (1 << bitPos)) != 0)
                    {
                        bmp.SetPixel(x, y, Color.Black);
                        blackPixels++;
                    }
                }
            }
            LogManager.Log($"Bitmap created: {width}x{height}. Black pixels: {blackPixels}");
            return bmp;
        }

        /// <summary>
        /// Prints an image through the Windows print system on a page sized to the image at 203
        /// dots per inch, so each image pixel is drawn as 1/203 of an inch.
        /// </summary>
        private static void PrintStandardImage(string printerName, string base64Image, int width = 0, int height = 0)
        {
            try
            {
                byte[] rawBytes = Convert.FromBase64String(CleanBase64(base64Image));
                System.Drawing.Image img = null;
                
                // Strictly handle Raster first if dimensions exist.
                // Otherwise use Auto-Detection or standard formats.
                if (width > 0) {
                    // When a width is given, the payload is first treated as raster. If that
                    // throws, it is retried below as a file format.
                    try { 
                        img = ConvertRasterToBitmap(rawBytes, width, height); 
                        LogManager.Log($"Decoded as ePos Raster: {width}x{height}"); 
                    } catch { }
                }

                if (img == null)
                {
                    // The decoded image is copied into a new Bitmap, so the stream can be closed
                    // before printing.
                    try { using (MemoryStream ms = new MemoryStream(rawBytes)) { using (var original = Image.FromStream(ms)) { img = new Bitmap(original); } } } catch 
                    { 
                        // Brute-force raster widths if header was missing (e.g. EPSON ePOSDevice.js)
                        int[] commonWidths = { 576, 512, 384 };
                        // There is no divisibility check, so the first width that doesn't throw is
                        // used. ConvertRasterToBitmap throws only for data shorter than one row,
                        // so any payload of 72 bytes or more becomes 576 wide.
                        foreach (int w in commonWidths) {
                            try {
                                img = ConvertRasterToBitmap(rawBytes, w, 0);
                                if (img != null) break;
                            } catch { }
                        }
                    }
                }

                if (img != null)
                {
                    LogManager.Log($"Printing {img.Width}x{img.Height} px to {printerName}");
                    PrintDocument pd = new PrintDocument();
                    pd.PrinterSettings.PrinterName = printerName;
                    
                    // Dynamic Sync: Create a paper size matching the exact image aspect ratio
                    int paperW = (int)Math.Max(315, (img.Width / 203.0) * 100.0);
                    int paperH = (int)((img.Height / 203.0) * 100.0) + 20; // Safety pad
                    
                    // PaperSize is in hundredths of an inch. A 576 by 1000 pixel image gives a
                    // width of 283, raised to the 315 minimum, and a height of 492 plus 20, which
                    // is 512.
                    PaperSize sizeToUse = new PaperSize("DynamicReceipt", paperW, paperH);
                    pd.DefaultPageSettings.PaperSize = sizeToUse;
                    pd.PrinterSettings.DefaultPageSettings.PaperSize = sizeToUse;
                    
                    // Margins are set on both the document and the printer defaults. The page
                    // handler still subtracts the hard margins itself.
                    pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    pd.PrinterSettings.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    
                    pd.PrintPage += (object sender, PrintPageEventArgs ev) => {
                        try {
                            // On a printer, Display units are hundredths of an inch, which matches
                            // the paper size above.
                            ev.Graphics.PageUnit = GraphicsUnit.Display;
                            
                            // Convert Image Pixels (203 DPI) to Display Units (1/100 inch)
                            float drawW = img.Width / 203f * 100f;
                            float drawH = img.Height / 203f * 100f;
                            
                            // Scale down horizontally if image is wider than printable area (safety fallback)
                            float pageW = ev.PageSettings.PaperSize.Width;
                            float printableW = ev.PageSettings.PrintableArea.Width;

                            // Width and height are scaled by the same factor, so an image 400
                            // units wide on a 300-unit printable area is drawn at 0.75 of its
                            // size.
                            if (drawW > printableW && printableW > 0) {
                                float scale = printableW / drawW;
                                drawW *= scale;
                                drawH *= scale;
                                LogManager.Log($"Horizontal scale applied: {scale:F2}");
                            }
                            
                            // Center horizontally, zero top margin
                            float drawX = (pageW - drawW) / 2f - ev.PageSettings.HardMarginX;
                            float drawY = -ev.PageSettings.HardMarginY;
                            
                            ev.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            ev.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            ev.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            
                            ev.Graphics.DrawImage(img, drawX, drawY, drawW, drawH);
                            ev.HasMorePages = false;
                        } catch (Exception innerEx) {
                            LogManager.LogError("PrintPage Inner", innerEx);
                        }
                    };
                    try { pd.Print(); }
                    finally
                    {
                        // Disposed only after Print has returned or thrown, because PrintPage
                        // still draws from it.
                        img.Dispose();
                        pd.Dispose();
                    }
                }
            }
            catch (Exception ex) 
            {
                LogManager.LogError("PrintStandardImage", ex);
            }
        }
        
        /// <summary>
        /// Writes the decoded PDF to a GUID-named file in the temp folder and hands it, with the
        /// printer's name, to the program registered for the shell printto verb on .pdf files. If
        /// none is registered, Process.Start throws and the error is logged.
        /// </summary>
        private static void PrintStandardPdf(string printerName, string base64Pdf)
        {
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");
                File.WriteAllBytes(tempPath, Convert.FromBase64String(CleanBase64(base64Pdf)));

                // Use Shell Execute "printto" verb, whose argument names the printer.
                
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                info.Verb = "printto";
                info.Arguments = $"\"{printerName}\"";
                info.FileName = tempPath;
                info.CreateNoWindow = true;
                info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo = info;
                p.Start();

                // We don't wait for exit to keep the service responsive,
                // as PDF handlers usually stay open or linger.
                
                LogManager.Log($"PDF Print initiated for {printerName} via System Shell.");
            }
            catch (Exception ex)
            {
                LogManager.LogError("PrintStandardPdf", ex);
            }
        }
    }
}
