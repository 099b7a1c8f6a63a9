/*
 * Runs one HTTP listener per enabled printer and turns each request into a print job. Start stops
 * the old listeners, then launches a background task per printer that binds its port with
 * fallbacks and retries. Listen accepts requests and hands each one to ProcessRequest on its own
 * task. HandleUniversalRequest acknowledges every POST and closes the response, then classifies
 * the body as XML, JSON or plain text and passes the content to PrinterManager.Print. The
 * listeners list is shared between Stop and those background tasks, so each access to it holds a
 * lock on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VeltaVo.Core;
using VeltaVo.Models;
using VeltaVo.Utils;
using System.Xml;

namespace VeltaVo.Networking
{
    public class LocalServer
    {
        private List<PrinterConfig> printerConfigs;
        private List<HttpListener> listeners = new List<HttpListener>();
        /// <summary>
        /// Canned SOAP success reply sent for every XML request before the job is processed, so the
        /// sender sees success even if printing later fails.
        /// </summary>
        private const string EPOS_SUCCESS_RESPONSE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><epos-print xmlns=\"http://www.epson-pos.com/schemas/2011/03/epos-print\"><response success=\"true\" code=\"\" status=\"1\" battery=\"0\"/></epos-print></soapenv:Body></soapenv:Envelope>";

        public LocalServer(List<PrinterConfig> configs) { printerConfigs = configs; }

        /// <summary>
        /// Restarts every listener, including those whose settings did not change, because Start
        /// stops them all first.
        /// </summary>
        public void UpdatePrinters(List<PrinterConfig> configs) { printerConfigs = configs; Start(); }

        /// <summary>
        /// Binding happens in the background, so this returns before any port is open; a null
        /// config list leaves the current listeners running.
        /// </summary>
        public void Start()
        {
            if (printerConfigs == null) return;
            Stop();

            foreach (var pc in printerConfigs)
            {
                if (pc.IsEnabled)
                {
                    StartListener(pc.PrinterName, pc.LocalPort);
                }
            }
        }

        /// <summary>
        /// Errors from listeners that are already closed are ignored; each Listen loop then ends
        /// because IsListening becomes false.
        /// </summary>
        public void Stop()
        {
            lock (listeners)
            {
                foreach (var l in listeners)
                {
                    try { if (l.IsListening) l.Stop(); l.Close(); } catch { }
                }
                listeners.Clear();
            }
        }

        private void StartListener(string printerName, int port)
        {
            Task.Run(async () => 
            {
                int attempts = 0;
                while (attempts < 5)
                {
                    // The firewall rule is requested again on every retry; without admin rights
                    // AddFirewallRule returns at once.
                    try 
                    {
                        // Add Firewall rule
                        WindowsUtils.AddFirewallRule(port);

                        HttpListener listener = new HttpListener();
                        try {
                            // Use * wildcard (requires Admin)
                            listener.Prefixes.Add($"http://*:{port}/");
                            listener.Start();
                        }
                        catch (HttpListenerException) {
                            // Fallback 1: Try + only
                            try {
                                // Each binding attempt gets a new listener; the one that failed to
                                // start is closed first.
                                listener.Close();
                                listener = new HttpListener();
                                listener.Prefixes.Add($"http://+:{port}/");
                                listener.Start();
                            }
                            catch (HttpListenerException ex2) {
                                LogManager.Log($"Broad prefixes failed for port {port} (Code {ex2.ErrorCode}). Using specific IP fallbacks...");
                                
                                // Fallback 2: Specific bindings (Works on non-admin for localhost)
                                try {
                                    listener.Close();
                                    listener = new HttpListener();
                                    // Explicitly add localhost and 127.0.0.1
                                    listener.Prefixes.Add($"http://localhost:{port}/");
                                    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                                    
                                    // Also try to add local IP if found
                                    try {
                                        var host = Dns.GetHostEntry(Dns.GetHostName());
                                        foreach (var ip in host.AddressList) {
                                            if (ip.AddressFamily == AddressFamily.InterNetwork) {
                                                string prefix = $"http://{ip}:{port}/";
                                                if (!listener.Prefixes.Contains(prefix)) 
                                                    listener.Prefixes.Add(prefix);
                                            }
                                        }
                                    } catch {}

                                    try { listener.Start(); }
                                    catch (HttpListenerException) {
                                        // Numeric addresses need a URL reservation, so without
                                        // admin rights only localhost binds.
                                        listener.Close();
                                        listener = new HttpListener();
                                        listener.Prefixes.Add($"http://localhost:{port}/");
                                        listener.Start();
                                    }
                                }
                                catch (Exception fallbackError) {
                                    LogManager.Log($"Critical: Failed to start listener on port {port} even with fallbacks: {fallbackError.Message}");
                                    throw; // Re-throw to trigger the outer retry/fail logic
                                }
                            }
                        }
                        
                        // Only a started listener is recorded, which lets Stop close it; Listen
                        // then runs on its own task and the retry loop ends.
                        lock(listeners) { listeners.Add(listener); }
                        _ = Task.Run(() => Listen(listener, printerName));
                        
                        LogManager.Log($"Server for [{printerName}] started on port {port}");
                        break; // Success!
                    }
                    catch (Exception ex) 
                    {
                        attempts++;
                        LogManager.Log($"Listener Error on port {port} (Attempt {attempts}/5): {ex.Message}");
                        if (attempts >= 5) LogManager.LogError("PORT_CRITICAL_FAILURE", ex, false);
                        await Task.Delay(2000); // Wait 2s before retry
                    }
                }
            });
        }

        /// <summary>
        /// Each accepted context is processed on a separate task, so a slow print job does not
        /// block the next request. Exceptions, including the one raised when Stop closes the
        /// listener, are swallowed before IsListening is checked again.
        /// </summary>
        private async Task Listen(HttpListener listener, string printerName)
        {
            while (listener.IsListening)
            {
                try {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => ProcessRequest(context, printerName));
                }
                catch { }
            }
        }

        /// <summary>
        /// The CORS headers let browser pages from any origin post here. An OPTIONS preflight gets
        /// an empty default response, a POST is printed, and any other method gets a JSON readiness
        /// message naming the printer.
        /// </summary>
        private async Task ProcessRequest(HttpListenerContext context, string printerName)
        {
            var req = context.Request;
            var res = context.Response;

            LogManager.Log($"[LocalSrv] Incoming {req.HttpMethod} request for {printerName} from {req.RemoteEndPoint}");

            // CORS Headers
            res.Headers.Add("Access-Control-Allow-Origin", "*");
            res.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type, SOAPAction");

            if (req.HttpMethod == "OPTIONS") { res.Close(); return; }

            try
            {
                if (req.HttpMethod == "POST")
                {
                    await HandleUniversalRequest(req, res, printerName);
                }
                else
                {
                   await SendJsonResponse(res, new { status = "active", printer = printerName, message = "GarriTro IoT Hub is Ready" });
                   try { res.Close(); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogManager.LogError("LocalSrv.ProcessRequest", ex, true);
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8; an empty body closes the response and prints nothing.
        /// Closing before printing means the client never waits on the printer and never learns of
        /// print errors. The first non-space character picks the path: '&lt;' for XML, '{' for
        /// JSON, anything else for raw text.
        /// </summary>
        private async Task HandleUniversalRequest(HttpListenerRequest req, HttpListenerResponse res, string printerName)
        {
            string body = "";
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();

            if (string.IsNullOrEmpty(body)) { try { res.Close(); } catch { } return; }

            string trimmedBody = body.Trim();
            
            // 1. Always send a success response immediately
            // If it's ePos/XML, differentiate the response format
            if (trimmedBody.StartsWith("<"))
            {
                // Standard ePos success XML response
                var data = Encoding.UTF8.GetBytes(EPOS_SUCCESS_RESPONSE);
                res.ContentType = "text/xml; charset=utf-8";
                res.StatusCode = 200;
                await res.OutputStream.WriteAsync(data, 0, data.Length);
            }
            else
            {
                // Default JSON response for Web/WP
                await SendJsonResponse(res, new { status = "success" });
            }

            // 2. Close the response stream so the POS app knows we are done
            try { res.Close(); } catch { }

            // 3. Process the print job
            if (trimmedBody.StartsWith("<"))
            {
                // XML/ePos detected - Could be Image or Text data
                LogManager.Log($"[Logic] XML/ePos Request Detected for {printerName}");
                // The first image element wins. The text elements are tried only when there is no
                // image or it cannot be parsed, and if both yield nothing, nothing prints even
                // though success was already sent.
                var imgData = ExtractImageFromEposXml(trimmedBody);
                if (imgData != null)
                {
                    LogManager.Log($"[Action] Printing Image ({imgData.Width}x{imgData.Height}) for {printerName}");
                    await PrinterManager.Print(printerName, imgData.Base64, true, PrinterManager.PrinterType.Standard, "image", imgData.Width, imgData.Height);
                }
                else
                {
                    // Try text extraction
                    string extractedText = ExtractTextFromEposXml(trimmedBody);
                    if (!string.IsNullOrEmpty(extractedText))
                    {
                        LogManager.Log($"[Action] Printing ePos Text content for {printerName}");
                        await PrinterManager.Print(printerName, extractedText, true, PrinterManager.PrinterType.EscPos, "epos", 0, 0);
                    }
                }
            }
            else if (trimmedBody.StartsWith("{"))
            {
                // Native JSON attempt
                LogManager.Log($"[Logic] JSON Request Detected for {printerName}");
                try {
                    var printReq = JsonConvert.DeserializeObject<PrintRequest>(trimmedBody);
                    if (printReq != null) {
                        LogManager.Log($"[Action] Printing JSON job Type: {printReq.job_type}");
                        // job_type "text" selects the EscPos type and any other value the Standard
                        // type; content is passed unchanged.
                        await PrinterManager.Print(printerName, printReq.content, true, printReq.job_type == "text" ? PrinterManager.PrinterType.EscPos : PrinterManager.PrinterType.Standard, printReq.job_type);
                    }
                } catch (JsonException) { 
                    // Invalid JSON that starts with '{' is printed as raw text, using the
                    // untrimmed body.
                    LogManager.Log($"[Action] JSON parsing failed, falling back to Plain Text");
                    await PrinterManager.Print(printerName, body, true, PrinterManager.PrinterType.EscPos, "text"); 
                }
            }
            else
            {
                // RAW TEXT / Receipt detected
                LogManager.Log($"[Logic] Plain Text Request Detected for {printerName}");
                await PrinterManager.Print(printerName, body, true, PrinterManager.PrinterType.EscPos, "text");
            }
        }

        private class EposImageData { public string Base64; public int Width; public int Height; }
        /// <summary>
        /// Returns the trimmed inner text of the first element named image as Base64, with its
        /// width and height attributes defaulting to 576 and 0. For example, &lt;image width="384"
        /// height="200"&gt;AAA=&lt;/image&gt; gives 384x200. Malformed XML or a non-numeric size
        /// returns null.
        /// </summary>
        private EposImageData ExtractImageFromEposXml(string xml)
        {
            try {
                XmlDocument doc = new XmlDocument(); doc.LoadXml(xml);
                var imgNode = doc.GetElementsByTagName("image")[0];
                if (imgNode != null) return new EposImageData { Base64 = imgNode.InnerText.Trim(), Width = int.Parse(imgNode.Attributes["width"]?.Value ?? "576"), Height = int.Parse(imgNode.Attributes["height"]?.Value ?? "0") };
            } catch { }
            return null;
        }

        /// <summary>
        /// Joins the inner text of every text element in document order and trims the result, so
        /// "Total: " and "5.00\n" give "Total: 5.00"; malformed XML gives an empty string.
        /// </summary>
        private string ExtractTextFromEposXml(string xml)
        {
            try {
                var sb = new StringBuilder();
                XmlDocument doc = new XmlDocument(); doc.LoadXml(xml);
                var textNodes = doc.GetElementsByTagName("text");
                foreach (XmlNode node in textNodes) {
                    sb.Append(node.InnerText);
                }
                return sb.ToString().Trim();
            } catch { return ""; }
        }

        /// <summary>
        /// Sets status 200 and writes the JSON but does not close the response, which is left to
        /// the caller; errors are ignored.
        /// </summary>
        private async Task SendJsonResponse(HttpListenerResponse res, object data)
        {
            try {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                res.ContentType = "application/json"; res.StatusCode = 200;
                await res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            } catch { }
        }

        /// <summary>
        /// Body of a JSON job: job_type chooses the printer type and content is the data printed.
        /// </summary>
        private class PrintRequest { public string job_type { get; set; } public string content { get; set; } }
    }
}
