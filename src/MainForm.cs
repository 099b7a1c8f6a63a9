/*
 * Runs the main window and tray icon that let a user pick installed printers, give each one a
 * port, and keep that list in step with a LocalServer and a JSON file. The constructor builds the
 * grid, then loads installed printers, the saved list and the licence state, in that order, so the
 * server starts with the saved enabled printers. printerConfigs is the one list shared by the grid
 * binding, the file and the server: every add, delete or cell edit changes it and then goes
 * through SavePrinterDataAndRestart. Licence calls run on worker tasks and come back to the UI
 * thread through Invoke before UpdateUI touches any control.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading.Tasks;
using VeltaVo.Licensing;
using VeltaVo.UI;
using VeltaVo.Networking;
using VeltaVo.Models;
using VeltaVo.Core;
using System.Drawing.Printing;
using Newtonsoft.Json;
using System.IO;
using VeltaVo.Utils;
using System.Linq;
using System.ComponentModel;

namespace VeltaVo
{
    public class MainForm : Form
    {
        /// <summary>
        /// Stays visible while the window is hidden, so it is the way back to the form after the
        /// user closes it.
        /// </summary>
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Null until LoadSettings runs, so SavePrinterDataAndRestart checks for null before
        /// passing printers to it.
        /// </summary>
        private LocalServer localServer;
        private string apiUrl = "https://garritro.example/DirectPrint";

        private int syncClickCount = 0;
        private DateTime lastSyncClick = DateTime.MinValue;

        /// <summary>
        /// While set, grid value changes are not saved or pushed to the server.
        /// </summary>
        private bool _isInternalChange = false;
        private BindingSource printerBindingSource = null;
        /// <summary>
        /// The same list object must back the grid, the file and the server; LoadPrintersFromConfig
        /// replaces it and points the binding source at the new list.
        /// </summary>
        private List<PrinterConfig> printerConfigs = new List<PrinterConfig>();
        /// <summary>
        /// Guards LoadSettings against a nested call, which would otherwise create and start a
        /// second LocalServer.
        /// </summary>
        private bool _isLoadingSettings = false;
        /// <summary>
        /// Beside the executable, so a start from another folder, such as the logon task's, finds
        /// the same list.
        /// </summary>
        private static readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printers_config.json");

        private IContainer components = null;
        private CheckedListBox chkPrinters;
        private Button exit;
        private CheckBox chkArabic;
        private Label lblStatus;
        private Label lblIP;
        private Label lblHWID;
        private Button btnActivate;
        private DataGridView dgvPrinters;
        private Button btnAddPrinter;
        private ListBox cmbSystemPrinters;
        private Button btnBuy;
        private Label lblTotalPrinters;
        private TextBox txtContent;
        private CheckBox chkAutoStart;
        private Button btnSync;
        private Label label1;
        private Label label2;

        public MainForm()
        {
            // This setting applies to the whole process, so every later HttpClient request can use
            // TLS 1.0, 1.1 or 1.2.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;

            // Ensure Admin
            WindowsUtils.EnsureAdmin();

            InitializeComponent();

            // Initialize Binding Source
            printerBindingSource = new BindingSource();
            // The binding source holds the current list object; adding to or removing from a
            // List<T> raises no change events, so callers must call ResetBindings afterwards.
            printerBindingSource.DataSource = printerConfigs;

           
            


            dgvPrinters.DataSource = printerBindingSource;

            // Auto startup has already been initialized - Disabling checkBox
            try
            {
                // We still ensure it's registered on load in case it was deleted by the user
                if (!WindowsUtils.IsStartupEnabled()) WindowsUtils.SetStartup(true);
            }
            catch (Exception ex) 
            { 
                // A failure here is only logged, so the form still opens when the startup entry
                // cannot be read or written.
                LogManager.LogError("AutoStartupInit", ex, false); 
            }
            
            chkAutoStart.Visible = false; // Hide the checkbox as startup is now forced

            SetupTray();
            SetupGridColumns(); // Wire up events BEFORE loading data
            LoadSystemPrintersToCombo();
            LoadPrintersFromConfig();
            LoadSettings();
            UpdateUI();

            // Wire up reactive usage update callback
            UsageTracker.OnUsageChanged = () =>
            {
                // Invoke needs a window handle, so usage changes raised before the handle exists
                // are dropped and the labels are refreshed later by the other UpdateUI calls.
                if (this.IsHandleCreated)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        UpdateUI();
                    }));
                }
            };

            btnBuy.Click += (s, e) =>
            {
                // A null or empty key means the user entered nothing, and no activation is
                // attempted.
                string key = ActivationInput.Show(HwidProvider.GetHWID());
                if (!string.IsNullOrEmpty(key))
                {
                    // The activation runs off the UI thread, and its result is shown through
                    // Invoke because MessageBox and UpdateUI must run on the UI thread.
                    Task.Run(async () =>
                    {
                        var res = await ActivationManager.ActivateOffline(key);
                        this.Invoke(new MethodInvoker(() =>
                        {
                            MessageBox.Show(res.message, res.status == "success" ? "Success" : "Error");
                            UpdateUI();
                        }));
                    });
                }
            };

            btnSync.Click += async (s, e) =>
            {
                 // The button stays disabled until the sync task finishes, so clicks cannot start
                 // overlapping syncs.
                 btnSync.Enabled = false;
                 btnSync.Text = "...";
                 // ManualSync does its own Invoke for UpdateUI and the failure message, so it can
                 // safely run on a worker thread.
                 await Task.Run(async () => await ManualSync());
                 btnSync.Enabled = true;
                 btnSync.Text = "تحديث / Sync";
            };

            btnAddPrinter.Click += (s, e) => AddSelectedPrinter();

            // Auto-update on checkbox change or name edit
            dgvPrinters.CellValueChanged += (s, e) => {
                // Any committed cell edit, including the On checkbox or the Port value, rewrites
                // the file and resends the enabled printers to the server.
                if (_isInternalChange) return;
                SavePrinterDataAndRestart(); 
            };

            // Commit checkbox changes immediately so CellValueChanged fires right away
            dgvPrinters.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Without this commit a checkbox change stays pending until the cell loses focus,
                // so enabling or disabling a printer would not take effect on click.
                if (dgvPrinters.CurrentCell is DataGridViewCheckBoxCell && dgvPrinters.IsCurrentCellDirty)
                {
                    dgvPrinters.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };

            // Handle DataError to prevent crashes
            dgvPrinters.DataError += (s, e) =>
            {
                // Stops the grid from showing its own error dialog, for example when Port text
                // cannot be turned into the LocalPort value; the bad value is not stored and only
                // a log line is written.
                e.ThrowException = false;
                LogManager.Log("Grid DataError: " + e.Exception?.Message);
            };
        }

        

        private void SetupGridColumns()
        {
             // AutoGenerateColumns = false ensures we only use our explicit columns
             dgvPrinters.AutoGenerateColumns = false; 

             // Clearing first means calling this again does not add duplicate columns.
             dgvPrinters.Columns.Clear();
             
             // 1. Enabled (Checkbox)
             var colEnabled = new DataGridViewCheckBoxColumn
             {
                 Name = "ColEnabled",
                 HeaderText = "On",
                 DataPropertyName = "IsEnabled",
                 Width = 40
             };
             // DataPropertyName ties each column to a PrinterConfig property, so edits write
             // straight into the list items.
             dgvPrinters.Columns.Add(colEnabled);

             // 2. Printer Name
             var colName = new DataGridViewTextBoxColumn
             {
                 Name = "ColName",
                 HeaderText = "Printer Name",
                 DataPropertyName = "PrinterName",
                 Width = 180,
                 ReadOnly = true 
             };
             dgvPrinters.Columns.Add(colName);

             // 3. Port
             var colPort = new DataGridViewTextBoxColumn
             {
                 Name = "ColPort",
                 HeaderText = "Port",
                 DataPropertyName = "LocalPort",
                 Width = 60
             };
             // Port is the only editable text column, because Name and IP are read-only.
             dgvPrinters.Columns.Add(colPort);

             // 4. IP
             var colIp = new DataGridViewTextBoxColumn
             {
                 Name = "ColIp",
                 HeaderText = "Local IP",
                 DataPropertyName = "LocalIp",
                 Width = 100,
                 ReadOnly = true
             };
             dgvPrinters.Columns.Add(colIp);

             // 5. Delete Button
             var btnDelete = new DataGridViewButtonColumn
             {
                 Name = "ColDelete",
                 HeaderText = "Remove",
                 Text = "❌",
                 UseColumnTextForButtonValue = true,
                 Width = 60
             };
             // With UseColumnTextForButtonValue every row shows the same button text, and clicks
             // are handled in DgvPrinters_CellContentClick.
             dgvPrinters.Columns.Add(btnDelete);

             // Hand cursor on hover for Port and IP cells
             dgvPrinters.CellMouseEnter += (s, e) =>
             {
                 if (e.RowIndex >= 0 && (e.ColumnIndex == colPort.Index || e.ColumnIndex == colIp.Index))
                     dgvPrinters.Cursor = Cursors.Hand;
             };
             dgvPrinters.CellMouseLeave += (s, e) =>
             {
                 dgvPrinters.Cursor = Cursors.Default;
             };
             // Copy printer address to clipboard on double-click
             dgvPrinters.CellDoubleClick += DgvPrinters_CellDoubleClick;
             dgvPrinters.CellContentClick += DgvPrinters_CellContentClick;
        }

        /// <summary>
        /// Copies "LocalIp:LocalPort" for the clicked row, for example an IP followed by ":1990",
        /// so another system can be pointed at that printer's port.
        /// </summary>
        private void DgvPrinters_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            try
            {
                // Only the IP column reacts; double-clicking Port would start editing that cell
                // instead.
                if (dgvPrinters.Columns[e.ColumnIndex].Name == "ColIp")
                {
                    var config = dgvPrinters.Rows[e.RowIndex].DataBoundItem as PrinterConfig;
                    if (config != null)
                    {
                        string printerAddress = $"{config.LocalIp}:{config.LocalPort}";
                        // Clipboard access needs the UI thread, which is where grid events are
                        // raised.
                        Clipboard.SetText(printerAddress);
                        MessageBox.Show(
                            $"تم نسخ عنوان الطابعة للاستخدام.\nPrinter address has been copied.",
                            "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex) { LogManager.LogError("DgvPrinters_CellDoubleClick", ex, false); }
        }

        /// <summary>
        /// Deletes the row's printer by removing its item from the bound list, rather than deleting
        /// the grid row directly.
        /// </summary>
        private void DgvPrinters_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            try
            {
                // Handle Delete Button Click
                if (dgvPrinters.Columns.Contains("ColDelete") && 
                    e.ColumnIndex == dgvPrinters.Columns["ColDelete"].Index)
                {
                    // DataBoundItem is the PrinterConfig object itself, so Remove matches it by
                    // reference even when two entries look alike.
                    var config = dgvPrinters.Rows[e.RowIndex].DataBoundItem as VeltaVo.Models.PrinterConfig;
                    if (config != null)
                    {
                        // Since DataBoundItem is the config, we can just find and remove it from the list
                        printerConfigs.Remove(config);
                        // Saving before the grid refresh means the file and the server already
                        // exclude the removed printer when the grid redraws.
                        SavePrinterDataAndRestart();
                        // Needed because removing from the List<T> does not notify the binding
                        // source.
                        this.printerBindingSource.ResetBindings(false);
                        lblTotalPrinters.Text = $"Total Printers: {printerConfigs.Count}";
                    }
                }
            }
            catch (Exception ex) { LogManager.LogError("DgvPrinters_CellContentClick", ex, false); }
        }


        private void LoadSystemPrintersToCombo()
        {
            cmbSystemPrinters.Items.Clear();
            // Lists every printer installed on this machine; if none is installed, nothing is
            // selected and Add does nothing.
            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                cmbSystemPrinters.Items.Add(p);
            }
            if (cmbSystemPrinters.Items.Count > 0) cmbSystemPrinters.SelectedIndex = 0;
        }

        private void AddSelectedPrinter()
        {
            if (cmbSystemPrinters.SelectedItem == null) return;
            string name = cmbSystemPrinters.SelectedItem.ToString();

            // Names are compared exactly, so each installed printer can be added only once.
            if (printerConfigs.Any(p => p.PrinterName == name))
            {
                MessageBox.Show("This printer is already in the list.");
                return;
            }

            // The first printer ever added gets port 1989; later ones get one more than the
            // highest existing port, so ports 1989 and 1995 give 1996 and freed ports are not
            // reused.
            int newPort = 1989;
            if (printerConfigs.Count > 0)
            {
                newPort = printerConfigs.Max(p => p.LocalPort) + 1;
            }

            // PrinterIndex is computed before Add runs, so with two existing entries the new one
            // gets index 3.
            printerConfigs.Add(new PrinterConfig { 
                PrinterName = name, 
                IsEnabled = true, 
                LocalPort = newPort,
                PrinterIndex = printerConfigs.Count + 1,
                LocalIp = GetLocalIPAddress().Split('|')[0].Trim()
            });
            // The grid refresh comes first, then the save writes the file and sends the new
            // enabled list to the server.
            printerBindingSource.ResetBindings(false);
            SavePrinterDataAndRestart();
            lblTotalPrinters.Text = $"Total Printers: {printerConfigs.Count}";
        }

        private void LoadPrintersFromConfig()
        {
            if (File.Exists(configPath))
            {
                try {
                    var json = File.ReadAllText(configPath);
                    // A file that holds JSON null gives an empty list; a read or parse error
                    // leaves the previous list in place.
                    printerConfigs = JsonConvert.DeserializeObject<List<PrinterConfig>>(json) ?? new List<PrinterConfig>();
                    if (printerBindingSource != null) printerBindingSource.DataSource = printerConfigs;
                } catch {}
            }

            // Update IPs to reflect current LAN IP
            string localIp = GetLocalIPAddress().Split('|')[0].Trim();
            // Saved IPs are overwritten with the current address on every load, so the grid shows
            // this machine's present address even if the network changed.
            foreach (var p in printerConfigs)
            {
                p.LocalIp = localIp;
            }
            printerBindingSource.ResetBindings(false);
            lblTotalPrinters.Text = $"Total Printers: {printerConfigs.Count}";
        }

        /// <summary>
        /// Writes the whole list, then passes only enabled printers to the server; a failed write
        /// skips the server update and is shown to the user.
        /// </summary>
        private void SavePrinterDataAndRestart()
        {
            try {
                File.WriteAllText(configPath, JsonConvert.SerializeObject(printerConfigs));
                var enabled = printerConfigs.Where(p => p.IsEnabled).ToList();

                if (localServer != null) localServer.UpdatePrinters(enabled);

                UpdateUI();
            } catch (Exception ex) {
                MessageBox.Show("The printer list could not be saved.\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateGridUrls()
        {
        }

        private void SetupTray()
        {
            // Open only shows the form again; Exit closes the application with no confirmation.
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open", null, (s, e) => this.Show());
            trayMenu.Items.Add("Exit", null, (s, e) => Application.Exit());

            trayIcon = new NotifyIcon();
            trayIcon.Text = "VeltaVo";
            // Falls back to the form's own icon when the executable's icon cannot be read.
            try { trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { trayIcon.Icon = this.Icon; }
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += (s, e) => this.Show();
        }

        private void LoadSettings()
        {
            if (_isLoadingSettings) return;
            _isLoadingSettings = true;

            try
            {
                // CurrentInfo is filled here, so UpdateUI calls made before this show the licence
                // state available at that point.
                ActivationManager.LoadLocal();
                // Sync non-blockingly on startup
                var info = ActivationManager.CurrentInfo;
                // The background sync starts only for a free licence with no device_id; other
                // states start without any network call.
                if (info.subscription_type == "free" && string.IsNullOrEmpty(info.device_id))
                {
                    // ContinueWith runs after the sync whatever its outcome, and Invoke returns to
                    // the UI thread to refresh the labels.
                    Task.Run(async () => await ActivationManager.SyncWithServer(apiUrl)).ContinueWith(t => {
                        this.Invoke(new MethodInvoker(() => UpdateUI()));
                    });
                }
                var enabled = printerConfigs.Where(p => p.IsEnabled).ToList();
                // The server is built from printers already loaded by LoadPrintersFromConfig,
                // which is why the constructor calls that method first.
                localServer = new LocalServer(enabled);
                localServer.Start();
                UpdateUI();
            }
            catch { }
            finally { _isLoadingSettings = false; }
        }

        /// <summary>
        /// Returns after the sync and the UI refresh; the failure message appears only when the
        /// sync fails and the licence is still free.
        /// </summary>
        public async Task ManualSync()
        {
            bool success = await ActivationManager.SyncWithServer(apiUrl);
            this.Invoke(new MethodInvoker(() => {
                UpdateUI();
                if (!success && ActivationManager.CurrentInfo.subscription_type == "free")
                {
                    MessageBox.Show("Internet connection failed. If you have an activation key, you can enter it via the Buy/Activate button.", "Sync Failed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }));
        }

        private async void btnPrint_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to Exit?\nThe program will not be able to receive or process any print requests while closed.", "Exit Confirmation", 
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                Application.Exit();
            }
        }

        private async Task SyncWithServer(int delta)
        {
            try {
                using (var client = new HttpClient()) {
                    var payload = new { device_id = ActivationManager.CurrentInfo.device_id, hwid = HwidProvider.GetHWID(), local_prints_delta = delta };
                    var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(apiUrl + "/api_sync.php", content);
                    if (response.IsSuccessStatusCode) {
                        var str = await response.Content.ReadAsStringAsync();
                        var data = JsonConvert.DeserializeObject<sync_response>(str);
                        
                        // Update local info with server data
                        var info = ActivationManager.CurrentInfo;
                        info.local_prints_used = data.local_prints_used;
                        info.cloud_prints_used = data.cloud_prints_used;
                        info.max_local_prints = data.max_local_prints;
                        info.max_cloud_prints = data.max_cloud_prints;
                        info.subscription_type = data.subscription_type;
                        info.cloud_unlimited_until = data.cloud_unlimited_until;
                        
                        ActivationManager.SaveLocal();
                        UpdateUI();
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Reads the HWID and IP again on every call and sets button text and visibility from
        /// CurrentInfo.
        /// </summary>
        private void UpdateUI()
        {
            // Status labels 
            lblHWID.Text = "System HWID: " + HwidProvider.GetHWID();
            string localIp = GetLocalIPAddress().Split('|')[0].Trim();
            lblIP.Text = "IOT HUB IP: " + localIp;

            exit.Text = "Exit / خروج";
            btnBuy.Text = "Activate / تفعيل";
            btnSync.Text = "Sync / تحديث";
            btnAddPrinter.Text = "Add / إضافة";

            var info = ActivationManager.CurrentInfo;
            if (info != null)
            {
                // Only "free" counts as the free tier; any other subscription_type is shown as
                // unlimited, and the Sync and Activate buttons are hidden.
                if (info.subscription_type == "free")
                {
                    // The label shows local_prints_used against a fixed 300, not against
                    // max_local_prints.
                    lblStatus.Text = $"Status: Free ({info.local_prints_used}/300 monthly) | طباعة مجانية";
                    lblStatus.ForeColor = Color.Orange;
                    btnSync.Visible = true;
                    btnBuy.Visible = true;
                }
                else
                {
                    lblStatus.Text = "Status: Basic (Unlimited) | تفعيل البيسك";
                    lblStatus.ForeColor = Color.Green;
                    // Hide Sync button for paid users to avoid confusion
                    btnSync.Visible = false;
                    btnBuy.Visible = false;
                }
            }
            else
            {
                lblStatus.Text = "Status: Not Registered / غير مسجل";
                lblStatus.ForeColor = Color.Red;
                btnBuy.Visible = true;
                btnSync.Visible = true;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address listed for this host name; on a machine with several
        /// adapters that may not be the LAN one. With no IPv4 address or a lookup error it returns
        /// the loopback address.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try {
                foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return ip.ToString();
                }
            } catch { }
            return "127.0.0.1";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the form so the tray icon and server keep running;
            // Application.Exit and system shutdown use other close reasons and are allowed to
            // close it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Ends the application only after the user confirms with Yes.
        /// </summary>
        private void exit_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(
                "هل أنت متأكد من اغلاق البرنامج ؟ لن تستطيع استقبال طلبات الطباعة Are you sure you've closed the program? You won't be able to receive print requests.\r\n",
                "confirm", 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Application.Exit();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The designer container and the tray icon are disposed here, so no icon stays in the
            // tray after exit; the server is a separate field and is not released here.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing) trayIcon?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer controls; chkArabic, btnActivate and txtContent are created hidden,
        /// and btnActivate, txtContent and btnSync share the same bottom-right area.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MainForm));
            this.exit = new Button();
            this.chkArabic = new CheckBox();
            this.lblStatus = new Label();
            this.lblIP = new Label();
            this.lblHWID = new Label();
            this.btnActivate = new Button();
            this.dgvPrinters = new DataGridView();
            this.btnAddPrinter = new Button();
            this.cmbSystemPrinters = new ListBox();
            this.btnBuy = new Button();
            this.lblTotalPrinters = new Label();
            this.txtContent = new TextBox();
            this.chkAutoStart = new CheckBox();
            this.btnSync = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            ((ISupportInitialize)this.dgvPrinters).BeginInit();
            this.SuspendLayout();
            // 
            // exit
            // 
            this.exit.Location = new Point(12, 361);
            this.exit.Name = "exit";
            this.exit.Size = new Size(104, 28);
            this.exit.TabIndex = 2;
            this.exit.Text = "exit";
            this.exit.UseVisualStyleBackColor = true;
            this.exit.Click += new EventHandler(this.exit_Click);
            // 
            // chkArabic
            // 
            this.chkArabic.AutoSize = true;
            this.chkArabic.Checked = true;
            this.chkArabic.CheckState = CheckState.Checked;
            this.chkArabic.Location = new Point(352, 369);
            this.chkArabic.Name = "chkArabic";
            this.chkArabic.Size = new Size(77, 17);
            this.chkArabic.TabIndex = 3;
            this.chkArabic.Text = "checkBox1";
            this.chkArabic.UseVisualStyleBackColor = true;
            this.chkArabic.Visible = false;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(9, 297);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(35, 13);
            this.lblStatus.TabIndex = 4;
            this.lblStatus.Text = "label1";
            // 
            // lblIP
            // 
            this.lblIP.AutoSize = true;
            this.lblIP.Location = new Point(339, 37);
            this.lblIP.Name = "lblIP";
            this.lblIP.Size = new Size(35, 13);
            this.lblIP.TabIndex = 6;
            this.lblIP.Text = "label1";
            // 
            // lblHWID
            // 
            this.lblHWID.AutoSize = true;
            this.lblHWID.Location = new Point(339, 9);
            this.lblHWID.Name = "lblHWID";
            this.lblHWID.Size = new Size(35, 13);
            this.lblHWID.TabIndex = 8;
            this.lblHWID.Text = "label1";
            // 
            // btnActivate
            // 
            this.btnActivate.Location = new Point(444, 361);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new Size(81, 28);
            this.btnActivate.TabIndex = 9;
            this.btnActivate.Text = "btnActivate";
            this.btnActivate.UseVisualStyleBackColor = true;
            this.btnActivate.Visible = false;
            // 
            // dgvPrinters
            // 
            this.dgvPrinters.AllowUserToAddRows = false;
            this.dgvPrinters.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvPrinters.Location = new Point(12, 131);
            this.dgvPrinters.Name = "dgvPrinters";
            this.dgvPrinters.Size = new Size(513, 135);
            this.dgvPrinters.TabIndex = 11;
            // 
            // btnAddPrinter
            // 
            this.btnAddPrinter.Location = new Point(352, 96);
            this.btnAddPrinter.Name = "btnAddPrinter";
            this.btnAddPrinter.Size = new Size(104, 28);
            this.btnAddPrinter.TabIndex = 12;
            this.btnAddPrinter.Text = "Add Printer";
            this.btnAddPrinter.UseVisualStyleBackColor = true;
            // 
            // cmbSystemPrinters
            // 
            this.cmbSystemPrinters.FormattingEnabled = true;
            this.cmbSystemPrinters.Location = new Point(12, 3);
            this.cmbSystemPrinters.Name = "cmbSystemPrinters";
            this.cmbSystemPrinters.Size = new Size(321, 121);
            this.cmbSystemPrinters.TabIndex = 13;
            // 
            // btnBuy
            // 
            this.btnBuy.Location = new Point(122, 361);
            this.btnBuy.Name = "btnBuy";
            this.btnBuy.Size = new Size(95, 28);
            this.btnBuy.TabIndex = 14;
            this.btnBuy.Text = "Buy";
            this.btnBuy.UseVisualStyleBackColor = true;
            // 
            // lblTotalPrinters
            // 
            this.lblTotalPrinters.AutoSize = true;
            this.lblTotalPrinters.Location = new Point(9, 317);
            this.lblTotalPrinters.Name = "lblTotalPrinters";
            this.lblTotalPrinters.Size = new Size(78, 13);
            this.lblTotalPrinters.TabIndex = 15;
            this.lblTotalPrinters.Text = "lblTotalPrinters";
            // 
            // txtContent
            // 
            this.txtContent.Location = new Point(444, 366);
            this.txtContent.Name = "txtContent";
            this.txtContent.Size = new Size(81, 20);
            this.txtContent.TabIndex = 16;
            this.txtContent.Visible = false;
            // 
            // chkAutoStart
            // 
            this.chkAutoStart.AutoSize = true;
            this.chkAutoStart.Checked = true;
            this.chkAutoStart.CheckState = CheckState.Checked;
            this.chkAutoStart.Location = new Point(222, 373);
            this.chkAutoStart.Name = "chkAutoStart";
            this.chkAutoStart.Size = new Size(77, 17);
            this.chkAutoStart.TabIndex = 17;
            this.chkAutoStart.Text = "checkBox1";
            this.chkAutoStart.UseVisualStyleBackColor = true;
            // 
            // btnSync
            // 
            this.btnSync.Location = new Point(431, 361);
            this.btnSync.Name = "btnSync";
            this.btnSync.Size = new Size(94, 28);
            this.btnSync.TabIndex = 18;
            this.btnSync.Text = "Refresh";
            this.btnSync.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = Color.ForestGreen;
            this.label1.Location = new Point(219, 286);
            this.label1.Name = "label1";
            this.label1.Size = new Size(298, 13);
            this.label1.TabIndex = 19;
            this.label1.Text = "انقر نقراً مزدوجاً على العنوان لنسخ عنوان الطابعة مع رقم المنفذ";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = Color.ForestGreen;
            this.label2.Location = new Point(9, 269);
            this.label2.Name = "label2";
            this.label2.Size = new Size(390, 13);
            this.label2.TabIndex = 20;
            this.label2.Text = "Double‑click the address to copy the printer address along with the port number";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ButtonHighlight;
            this.ClientSize = new Size(561, 401);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnSync);
            this.Controls.Add(this.chkAutoStart);
            this.Controls.Add(this.txtContent);
            this.Controls.Add(this.lblTotalPrinters);
            this.Controls.Add(this.btnBuy);
            this.Controls.Add(this.cmbSystemPrinters);
            this.Controls.Add(this.btnAddPrinter);
            this.Controls.Add(this.dgvPrinters);
            this.Controls.Add(this.btnActivate);
            this.Controls.Add(this.lblHWID);
            this.Controls.Add(this.lblIP);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.chkArabic);
            this.Controls.Add(this.exit);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "MainForm";
            this.Text = "GarriTro";
            ((ISupportInitialize)this.dgvPrinters).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Newtonsoft fills these properties by matching JSON keys to their names; keys that are
        /// missing leave the defaults, 0 or null.
        /// </summary>
        private class sync_response {
            public int local_prints_used { get; set; }
            public int max_local_prints { get; set; }
            public int cloud_prints_used { get; set; }
            public int max_cloud_prints { get; set; }
            public string subscription_type { get; set; }
            /// <summary>
            /// Nullable, so a null or absent value in the reply does not break deserialization.
            /// </summary>
            public DateTime? cloud_unlimited_until { get; set; }
        }
    }
}
