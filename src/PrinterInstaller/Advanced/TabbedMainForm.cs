/*
 * Builds a two-tab printer installer. The drivers tab scans INF files in the current directory
 * into driverMap and a model combo box. It can also export a copy of the running executable with a
 * key=value config. The install tab creates a raw TCP/IP port for the entered address and runs the
 * printui driver install with the chosen or configured model. On Load, LoadEmbeddedConfig rescans
 * INFs and, when a config sits beside a suitably named executable, marks the instance as exported,
 * prefills options and may queue an automatic install. Copies that are neither exported nor named
 * with the export prefix hide the install tab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows.Forms;

namespace PrinterInstaller.Advanced
{
    public class TabbedMainForm : Form
    {
        private TabControl tabControl;
        private TabPage tabInstall, tabDrivers;

        private TextBox ipInput;
        private Button installButton;
        private ProgressBar installProgress;
        private CheckBox checkOpenProperties;
        private CheckBox checkOpenPreferences;
        private CheckBox checkSetAsDefault;

        private ListBox infListBox;
        private ComboBox driverSelector;
        private Button scanButton;

        private PictureBox logoBox;
        private Label companyLabel;
        private LinkLabel websiteLink;
        private Panel footerPanel;

        /// <summary>
        /// Values read from the export config. When model and INF are both set, InstallPrinter uses
        /// them instead of the combo selection.
        /// </summary>
        private string embeddedModel = null, embeddedInf = null, embeddedIP = null, embeddedMode = "manual";
        /// <summary>
        /// True only for MODE=auto with a non-blank IP. It silences validation dialogs and makes a
        /// successful install exit the application.
        /// </summary>
        private bool autoInstallMode = false;
        /// <summary>
        /// Set only by LoadEmbeddedConfig once a config is accepted. The Load handler keeps the
        /// install tab when this is set or the executable name carries the export prefix.
        /// </summary>
        private bool isExportedInstance = false;

        public TabbedMainForm()
        {
            this.Text = "科宇印表機安裝工具（進階版）";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(600, 520);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            try
            {
                // A missing resource yields null and is skipped, and icon decoding errors are
                // swallowed, so the form still opens with the default icon.
                var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrinterInstaller_Advanced.Resources.00keyu.ico");
                if (iconStream != null) this.Icon = new Icon(iconStream);
            }
            catch { }

            tabControl = new TabControl() { Dock = DockStyle.Fill };
            tabInstall = new TabPage("1. 安裝印表機");
            tabDrivers = new TabPage("2. 驅動程式管理");
            tabControl.TabPages.Add(tabInstall);
            tabControl.TabPages.Add(tabDrivers);

            footerPanel = new Panel() { Height = 60, Dock = DockStyle.Bottom, BackColor = Color.WhiteSmoke };
            // The Fill control is added before the Bottom-docked footer so the footer takes its
            // 60-pixel strip and the tabs fill the rest.
            this.Controls.Add(tabControl);
            this.Controls.Add(footerPanel);

            InitInstallTab();
            InitDriversTab();
            AddCompanyInfo();

            this.Load += (s, e) =>
            {
                // Runs first so isExportedInstance is known before deciding whether to drop the
                // install tab; the controls it writes into already exist.
                LoadEmbeddedConfig();

				// 若非匯出檔，隱藏第一頁
				string exeName = Path.GetFileName(Application.ExecutablePath).ToLower();
				if (!isExportedInstance && !exeName.Contains("驅動安裝"))
				{
					tabControl.TabPages.Remove(tabInstall);
					tabDrivers.Show();
				}
			};

            // 自動安裝（支援匯出與單機安裝）
            if (autoInstallMode && isExportedInstance && Path.GetFileName(Application.ExecutablePath).ToLower().Contains("("))
            {
                this.Shown += (s, e) => installButton.PerformClick();
            }
        }


        private void InitInstallTab()
        {
            Label ipLabel = new Label() { Text = "輸入印表機 IP：", Location = new Point(20, 30), AutoSize = true };
            ipInput = new TextBox() { Location = new Point(150, 25), Width = 250 };

            installButton = new Button() { Text = "安裝印表機", Location = new Point(420, 23), Width = 130 };
            installProgress = new ProgressBar() { Location = new Point(20, 70), Width = 530, Height = 25, Minimum = 0, Maximum = 100, Value = 0 };

            GroupBox optionGroup = new GroupBox()
            {
                Text = "安裝後選項",
                Location = new Point(20, 110),
                Size = new Size(530, 100),
                BackColor = Color.White
            };

            checkOpenProperties = new CheckBox()
            {
                Text = "開啟印表機內容（可更改名稱）",
                Location = new Point(15, 25),
                AutoSize = true
            };

            checkOpenPreferences = new CheckBox()
            {
                Text = "開啟偏好設定（預設列印選項）",
                Location = new Point(15, 45),
                AutoSize = true
            };

            checkSetAsDefault = new CheckBox()
            {
                Text = "設為預設印表機",
                Location = new Point(15, 65),
                AutoSize = true,
                Checked = true
            };

            optionGroup.Controls.Add(checkOpenProperties);
            optionGroup.Controls.Add(checkOpenPreferences);
            optionGroup.Controls.Add(checkSetAsDefault);

            installButton.Click += InstallPrinter;

            tabInstall.Controls.AddRange(new Control[] {
                ipLabel, ipInput, installButton, installProgress, optionGroup
            });
        }

        // 驅動選擇與匯出控制項區塊
        private void InitDriversTab()
        {
            scanButton = new Button() { Text = "掃描 INF", Location = new Point(20, 20) };
            scanButton.Click += ScanInfFiles;

            infListBox = new ListBox() { Location = new Point(20, 60), Size = new Size(530, 120) };
			
			// 篩選欄位
			Label filterLabel = new Label() { Text = "篩選：", Location = new Point(20, 203), Size = new Size(50, 23), TextAlign = ContentAlignment.MiddleLeft };
			TextBox filterBox = new TextBox() { Location = new Point(80, 200), Width = 350, Height = 23 };

			// Rebuilds the combo box from driverMap on each keystroke with a case-insensitive
			// substring match on the whole display text, so a keyword can hit either the model or
			// the INF file name. An empty keyword restores every entry.
			filterBox.TextChanged += (s, e) =>
			{
				string keyword = filterBox.Text.Trim().ToLower();
				driverSelector.Items.Clear();

				foreach (var kv in driverMap)
				{
					foreach (string driver in kv.Value)
					{
						string display = driver + " (" + Path.GetFileName(kv.Key) + ")";
						if (display.ToLower().Contains(keyword))
						{
							driverSelector.Items.Add(display);
						}
					}
				}

				if (driverSelector.Items.Count > 0) driverSelector.SelectedIndex = 0;
			};


			tabDrivers.Controls.Add(filterLabel);
			tabDrivers.Controls.Add(filterBox);


			driverSelector = new ComboBox() { Location = new Point(20, 230), Width = 400, DropDownStyle = ComboBoxStyle.DropDownList };

            RadioButton radioManual = new RadioButton() { Text = "匯出安裝程式(手動輸入IP)", Location = new Point(20, 270), AutoSize = true, Checked = true };
            // One-click export is enabled only when the running executable's name contains the
            // export prefix used by WriteExportFiles.
            RadioButton radioSilent = new RadioButton()
            {
                Text = "匯出安裝程式(一鍵安裝)",
                Location = new Point(20, 295),
                AutoSize = true,
                Enabled = Path.GetFileName(Application.ExecutablePath).ToLower().Contains("驅動安裝")
            };

            Button exportButton = new Button() { Text = "匯出", Location = new Point(20, 330), Width = 120 };
            // The radio choice decides whether the typed address is baked into the exported copy
            // (auto mode) or left for the end user to enter (manual mode).
            exportButton.Click += (sender, e) =>
            {
                if (radioSilent.Checked)
                    ExportInstallerWithIP(sender, e);
                else
                    ExportInstallerWithoutIP(sender, e);
            };

            tabDrivers.Controls.AddRange(new Control[] { scanButton, infListBox, driverSelector, radioManual, radioSilent, exportButton });
        }

        /// <summary>
        /// Maps each scanned INF's full path to the distinct model names found in it. The filter
        /// box rebuilds its display strings from this map.
        /// </summary>
        private Dictionary<string, List<string>> driverMap = new Dictionary<string, List<string>>();

		/// <summary>
		/// Validates the address, resolves model and INF, creates the port if missing, installs the
		/// driver, then runs the optional steps. The progress bar moves 0, 20, 50, 100 through
		/// these stages, and any thrown exception reaches the single catch.
		/// </summary>
		private void InstallPrinter(object sender, EventArgs e)
{
    installProgress.Value = 0;

    if (string.IsNullOrWhiteSpace(ipInput.Text))
    {
        if (!autoInstallMode)
            MessageBox.Show("請輸入 IP 後再安裝。");
        return;
    }

    string ip = ipInput.Text.Trim();
    // Only letters, digits, '.', '-' and ':' pass. That admits IPv4, IPv6 and host names but
    // rejects spaces and quotes inside the command lines built below.
    if (ip.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != ':'))
    {
        if (!autoInstallMode)
            MessageBox.Show("IP 格式不正確。");
        return;
    }

    string model = embeddedModel;
    string inf = embeddedInf;

    // Embedded values win. The combo box is consulted only when either one is missing.
    if (string.IsNullOrEmpty(model) || string.IsNullOrEmpty(inf))
    {
        if (driverSelector.SelectedItem == null)
        {
            MessageBox.Show("請先在第二頁選擇驅動程式。", "錯誤");
            return;
        }

        // Display strings are "model (file.inf)". Rejoining all but the last piece keeps
        // parentheses inside the model: "Lab A (B) (x.inf)" splits into "Lab A", "B)", "x.inf)",
        // giving model "Lab A (B)" and inf "x.inf".
        var parts = driverSelector.SelectedItem.ToString().Split(new[] { " (" }, StringSplitOptions.None);
        model = string.Join(" (", parts.Take(parts.Length - 1));
        inf = parts[parts.Length - 1].TrimEnd(')');
    }

    string portName = "IP_" + ip;
    string displayName = model;
    // Creates a raw port on TCP 9100 via the prnport.vbs admin script. It runs through cmd.exe so
    // %WINDIR% gets expanded.
    string portCmd = "cscript \"%WINDIR%\\System32\\Printing_Admin_Scripts\\zh-tw\\prnport.vbs\" -a -r " + portName + " -h " + ip + " -o raw -n 9100";
    // /if installs from the INF, /r binds the port, /b sets the base name and /m picks the model
    // entry. The INF is a bare file name, resolved against the working directory that ScanInfFiles
    // searched.
    string installCmd = "printui.dll,PrintUIEntry /if /r " + portName + " /f \"" + inf + "\" /b \"" + displayName + "\" /m \"" + model + "\"";

    try
    {
        installProgress.Value = 20;

        var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort");
        // The port is created only when no TCP/IP port has this exact name, so reinstalling to the
        // same address reuses it.
        if (!searcher.Get().Cast<ManagementObject>().Any(p => p["Name"].ToString() == portName))
        {
            var portProc = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + portCmd)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            portProc.WaitForExit();
            // A nonzero exit aborts before the driver step and is reported through the catch
            // below.
            if (portProc.ExitCode != 0) throw new Exception("無法建立連接埠 " + portName + "（結束代碼 " + portProc.ExitCode + "）。");
        }

        installProgress.Value = 50;
        var installProc = Process.Start(new ProcessStartInfo("rundll32.exe", installCmd)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
        installProc.WaitForExit();
        if (installProc.ExitCode != 0) throw new Exception("無法安裝驅動程式 " + model + "（結束代碼 " + installProc.ExitCode + "）。");

        installProgress.Value = 100;

        if (checkOpenProperties.Checked)
        {
            // /p opens the properties page, where the user may rename the printer.
            var proc = Process.Start("rundll32.exe", "printui.dll,PrintUIEntry /p /n \"" + displayName + "\"");

            if (checkOpenPreferences.Checked)
            {
                // Waiting for the properties dialog to close means any rename is applied before
                // the lookup.
                proc?.WaitForExit();
                string actualName = displayName;
                try
                {
                    var printerSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
                    // The printer is found by port rather than name, since a rename changes the
                    // name. A failed lookup or no match keeps the model name; /e then opens
                    // preferences.
                    foreach (var printer in printerSearcher.Get())
                    {
                        string port = printer["PortName"]?.ToString() ?? "";
                        if (port.Equals(portName, StringComparison.OrdinalIgnoreCase))
                        {
                            actualName = printer["Name"]?.ToString() ?? displayName;
                            break;
                        }
                    }
                }
                catch { }

                Process.Start("rundll32.exe", "printui.dll,PrintUIEntry /e /n \"" + actualName + "\"");
            }
        }
        else if (checkOpenPreferences.Checked)
        {
            Process.Start("rundll32.exe", "printui.dll,PrintUIEntry /e /n \"" + displayName + "\"");
        }

        if (checkSetAsDefault.Checked)
        {
            // Blocks the UI thread for one second, then resolves the installed name by port so /y
            // sets the right printer as default.
            System.Threading.Thread.Sleep(1000);

            // 找出實際安裝名稱
            string actualName = displayName;
            try
            {
                var printerSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
                foreach (var printer in printerSearcher.Get())
                {
                    string port = printer["PortName"]?.ToString() ?? "";
                    if (port.Equals(portName, StringComparison.OrdinalIgnoreCase))
                    {
                        actualName = printer["Name"]?.ToString() ?? displayName;
                        break;
                    }
                }
            }
            catch { }

            string cmd = "printui.dll,PrintUIEntry /y /n \"" + actualName + "\"";
            var psi = new ProcessStartInfo("rundll32.exe", cmd)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psi)?.WaitForExit();
        }

        // In auto mode success closes the application; failures still show the dialog below.
        if (!autoInstallMode)
            MessageBox.Show("✅ 安裝完成。");
        else
            Application.Exit();
    }
    catch (Exception ex)
    {
        MessageBox.Show("安裝失敗：" + ex.Message);
    }
}

        /// <summary>
        /// Needs both a driver and an address, and embeds that address in the exported file names
        /// and config.
        /// </summary>
        private void ExportInstallerWithIP(object sender, EventArgs e)
        {
            if (driverSelector.SelectedItem == null || string.IsNullOrWhiteSpace(ipInput.Text))
            {
                MessageBox.Show("請選擇驅動並輸入 IP。");
                return;
            }

            var parts = driverSelector.SelectedItem.ToString().Split(new[] { " (" }, StringSplitOptions.None);
            var model = string.Join(" (", parts.Take(parts.Length - 1));
            var inf = parts[parts.Length - 1].TrimEnd(')');
            var ip = ipInput.Text.Trim();
            WriteExportFiles(model, inf, ip);
        }

        private void ExportInstallerWithoutIP(object sender, EventArgs e)
        {
            if (driverSelector.SelectedItem == null)
            {
                MessageBox.Show("請選擇驅動。");
                return;
            }

            var parts = driverSelector.SelectedItem.ToString().Split(new[] { " (" }, StringSplitOptions.None);
            var model = string.Join(" (", parts.Take(parts.Length - 1));
            var inf = parts[parts.Length - 1].TrimEnd(')');
            WriteExportFiles(model, inf, null);
        }

        /// <summary>
        /// Rebuilds driverMap, the INF list and the combo box from every *.inf in the working
        /// directory. The old contents are cleared first, so a rescan doesn't duplicate entries.
        /// </summary>
        private void ScanInfFiles(object sender, EventArgs e)
        {
            driverMap.Clear();
            infListBox.Items.Clear();
            driverSelector.Items.Clear();

            string[] infFiles = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.inf");
            foreach (var inf in infFiles)
            {
                // A model line's trimmed text starts with a quote and contains '='; the text
                // before the first '=' is trimmed of spaces and quotes. For example, "Office M1" =
                // Install yields Office M1. Names are deduplicated case-insensitively, and files
                // with no such lines are skipped.
                var lines = File.ReadAllLines(inf);
                var models = lines
                    .Where(line => line.Trim().StartsWith("\"") && line.Contains("="))
                    .Select(line => line.Split('=')[0].Trim().Trim('"'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (models.Any())
                {
                    driverMap[inf] = models;
                    infListBox.Items.Add(Path.GetFileName(inf));
                    foreach (string model in models)
                    {
                        driverSelector.Items.Add(model + " (" + Path.GetFileName(inf) + ")");
                    }
                }
            }

            if (driverSelector.Items.Count > 0)
                driverSelector.SelectedIndex = 0;
        }

		/// <summary>
		/// Fills the footer with an optional embedded logo (load errors ignored), a name label and
		/// a link opened through the shell.
		/// </summary>
		private void AddCompanyInfo()
{
    try
    {
        var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrinterInstaller_Advanced.Resources.00keyu.png");
        if (logoStream != null)
        {
            logoBox = new PictureBox()
            {
                Image = Image.FromStream(logoStream),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Size = new Size(32, 32),
                Location = new Point(10, 14)
            };
            footerPanel.Controls.Add(logoBox);
        }
    }
    catch (Exception)
    {
    }

    companyLabel = new Label()
    {
        Text = "科宇數位股份有限公司",
        Font = new Font("Segoe UI", 8),
        AutoSize = true,
        Location = new Point(50, 10)
    };
    footerPanel.Controls.Add(companyLabel);

    websiteLink = new LinkLabel()
    {
        Text = "www.mivario.example",
        Font = new Font("Segoe UI", 8),
        AutoSize = true,
        Location = new Point(50, 30)
    };
    websiteLink.Click += (s, e) => Process.Start("https://www.mivario.example");
    footerPanel.Controls.Add(websiteLink);
}


		/// <summary>
		/// Reads the config written by WriteExportFiles and applies it to the form. It rescans INFs
		/// first so the combo box is filled before the configured model is selected.
		/// </summary>
		private void LoadEmbeddedConfig()
        {
            ScanInfFiles(null, null);
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.config");
            string exeName = Path.GetFileName(Application.ExecutablePath).ToLower();
            if (exeName.StartsWith("驅動安裝(")) configPath = Path.ChangeExtension(Application.ExecutablePath, ".config");

            if (!File.Exists(configPath)) return;
            // The config is applied only when the executable name contains one of two markers.
            if (!exeName.Contains("mivario") && !exeName.StartsWith("驅動安裝")) return;

            embeddedMode = "manual"; // 預設
            embeddedIP = null;

            // Keys match by prefix, and a later duplicate overwrites an earlier one. IP is read
            // only after MODE=auto has been seen, which holds for exported files because they
            // write MODE before IP.
            foreach (var line in File.ReadAllLines(configPath))
            {
                if (line.StartsWith("MODEL=")) embeddedModel = line.Substring(6);
                else if (line.StartsWith("INF=")) embeddedInf = line.Substring(4);
                else if (line.StartsWith("OPEN_PROPERTIES=")) checkOpenProperties.Checked = (line.Substring(16) == "1");
                else if (line.StartsWith("OPEN_PREFERENCES=")) checkOpenPreferences.Checked = (line.Substring(17) == "1");
                else if (line.StartsWith("SET_DEFAULT=")) checkSetAsDefault.Checked = (line.Substring(12) == "1");
                else if (line.StartsWith("MODE=")) embeddedMode = line.Substring(5).Trim().ToLower();
                else if (line.StartsWith("IP=") && embeddedMode == "auto") embeddedIP = line.Substring(3); // 只有 auto 才讀取 IP
            }

            isExportedInstance = true;
            // The address is prefilled and auto mode enabled only when the mode is auto and the
            // stored address is non-blank.
            ipInput.Text = (embeddedMode == "auto" && !string.IsNullOrWhiteSpace(embeddedIP)) ? embeddedIP : "";
            autoInstallMode = (embeddedMode == "auto" && !string.IsNullOrWhiteSpace(embeddedIP));
            tabControl.SelectedTab = tabInstall;

            // The configured pair is matched case-insensitively against the rescanned entries.
            // With no match the first entry stays selected, but InstallPrinter still uses the
            // embedded values.
            if (!string.IsNullOrEmpty(embeddedModel) && !string.IsNullOrEmpty(embeddedInf) && driverSelector.Items.Count > 0)
            {
                string expectedDisplay = embeddedModel + " (" + Path.GetFileName(embeddedInf) + ")";
                for (int i = 0; i < driverSelector.Items.Count; i++)
                {
                    if (driverSelector.Items[i].ToString().Equals(expectedDisplay, StringComparison.OrdinalIgnoreCase))
                    {
                        driverSelector.SelectedIndex = i;
                        break;
                    }
                }
            }

            // The click is deferred to Shown so it runs on a visible, loaded form. It also
            // requires a '(' in the executable name, as address-bearing exports have.
            if (autoInstallMode && isExportedInstance && exeName.Contains("("))
            {
                this.Shown += (s, e) => installButton.PerformClick();
            }
        }


        /// <summary>
        /// Copies the running executable beside itself under the export name, overwriting any
        /// existing copy, and writes the config it will read. With an address the pair is
        /// prefix(ip).exe and prefix(ip).config; otherwise it is prefix.exe with the shared
        /// install.config.
        /// </summary>
        private void WriteExportFiles(string model, string infName, string ip)
        {
            try
            {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                string sourceExe = Application.ExecutablePath;
                bool isIPIncluded = !string.IsNullOrWhiteSpace(ip);
                string exeName = isIPIncluded ? $"驅動安裝({ip}).exe" : "驅動安裝.exe";
                string targetExe = Path.Combine(currentDir, exeName);
                string configPath = isIPIncluded ? Path.ChangeExtension(targetExe, ".config") : Path.Combine(currentDir, "install.config");

                File.Copy(sourceExe, targetExe, true);

                // The current check-box states are saved so the exported copy restores them on
                // load.
                var configLines = new List<string>
    {
        "MODEL=" + model,
        "INF=" + infName,
        "OPEN_PROPERTIES=" + (checkOpenProperties.Checked ? "1" : "0"),
        "OPEN_PREFERENCES=" + (checkOpenPreferences.Checked ? "1" : "0"),
        "SET_DEFAULT=" + (checkSetAsDefault.Checked ? "1" : "0"),
        "MODE=" + (isIPIncluded ? "auto" : "manual")
    };

                if (isIPIncluded)
                    configLines.Add("IP=" + ip);

                File.WriteAllLines(configPath, configLines);

                MessageBox.Show("✅ 匯出完成，請將安裝檔與 " + Path.GetFileName(configPath) + " 一起提供使用者。", "匯出成功");
            }
            catch (Exception ex)
            {
                MessageBox.Show("匯出失敗：" + ex.Message);
            }
        }
    }
}
