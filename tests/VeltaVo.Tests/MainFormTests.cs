/*
 * Drives MainForm through its named controls, and through private members by reflection where no
 * control exposes them. Each test starts from a new window with no saved printer list and no
 * activation file, run from the temp folder. Adding printers should give ports from 1989 upward,
 * save them to printers_config.json beside the program and open their listeners. Unticking or
 * deleting a row should save and close its port, and the tests also check the labels and what
 * closing does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using VeltaVo.Models;
using VeltaVo.Networking;
using Xunit;

namespace VeltaVo.Tests
{
    /// <summary>
    /// Drives the main window under Xvfb. No path here shows a MessageBox.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Reaches MainForm's private fields and handlers.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printers_config.json");
        /// <summary>
        /// Restored in Dispose, since the constructor changes the working folder for the whole
        /// process.
        /// </summary>
        private readonly string startFolder = Environment.CurrentDirectory;
        private readonly MainForm form;

        public MainFormTests()
        {
            // The test thread pumps no messages, so awaits must not post back to it.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Started from another folder, as the logon task does: the list stays beside the program.
            Environment.CurrentDirectory = Path.GetTempPath();
            // Removing the file from both folders lets Saved() prove the list is written beside
            // the program, not in the working folder.
            File.Delete("printers_config.json");
            File.Delete(ConfigPath);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "activation.dat"));
            form = new MainForm();
            form.Show();
            // Lets the form finish loading before any control is used.
            Application.DoEvents();
        }

        public void Dispose()
        {
            // Closing the window leaves the hub and the tray icon running, as in the program.
            ((LocalServer)typeof(MainForm).GetField("localServer", Private).GetValue(form)).Stop();
            ((NotifyIcon)typeof(MainForm).GetField("trayIcon", Private).GetValue(form)).Dispose();
            form.Dispose();
            // The hook is static, so it is cleared for later tests.
            Utils.UsageTracker.OnUsageChanged = null;
            Environment.CurrentDirectory = startFolder;
        }

        /// <summary>
        /// Searches child controls recursively; Single throws unless exactly one control has the
        /// name.
        /// </summary>
        private T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Selects a system printer and clicks Add, then pumps messages so the work started by the
        /// click finishes.
        /// </summary>
        private void Add(string printer)
        {
            Find<ListBox>("cmbSystemPrinters").SelectedItem = printer;
            Find<Button>("btnAddPrinter").PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Reads the list from the program folder on each call, so it shows what was last saved.
        /// </summary>
        private static List<PrinterConfig> Saved() => JsonConvert.DeserializeObject<List<PrinterConfig>>(File.ReadAllText(ConfigPath));

        [Fact]
        public async Task Add_GivesPortsFrom1989_SavesAndOpensThem()
        {
            Assert.Contains("POS-80", Find<ListBox>("cmbSystemPrinters").Items.Cast<string>());
            Add("POS-80");
            Add("Office-Laser");

            // The first printer gets 1989 and the next 1990, in the order added.
            Assert.Equal(new[] { 1989, 1990 }, Saved().Select(p => p.LocalPort));
            Assert.Equal(new[] { "POS-80", "Office-Laser" }, Saved().Select(p => p.PrinterName));
            Assert.Equal("Total Printers: 2", Find<Label>("lblTotalPrinters").Text);
            Assert.True(await Printed.Answers(1989));
            Assert.True(await Printed.Answers(1990));
        }

        [Fact]
        public async Task EditOnBox_SavesAndClosesThePort()
        {
            Add("POS-80");
            Assert.True(await Printed.Answers(1989));

            // Changing the cell value alone, with no save click, must update the file and stop the
            // listener.
            Find<DataGridView>("dgvPrinters").Rows[0].Cells["ColEnabled"].Value = false;

            Assert.False(Saved().Single().IsEnabled);
            Assert.False(await Printed.Answers(1989, 1));
        }

        [Fact]
        public async Task Remove_DropsRowFileEntryAndPort()
        {
            Add("POS-80");
            Add("Office-Laser");
            Assert.True(await Printed.Answers(1989));
            var grid = Find<DataGridView>("dgvPrinters");

            // Calls the private click handler as if the delete cell of row 0 were clicked.
            typeof(MainForm).GetMethod("DgvPrinters_CellContentClick", Private)
                .Invoke(form, new object[] { grid, new DataGridViewCellEventArgs(grid.Columns["ColDelete"].Index, 0) });

            Assert.Equal(1, grid.Rows.Count);
            Assert.Equal("Office-Laser", Saved().Single().PrinterName);
            Assert.Equal("Total Printers: 1", Find<Label>("lblTotalPrinters").Text);
            Assert.False(await Printed.Answers(1989, 1));
            Assert.True(await Printed.Answers(1990));
        }

        [Fact]
        public void Status_ShowsHwidAndFreeCount()
        {
            // The HWID is shown as 16 uppercase hexadecimal characters.
            Assert.Matches("^System HWID: [0-9A-F]{16}$", Find<Label>("lblHWID").Text);
            // A fresh activation state shows the free tier with 0 of 300 prints used.
            Assert.StartsWith("Status: Free (0/300 monthly)", Find<Label>("lblStatus").Text);
        }

        [Fact]
        public void Closing_HidesTheWindow()
        {
            // Closing hides the form instead of disposing it.
            form.Close();
            Application.DoEvents();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
        }
    }
}
