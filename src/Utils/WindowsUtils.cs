/*
 * Wraps the Windows tools the program needs: an administrator check, an elevated relaunch, an
 * inbound TCP firewall rule per listening port via netsh, and start at logon as either a scheduled
 * task or, in AutoStart, a per-user Run registry value.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using VeltaVo.Core;

namespace VeltaVo.Utils
{
    public static class WindowsUtils
    {
        private const string AppName = "VeltaVo";

        public static bool IsRunAsAdmin()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Creates or replaces (/F) a logon task at the highest run level that starts the
        /// executable 10 seconds after logon, or deletes that task. Failures to launch schtasks are
        /// logged as errors, while schtasks' own failures appear only as the logged exit code.
        /// </summary>
        public static void SetStartup(bool startApp)
        {
            try
            {
                string exePath = Application.ExecutablePath;

                if (startApp)
                {
                    // Create high-privilege logon task
                    RunSchtasks($"/Create /F /RL HIGHEST /SC ONLOGON /TN \"{AppName}\" /TR \"\\\"{exePath}\\\"\" /DELAY 0000:10");
                }
                else
                {
                    // Remove High-priority task
                    RunSchtasks($"/Delete /F /TN \"{AppName}\"");
                }
            }
            catch (Exception ex) { LogManager.LogError("SetStartup", ex, false); }
        }

        /// <summary>
        /// Exit code 0 from the query means the task exists. Output is read to the end before
        /// waiting, so a full pipe cannot stall the child process. Any exception counts as
        /// disabled.
        /// </summary>
        public static bool IsStartupEnabled()
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks", $"/Query /TN \"{AppName}\"") { 
                    WindowStyle = ProcessWindowStyle.Hidden, 
                    CreateNoWindow = true, 
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        private static void RunSchtasks(string args)
        {
            var p = Process.Start(new ProcessStartInfo("schtasks", args) { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false });
            p?.WaitForExit();
            LogManager.Log($"schtasks {args} => ExitCode: {p?.ExitCode}");
        }

        /// <summary>
        /// When not elevated, relaunches the executable with the runas verb, which prompts for
        /// elevation, then exits this instance whether or not the relaunch started. If the relaunch
        /// is refused, the message box is shown first.
        /// </summary>
        public static void EnsureAdmin()
        {
            if (!IsRunAsAdmin())
            {
                var proc = new ProcessStartInfo();
                proc.UseShellExecute = true;
                proc.WorkingDirectory = Environment.CurrentDirectory;
                proc.FileName = Application.ExecutablePath;
                proc.Verb = "runas"; 
                try
                {
                    Process.Start(proc);
                }
                catch
                {
                    MessageBox.Show("This application requires administrator privileges to bind to network ports.", "Admin Rights Required", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Application.Exit();
            }
        }

        /// <summary>
        /// Returns silently without admin rights. netsh is started with a rule name derived from
        /// the port and is not waited for.
        /// </summary>
        public static void AddFirewallRule(int port)
        {
            if (!IsRunAsAdmin()) return;
            try
            {
                string ruleName = $"{AppName}_Port_{port}";
                string args = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={port}";
                
                var psi = new ProcessStartInfo("netsh", args) { 
                    WindowStyle = ProcessWindowStyle.Hidden, 
                    CreateNoWindow = true, 
                    UseShellExecute = false 
                };
                Process.Start(psi);
                LogManager.Log($"Firewall rule added for port {port}");
            }
            catch (Exception ex) { LogManager.LogError("AddFirewallRule", ex, false); }
        }
    }

    /// <summary>
    /// Per-user alternative to the logon task: a Run value under HKEY_CURRENT_USER holding the
    /// executable path.
    /// </summary>
    public class AutoStart
    {
        private static string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static string appName = "VeltaVo";

        /// <summary>
        /// Errors, such as a missing Run key, are ignored; disabling when no value exists does not
        /// throw.
        /// </summary>
        public static void Set(bool enable)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(runKey, true))
                {
                    if (enable)
                        key.SetValue(appName, Application.ExecutablePath);
                    else
                        key.DeleteValue(appName, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// True when the value exists, whatever path it holds.
        /// </summary>
        public static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(runKey, false))
            {
                return key.GetValue(appName) != null;
            }
        }
    }
}
