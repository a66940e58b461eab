/*
 * End-to-end tests of the tabbed installer form, run against a fresh temporary folder that holds
 * sample INF files and serves as the working directory. In-process tests show the real form on its
 * own STA thread, drive private controls through reflection, and collect the text of every message
 * box it opens. Out-of-process tests copy the built program beside a config file, start it under
 * mono, and click window-relative points with xdotool. Results are checked through the spooler
 * state files that SPOOLER_STATE points at. Each test gets its own folder and spooler path because
 * xUnit builds a new instance per test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PrinterInstaller.Advanced;
using Xunit;

namespace PrinterInstaller_Advanced.Tests
{
    // Runs under Mono in a 1024x768 Xvfb screen, with stubs/ on PATH and the System.Management stand-in on MONO_PATH.
    public class TabbedMainFormTests : IDisposable
    {
        /// <summary>
        /// A GUID per instance keeps tests from sharing files, and Dispose deletes the folder
        /// afterwards.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "printer-installer-" + Guid.NewGuid().ToString("N"));
        private readonly string spooler;

        public TabbedMainFormTests()
        {
            spooler = Path.Combine(folder, "spooler");
            Directory.CreateDirectory(folder);
            // demo.inf has two quoted model lines, one indented and without spaces around '=',
            // other.inf has one, and empty.inf has none. The scan test expects only the first two
            // files to be listed.
            File.WriteAllLines(Path.Combine(folder, "demo.inf"), new[] { "[Models]", "\"Demo LaserJet 100\" = Demo100", "  \"Demo ColorJet 200 (PCL6)\"=Demo200" });
            File.WriteAllLines(Path.Combine(folder, "other.inf"), new[] { "\"Other Printer X\" = OtherX" });
            File.WriteAllLines(Path.Combine(folder, "empty.inf"), new[] { "[Version]", "Signature=\"$Windows NT$\"" });
            // The form finds its INF files in the current directory, so this must happen before
            // any form is created.
            Directory.SetCurrentDirectory(folder);
            // The spooler folder itself is not created here, so a test can assert that no printer
            // command wrote anything.
            Environment.SetEnvironmentVariable("SPOOLER_STATE", spooler);
        }

        public void Dispose()
        {
            // Moves the process out of the folder before deleting it, so it is not left working in
            // a removed directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartShowsTheDriversTabWithItsControlsAndTheFooter()
        {
            Show(form =>
            {
                Assert.Equal("科宇印表機安裝工具（進階版）", form.Text);
                // Only the driver tab is expected to be present, although its text is numbered 2.
                Assert.Equal(new[] { "2. 驅動程式管理" }, Field<TabControl>(form, "tabControl").TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.True(Field<Button>(form, "scanButton").Visible);
                Assert.NotNull(Field<PictureBox>(form, "logoBox").Image);
                Assert.Equal("科宇數位股份有限公司", Field<Label>(form, "companyLabel").Text);
                Assert.False(Find<RadioButton>(form, "匯出安裝程式(一鍵安裝)").Enabled);
            });
        }

        [Fact]
        public void ScanListsTheInfFilesThatHaveQuotedModelLines()
        {
            Show(form =>
            {
                Assert.Equal(new[] { "demo.inf", "other.inf" }, Field<ListBox>(form, "infListBox").Items.Cast<string>().OrderBy(n => n));
                // The file is written after the form has scanned. It only shows up in the driver
                // list after the scan button is clicked, which proves the button rescans. Drivers
                // are listed as "model (file)".
                File.WriteAllLines(Path.Combine(folder, "new.inf"), new[] { "\"New Model\" = New" });
                Find<Button>(form, "掃描 INF").PerformClick();
                Assert.Equal(new[] { "Demo ColorJet 200 (PCL6) (demo.inf)", "Demo LaserJet 100 (demo.inf)", "New Model (new.inf)", "Other Printer X (other.inf)" },
                    Field<ComboBox>(form, "driverSelector").Items.Cast<string>().OrderBy(n => n));
            });
        }

        [Fact]
        public void FilterKeepsTheMatchingDriversAndSelectsTheFirst()
        {
            Show(form =>
            {
                var drivers = Field<ComboBox>(form, "driverSelector");
                // The filter is the only TextBox directly on the driver tab. Typing "COLORJET"
                // still matches "ColorJet", so the match ignores case.
                Field<TabPage>(form, "tabDrivers").Controls.OfType<TextBox>().Single().Text = "COLORJET";
                Assert.Equal(new[] { "Demo ColorJet 200 (PCL6) (demo.inf)" }, drivers.Items.Cast<string>());
                Assert.Equal(0, drivers.SelectedIndex);
            });
        }

        [Fact]
        public void ManualExportWritesACopyOfTheProgramAndItsConfig()
        {
            // A manual export writes beside the test assemblies rather than into the temporary
            // folder, so the finally block removes both files.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "驅動安裝.exe");
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.config");
            try
            {
                var messages = Show(form =>
                {
                    Field<ComboBox>(form, "driverSelector").SelectedItem = "Demo ColorJet 200 (PCL6) (demo.inf)";
                    Field<CheckBox>(form, "checkOpenPreferences").Checked = true;
                    Field<CheckBox>(form, "checkSetAsDefault").Checked = false;
                    Find<Button>(form, "匯出").PerformClick();
                });
                Assert.Equal(new[] { "✅ 匯出完成，請將安裝檔與 install.config 一起提供使用者。" }, messages);
                // The exported program must be a byte-for-byte copy of the running executable.
                Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(exe));
                Assert.Equal(new[] { "MODEL=Demo ColorJet 200 (PCL6)", "INF=demo.inf", "OPEN_PROPERTIES=0", "OPEN_PREFERENCES=1", "SET_DEFAULT=0", "MODE=manual" },
                    File.ReadAllLines(config));
            }
            finally
            {
                File.Delete(exe);
                File.Delete(config);
            }
        }

        [Fact]
        public void MissingOrMalformedInputIsRefusedWithAMessage()
        {
            var messages = Show(form =>
            {
                var ip = Field<TextBox>(form, "ipInput");
                var install = Field<Button>(form, "installButton");
                var export = Find<Button>(form, "匯出");
                // Each click opens one message box, so the expected texts follow these steps in
                // order. First is the empty IP. Next is an IP with a trailing ';'. After that, no
                // driver is selected for install, then for a manual export. Last is a one-click
                // export, which asks for both a driver and an IP.
                install.PerformClick();
                ip.Text = "127.0.0.1;";
                install.PerformClick();
                ip.Text = "127.0.0.1";
                Field<ComboBox>(form, "driverSelector").SelectedIndex = -1;
                install.PerformClick();
                export.PerformClick();
                Find<RadioButton>(form, "匯出安裝程式(一鍵安裝)").Checked = true;
                export.PerformClick();
            });
            Assert.Equal(new[] { "請輸入 IP 後再安裝。", "IP 格式不正確。", "請先在第二頁選擇驅動程式。", "請選擇驅動。", "請選擇驅動並輸入 IP。" }, messages);
            Assert.False(Directory.Exists(spooler));
        }

        [Fact]
        public void InstallUsesTheDriverChosenOnTabTwoAndAnExistingPortAndReportsAFailedDriverInstall()
        {
            // A port for this IP already exists, so the test can check that installing reuses it.
            // The ports file must come back unchanged.
            Directory.CreateDirectory(spooler);
            File.WriteAllLines(Path.Combine(spooler, "ports"), new[] { "IP_127.0.0.1\t127.0.0.1\t9100" });
            var messages = Show(form =>
            {
                var drivers = Field<ComboBox>(form, "driverSelector");
                var install = Field<Button>(form, "installButton");
                Field<TextBox>(form, "ipInput").Text = "127.0.0.1";
                drivers.SelectedItem = "Other Printer X (other.inf)";
                // Removing the INF after selecting its driver makes the first install fail, and
                // the message reports exit code 2. The second install, with a driver whose INF
                // still exists, must then succeed on the same port.
                File.Delete(Path.Combine(folder, "other.inf"));
                install.PerformClick();
                drivers.SelectedItem = "Demo ColorJet 200 (PCL6) (demo.inf)";
                install.PerformClick();
            });
            Assert.Equal(new[] { "安裝失敗：無法安裝驅動程式 Other Printer X（結束代碼 2）。", "✅ 安裝完成。" }, messages);
            Assert.Equal(new[] { "IP_127.0.0.1\t127.0.0.1\t9100" }, State("ports"));
            Assert.Equal(new[] { "Demo ColorJet 200 (PCL6)\tIP_127.0.0.1\tDemo ColorJet 200 (PCL6)" }, State("printers"));
            Assert.Equal(new[] { "Demo ColorJet 200 (PCL6)" }, State("default"));
        }

        [Fact]
        public void ExportedCopyOpensAsItsConfigSaysAndExportsAOneClickInstallerWithItsOwnConfig()
        {
            var manual = new[] { "MODEL=Demo ColorJet 200 (PCL6)", "INF=demo.inf", "OPEN_PROPERTIES=0", "OPEN_PREFERENCES=1", "SET_DEFAULT=0", "MODE=manual" };
            string config = Path.Combine(folder, "驅動安裝(127.0.0.1).config");
            string oneClick = Path.Combine(folder, "驅動安裝(127.0.0.1).exe");
            RunCopy("驅動安裝.exe", "install.config", manual, copy =>
            {
                // Points are relative to the copy's 600x520 window. WindowAt maps them to screen
                // positions.
                Click(278, 57);
                Xdotool("type 127.0.0.1");
                Click(131, 11);
                Click(30, 329);
                Click(84, 364);
                // Waiting for the IP line, and not just for the file, avoids reading a config that
                // is only partly written.
                WaitFor(() => File.Exists(config) && File.ReadAllLines(config).Contains("IP=127.0.0.1"));
            });
            // The one-click config keeps the manual settings, switches MODE to auto and appends
            // the IP. The copy's own install.config must stay untouched.
            Assert.Equal(new[] { "MODEL=Demo ColorJet 200 (PCL6)", "INF=demo.inf", "OPEN_PROPERTIES=0", "OPEN_PREFERENCES=1", "SET_DEFAULT=0", "MODE=auto", "IP=127.0.0.1" },
                File.ReadAllLines(config));
            Assert.Equal(manual, File.ReadAllLines(Path.Combine(folder, "install.config")));
            Assert.Equal(File.ReadAllBytes(typeof(TabbedMainForm).Assembly.Location), File.ReadAllBytes(oneClick));
        }

        [Fact]
        public void ExportedCopyInstallsItsDriverWithTheTickedOptions()
        {
            RunCopy("驅動安裝.exe", "install.config", new[] { "MODEL=Other Printer X", "INF=other.inf", "OPEN_PROPERTIES=1", "OPEN_PREFERENCES=1", "SET_DEFAULT=1", "MODE=manual" }, copy =>
            {
                Click(278, 57);
                Xdotool("type 127.0.0.1");
                Click(488, 57);
                // The default file is the last state to appear in this test, so its presence is
                // taken as the end of the install.
                WaitFor(() => File.Exists(Path.Combine(spooler, "default")));
            });
            Assert.Equal(new[] { "IP_127.0.0.1\t127.0.0.1\t9100" }, State("ports"));
            Assert.Equal(new[] { "Other Printer X\tIP_127.0.0.1\tOther Printer X" }, State("printers"));
            // Both ticked dialogs are recorded in this order, properties first.
            Assert.Equal(new[] { "properties\tOther Printer X", "preferences\tOther Printer X" }, State("dialogs"));
            Assert.Equal(new[] { "Other Printer X" }, State("default"));
        }

        [Fact]
        public void OneClickCopyInstallsWithoutAClickAndExits()
        {
            RunCopy("驅動安裝(127.0.0.1).exe", "驅動安裝(127.0.0.1).config", new[] { "MODEL=Demo LaserJet 100", "INF=demo.inf", "OPEN_PROPERTIES=0", "OPEN_PREFERENCES=0", "SET_DEFAULT=1", "MODE=auto", "IP=127.0.0.1" },
                copy => Assert.True(copy.WaitForExit(60000)));
            Assert.Equal(new[] { "Demo LaserJet 100\tIP_127.0.0.1\tDemo LaserJet 100" }, State("printers"));
            Assert.Equal(new[] { "Demo LaserJet 100" }, State("default"));
        }

        // Shows the form as the program does, runs act once it is shown, closes each message box it opens and returns their texts.
        private static List<string> Show(Action<TabbedMainForm> act)
        {
            // Written on the UI thread and read only after Join, so no locking is needed.
            var messages = new List<string>();
            Exception failure = null;
            // WinForms needs an STA thread with its own message loop. The test thread cannot run
            // Application.Run and still assert afterwards.
            var thread = new Thread(() =>
            {
                var form = new TabbedMainForm();
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                // Message boxes are modal, so PerformClick inside act blocks until this tick,
                // which still runs in the modal loop, closes the box. Every form other than the
                // main one is treated as a message box.
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        // The text is read from the box form's non-public msgbox_text field.
                        messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                form.Shown += (s, e) =>
                {
                    // An exception thrown on this thread would not fail the test. It is kept here
                    // and rethrown after Join, with the original as the inner exception.
                    try { act(form); }
                    catch (Exception ex) { failure = ex; }
                    // Closing the main form ends Application.Run, which lets the thread finish and
                    // Join return.
                    form.Close();
                };
                Application.Run(form);
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.Message, failure);
            return messages;
        }

        // Starts the program, copied into the folder under exeName beside its config file, as its own mono process.
        private void RunCopy(string exeName, string configName, string[] config, Action<Process> act)
        {
            File.Copy(typeof(TabbedMainForm).Assembly.Location, Path.Combine(folder, exeName));
            File.WriteAllLines(Path.Combine(folder, configName), config);
            // The window under the centre point is recorded before the start. A change there then
            // signals that the copy's window has appeared.
            string desktop = WindowAt(300, 260);
            // The working directory is the folder, so the copy finds its config and the INF files
            // there, just as the in-process form does.
            var copy = Process.Start(new ProcessStartInfo("mono", "\"" + exeName + "\"") { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                WaitFor(() => WindowAt(300, 260) != desktop);
                // Focus is needed so that typed text reaches the copy's window and not another
                // one.
                Xdotool("windowfocus " + WindowAt(300, 260));
                act(copy);
            }
            finally
            {
                // The copy is killed if it is still running and then awaited, so it no longer
                // holds files in the folder when Dispose deletes it.
                if (!copy.HasExited) copy.Kill();
                copy.WaitForExit();
            }
        }

        // Moves the pointer to a point of the main window, which Mono centres on the screen with no frame, and returns the window there.
        private static string WindowAt(int x, int y)
        {
            // getdisplaygeometry prints "width height".
            var screen = Xdotool("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
            // Centring gives the offset. On a 1024x768 screen it is (1024-600)/2 = 212 and
            // (768-520)/2 = 124, so (300, 260) becomes (512, 384), the screen centre.
            // getmouselocation --shell prints KEY=value lines.
            string location = Xdotool($"mousemove {(screen[0] - 600) / 2 + x} {(screen[1] - 520) / 2 + y} getmouselocation --shell");
            // Substring(7) drops the "WINDOW=" prefix and leaves the window id.
            return location.Split('\n').Single(line => line.StartsWith("WINDOW=")).Substring(7);
        }

        private static void Click(int x, int y)
        {
            WindowAt(x, y);
            Xdotool("click 1");
            // The pause gives the program time to handle the click before the next input arrives.
            Thread.Sleep(300);
        }

        private static string Xdotool(string arguments)
        {
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // The output is read to the end before WaitForExit, so a full output pipe cannot block
            // xdotool. Trim removes the trailing newline.
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output.Trim();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // The condition is polled up to 300 times, 100 ms apart, which is about 30 seconds.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            // The final check turns a timeout into a failed assertion instead of a silent return.
            Assert.True(condition());
        }

        /// <summary>
        /// Throws if the command never wrote the file, which fails the test.
        /// </summary>
        private string[] State(string file) => File.ReadAllLines(Path.Combine(spooler, file));

        private static T Field<T>(TabbedMainForm form, string name) =>
            (T)typeof(TabbedMainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        private static T Find<T>(TabbedMainForm form, string text) where T : Control =>
            Field<TabPage>(form, "tabDrivers").Controls.OfType<T>().Single(c => c.Text == text);
    }
}
