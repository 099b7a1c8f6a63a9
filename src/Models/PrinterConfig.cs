/*
 * Per-printer settings read by LocalServer: each enabled entry gets an HTTP listener on LocalPort,
 * and its jobs are sent to PrinterName.
 */
namespace VeltaVo.Models
{
    public class PrinterConfig
    {
        public string PrinterName { get; set; }
        public int LocalPort { get; set; }
        public bool IsEnabled { get; set; } = true;
        public int PrinterIndex { get; set; }
        public string LocalIp { get; set; }
    }
}
