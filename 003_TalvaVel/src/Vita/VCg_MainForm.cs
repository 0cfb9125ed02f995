/*
 * A Windows Forms window for working with PSM devices: it lists them, keeps at most one
 * connection, installs, uninstalls, launches and kills apps through that connection, and packs
 * folders into package files. Most actions run synchronously on the UI thread through Run, which
 * shows a status text before and after the work and turns an exception into an error status.
 * Status texts come from the loaded language through S, falling back to the built-in English.
 * Device plug notifications and the refresh button rebuild the list, and a refresh that no longer
 * finds the connected device online drops the connection.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Belravel.Psm;
using TalvaVel.Tools;

namespace TalvaVel.Vita
{
    partial class VCg_MainForm : Form
    {
        // the English status texts, used where no language (or no such string) is loaded
        private static readonly Language.LangStrings English = new Language.LangStrings
        {
            GettingDevList = "Getting device list...", GotDevList = "Got device list", NoDevsConnected = "No devices connected",
            online = "online", offline = "offline", Connecting = "Connecting...", Connected = "Connected",
            ConnectOffline = "The device is offline", CouldNotConnect = "Could not connect", Disconnected = "Disconnected",
            LostConnection = "Lost connection to the device", Installing = "Installing...", Installed = "Installed",
            Uninstalling = "Uninstalling...", Uninstalled = "Uninstalled", Launching = "Launching...", Launched = "Launched",
            ClosedPSM = "Closed PSM", Packing = "Packing...", Packed = "Packed", Error = "Error"
        };

        /// <summary>
        /// Read in the constructor; its Language value picks the language file.
        /// </summary>
        public Config VCConfig;
        /// <summary>
        /// Null until a language file loads, and S then uses the English texts.
        /// </summary>
        public Language CurrentLanguage;

        /// <summary>
        /// Kept in the same order as deviceList's items, so a list index is also an index into this
        /// array.
        /// </summary>
        private PsmDevice[] devices = new PsmDevice[0];
        /// <summary>
        /// Null while not connected; only SetConnection assigns it, which keeps the buttons in step
        /// with it.
        /// </summary>
        private PsmDeviceConnection connection;
        private readonly TextBoxWriter output;
        /// <summary>
        /// Kept in a field so the delegate handed to the native library stays reachable as long as
        /// the window does.
        /// </summary>
        private readonly PsmDeviceConsoleCallback consoleCallback;
        private readonly DevicePlugNotifier notifier;

        public VCg_MainForm()
        {
            // This comes first because ChangeLanguage sets texts on the controls it creates.
            InitializeComponent();

            VCConfig = new Config();
            // Any other value names a file, so Language "fr" loads "vclang_fr.xml". A file that
            // fails to load is saved as an exception and the window goes on in English.
            if (VCConfig.Language != "default")
            {
                try { ChangeLanguage("vclang_" + VCConfig.Language + ".xml"); }
                catch (Exception ex) { GlobalTools.SaveException(ex); }
            }

            output = new TextBoxWriter(outputBox);
            consoleCallback = Output;
            // Installed once here, and it applies to the whole process, not to one connection.
            PsmDevice.SetConsoleCallback(consoleCallback);

            notifier = new DevicePlugNotifier(this);
            notifier.DeviceChanged += (s, e) => RefreshDevices();
            notifier.NoDataDeviceChanged += (s, e) => RefreshDevices();
            // Starts disconnected: connect is enabled, while disconnect, install, uninstall and
            // launch are disabled.
            SetConnection(null);
        }

        /// <summary>
        /// Loads a language file and sets the texts of the window from it
        /// </summary>
        /// <param name="path">the vclang file</param>
        public void ChangeLanguage(string path)
        {
            CurrentLanguage = new Language(path);
            Language.LangStrings s = CurrentLanguage.Strings;

            SetText(devicesGroup, s.Device); SetText(refreshButton, s.Refresh);
            SetText(connectButton, s.Connect); SetText(disconnectButton, s.Disconnect);
            SetText(installGroup, s.Install_Application); SetText(packageButton, s.SelectPackage);
            SetText(installNameLabel, s.Desired_app_name); SetText(installButton, s.INSTALL);
            SetText(uninstallGroup, s.Uninstall_Application); SetText(uninstallNameLabel, s.App_name);
            SetText(uninstallButton, s.UNINSTALL);
            SetText(launchGroup, s.Launch_Application); SetText(launchNameLabel, s.App_name);
            SetText(debugCheck, s.Debug); SetText(profileCheck, s.Profile);
            SetText(keepCheck, s.Keep_device_connection); SetText(argumentsLabel, s.Arguments);
            SetText(launchButton, s.LAUNCH); SetText(killButton, s.Kill_PSM);
            SetText(packGroup, s.Create_Package); SetText(inputButton, s.Select_input_folder);
            SetText(outputFileButton, s.Select_output_file); SetText(packButton, s.PACK);
            SetText(outputGroup, s.PSM_Application_Output); SetText(displayCheck, s.Display_output);
            SetText(languageButton, s.Language);
        }

        /// <summary>
        /// A null text, meaning the language has no such string, leaves the control's current text.
        /// </summary>
        private static void SetText(Control control, string text)
        {
            if (text != null)
                control.Text = text;
        }

        // a status text in the current language
        private string S(Func<Language.LangStrings, string> text)
        {
            // Uses the current language's string when there is one and the English string
            // otherwise; for example, a language without Connecting still shows "Connecting...".
            return (CurrentLanguage != null ? text(CurrentLanguage.Strings) : null) ?? text(English);
        }

        private void Status(string text)
        {
            statusLabel.Text = text;
            // Painted at once because jobs block the UI thread; without this the label would not
            // show the text until the job had ended.
            statusLabel.Refresh();
        }

        // shows the first text, runs the job and shows the text it returns, or the error
        private void Run(string doing, Func<string> job)
        {
            // A null doing leaves the previous status in place until the job finishes.
            if (doing != null)
                Status(doing);
            // The job runs on this thread, and its returned text becomes the new status; an
            // exception is saved and shown as the Error text, a colon and its message.
            try { Status(job()); }
            catch (Exception ex)
            {
                GlobalTools.SaveException(ex);
                Status(S(s => s.Error) + ": " + ex.Message);
            }
        }

        private void SetConnection(PsmDeviceConnection c)
        {
            connection = c;
            connectButton.Enabled = c == null;
            // Disconnect and the three app groups need a connection, and connect needs none, so
            // only one side is ever enabled.
            disconnectButton.Enabled = installGroup.Enabled = uninstallGroup.Enabled = launchGroup.Enabled = c != null;
        }

        // console output of the app, on the UI thread
        private void Output(string message)
        {
            // A call from another thread, as the native console callback may be, is posted to the
            // UI thread with BeginInvoke, so the caller does not wait for the write.
            if (InvokeRequired)
                BeginInvoke((Action<string>)Output, message);
            else
                output.Write(message);
        }

        private void RefreshDevices()
        {
            Run(S(s => s.GettingDevList), () =>
            {
                // If ListDevices throws, devices and the list keep their old contents and Run
                // shows the error.
                devices = PsmDevice.ListDevices();
                // The list is rebuilt in devices' order, which connectButton_Click relies on.
                deviceList.Items.Clear();
                foreach (PsmDevice d in devices)
                    deviceList.Items.Add(d.Name + " (" + (d.Online ? S(s => s.online) : S(s => s.offline)) + ")");

                // The connection stays while its device is still listed online under the same
                // Guid; with no connection, the status only reports whether any device was found.
                if (connection == null || devices.Any(d => d.Online && d.Guid == connection.Device.Guid))
                    return devices.Length == 0 ? S(s => s.NoDevsConnected) : S(s => s.GotDevList);
                // Otherwise the device is gone or offline: the connection is disposed and cleared,
                // and the status says the connection was lost.
                connection.Dispose();
                SetConnection(null);
                return S(s => s.LostConnection);
            });
        }

        protected override void WndProc(ref Message m)
        {
            // The notifier sees each message before the form handles it; the null check covers any
            // message that arrives before the constructor assigns it.
            if (notifier != null)
                notifier.ProcessMessage(ref m);
            base.WndProc(ref m);
        }

        private void VCg_MainForm_Load(object sender, EventArgs e)
        {
            RefreshDevices();
        }

        private void VCg_MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Disposing is the only cleanup on close; Disconnect is not called.
            if (connection != null)
                connection.Dispose();
        }

        private void refreshButton_Click(object sender, EventArgs e)
        {
            RefreshDevices();
        }

        private void connectButton_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selection.
            if (deviceList.SelectedIndex < 0) return;
            // The index is valid here because the list items follow devices' order.
            PsmDevice device = devices[deviceList.SelectedIndex];
            // An offline device is not tried; only the status changes.
            if (!device.Online) { Status(S(s => s.ConnectOffline)); return; }

            Status(S(s => s.Connecting));
            // A connect failure is saved and shown as a fixed text, without the exception's
            // message that Run would add.
            try { SetConnection(device.Connect()); Status(S(s => s.Connected) + ": " + device.Name); }
            catch (Exception ex) { GlobalTools.SaveException(ex); Status(S(s => s.CouldNotConnect)); }
        }

        private void disconnectButton_Click(object sender, EventArgs e)
        {
            Run(null, () =>
            {
                // finally clears the connection even if Disconnect throws, and Run then shows the
                // error instead of Disconnected.
                try { connection.Disconnect(); }
                finally { SetConnection(null); }
                return S(s => s.Disconnected);
            });
        }

        private void packageButton_Click(object sender, EventArgs e)
        {
            // The dialog's title is the button's current, possibly translated, text.
            using (OpenFileDialog dialog = new OpenFileDialog { Title = packageButton.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) packageBox.Text = dialog.FileName;
        }

        private void installButton_Click(object sender, EventArgs e)
        {
            // Both texts are passed as typed, empty or not; the install group is enabled only
            // while connected, so connection is set when this runs.
            Run(S(s => s.Installing), () => { connection.InstallApp(packageBox.Text, installNameBox.Text); return S(s => s.Installed); });
        }

        private void uninstallButton_Click(object sender, EventArgs e)
        {
            Run(S(s => s.Uninstalling), () => { connection.UninstallApp(uninstallNameBox.Text); return S(s => s.Uninstalled); });
        }

        private void launchButton_Click(object sender, EventArgs e)
        {
            Run(S(s => s.Launching), () =>
            {
                // The three checkboxes map in order to debug, profile and keep connection, and the
                // arguments text goes last, unchanged.
                connection.LaunchApp(launchNameBox.Text, debugCheck.Checked, profileCheck.Checked, keepCheck.Checked, argumentsBox.Text);
                return S(s => s.Launched);
            });
        }

        private void killButton_Click(object sender, EventArgs e)
        {
            // No status is shown until the kill returns.
            Run(null, () => { connection.KillRunningApps(); return S(s => s.ClosedPSM); });
        }

        private void inputButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = inputButton.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) inputBox.Text = dialog.SelectedPath;
        }

        private void outputFileButton_Click(object sender, EventArgs e)
        {
            // The filter offers only .psdp files.
            using (SaveFileDialog dialog = new SaveFileDialog { Title = outputFileButton.Text, Filter = "PSM package (*.psdp)|*.psdp" })
                if (dialog.ShowDialog(this) == DialogResult.OK) outputFileBox.Text = dialog.FileName;
        }

        private void packButton_Click(object sender, EventArgs e)
        {
            // CreatePackage takes the output file first and the input folder second.
            Run(S(s => s.Packing), () => { PsmDevice.CreatePackage(outputFileBox.Text, inputBox.Text); return S(s => s.Packed); });
        }

        private void displayCheck_CheckedChanged(object sender, EventArgs e)
        {
            // Hiding the box does not stop output: Output keeps writing into it.
            outputBox.Visible = displayCheck.Checked;
        }

        private void languageButton_Click(object sender, EventArgs e)
        {
            // Shown modally over this window, which it is also given.
            using (LanguageSelectForm form = new LanguageSelectForm(this))
                form.ShowDialog(this);

            // its Apply restarts the program (Application.Restart); under Mono the loop of this
            // closed window does not end by itself, so this process ends here
            if (IsDisposed)
                Environment.Exit(0);
        }
    }
}
