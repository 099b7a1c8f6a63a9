/*
 * Sends bytes unchanged to a printer as one RAW document through the Windows spooler API
 * (winspool.Drv), so ESC/POS commands reach the printer without a driver rendering them.
 */
using System;
using System.Runtime.InteropServices;

namespace VeltaVo.Core
{
    /// <summary>
    /// Holds no state; each call opens, uses and closes its own printer handle, so calls do not
    /// share spooler resources.
    /// </summary>
    public class RawPrinterHelper
    {
        /// <summary>
        /// Sequential layout maps fields by position, so their order must match the native
        /// DOC_INFO_1 structure that StartDocPrinter reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The ANSI "A" entry points match the LPStr fields, and SetLastError keeps each call's
        /// Win32 error code for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Returns true only when every spooler step succeeded and all bytes were written. A
        /// failed step is logged with the Win32 error code and the document is closed.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            IntPtr hPrinter;
            bool success = false;
            // Records the last spooler call attempted, so the log names the step where the
            // sequence stopped, or WritePrinter when the write failed.
            string step = "OpenPrinter";
            var di = new DOCINFOA { pDocName = "VeltaVo Document", pDataType = "RAW" };

            if (OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                step = "StartDocPrinter";
                // Level 1 tells the spooler to read di as DOC_INFO_1.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    step = "StartPagePrinter";
                    if (StartPagePrinter(hPrinter))
                    {
                        step = "WritePrinter";
                        // WritePrinter takes a native pointer, so the managed array is copied into
                        // unmanaged memory, which the finally block frees even if the copy throws.
                        IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
                        try
                        {
                            Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);
                            // A short write counts as failure: sending 100 bytes with 60 written
                            // returns false.
                            success = WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out int written) && written == bytes.Length;
                        }
                        finally { Marshal.FreeCoTaskMem(pUnmanagedBytes); }
                        // Each End or Close call runs only when its matching Start or Open call
                        // succeeded, in reverse order; their results are ignored and cannot change
                        // success.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }

            // Runs for any failure, including a short write that set no Win32 error.
            if (!success)
                LogManager.Log($"[RawPrinterHelper] {step} failed for '{printerName}' (Win32 error {Marshal.GetLastWin32Error()}).");
            return success;
        }
    }
}
