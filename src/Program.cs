/*
 * Runs the main form only if no other running copy holds the named mutex; a second copy exits
 * without opening a window.
 */
using System;
using System.Windows.Forms;

namespace VeltaVo
{
    static class Program
    {
        private static System.Threading.Mutex mutex = new System.Threading.Mutex(true, "{VeltaVo-Unique-ID}");

        [STAThread]
        static void Main()
        {
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                mutex.ReleaseMutex();
            }
        }
    }
}
