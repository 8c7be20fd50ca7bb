/*
 * Installs or uninstalls a file-deduplication desktop app from a single executable. Main checks
 * the arguments for /uninstall and either runs DoUninstall or opens InstallerForm. The form
 * collects an install folder, a desktop-shortcut choice and agreement to the terms. The install
 * button writes the app, its icon and a copy of this executable (as uninstall.exe) from embedded
 * resources, creates shortcuts through the WScript.Shell COM object and registers an entry under
 * the machine's Uninstall registry key. Success is recorded in two fields before the form closes,
 * and OnFormClosed then reports the result and launches the app.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelvaBex
{
    /// <summary>
    /// Serves as both the installer window and the program entry point; the uninstall path never
    /// constructs the form.
    /// </summary>
    internal class InstallerForm : Form
    {
        TextBox txtPath;
        CheckBox chkDesktop;
        RadioButton rdoAgree, rdoDisagree;
        Button btnInstall, btnCancel;
        Label lblTitle, lblCopyright;

        /// <summary>
        /// Set only after every install step has run without an unhandled exception. OnFormClosed
        /// treats non-null as the success signal, so closing through Cancel or the title bar leaves
        /// it null and shows nothing.
        /// </summary>
        string installPathResult = null;
        /// <summary>
        /// Bitness captured at install time and kept with the path, so the completion message can
        /// report which build was extracted.
        /// </summary>
        bool is64Result = false;

        const string AppName = "文件查重助手";
        const string AppVer  = "1.26.0";
        /// <summary>
        /// Name of the subkey under the Uninstall registry key. Install creates it and uninstall
        /// deletes it, so both rely on this one value.
        /// </summary>
        const string RegKey  = "PriritorFileDedup";

        /// <summary>
        /// Shown read-only in the terms box; the \r\n pairs are needed because a multiline TextBox
        /// only breaks lines on CR LF.
        /// </summary>
        const string TERMS =
            "使用条款：\r\n" +
            "1. 本软件用于安全查找本机重复文件，支持按内容、名称、大小三种模式查重，仅供个人内部使用。\r\n" +
            "2. 软件只在本地进行扫描与比对，不上传、不收集任何个人数据；扫描结果仅保存在本机。\r\n" +
            "3. 软件只处理你明确标记为待处理（勾选）的文件：确认删除的文件会先移入\"已删文件\"仓库，可随时恢复；永久删除需二次红色确认。\r\n" +
            "4. 系统目录（Windows、Program Files、ProgramData 等）内文件仅展示、自动跳过处理，不会改动你的任何系统文件。\r\n" +
            "5. 因使用不当造成的后果（如误删重要文件、误选系统目录等），由使用者自行承担。\r\n" +
            "6. 请勿用于非本机或未获授权的计算机。本软件为内部自用工具，禁止商用、二次分发，按\"现状\"提供，作者不对间接损失负责。\r\n" +
            "7. 选择\"同意\"并继续安装，即视为你已阅读、理解并同意以上全部条款。";

        public InstallerForm()
        {
            Text = "文件查重助手 安装程序";
            ClientSize = new Size(620, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            try
            {
                // The icon resource is optional here: a missing stream or an unreadable icon
                // leaves the default form icon. ExtractResource later treats the same resource as
                // required.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Embedded.AppIco");
                if (s != null) { using (s) { Icon = new Icon(s); } }
            }
            catch { }

            lblTitle = new Label();
            lblTitle.Text = "选择安装目录：";
            lblTitle.Location = new Point(20, 20);
            lblTitle.Size = new Size(200, 20);
            lblTitle.Font = new Font("Microsoft YaHei UI", 9f);
            Controls.Add(lblTitle);

            txtPath = new TextBox();
            txtPath.Location = new Point(20, 45);
            txtPath.Size = new Size(450, 24);
            // Default folder. Browse replaces it with the chosen folder plus the app name as a
            // subfolder, so picking D:\Tools gives D:\Tools\ followed by the app name.
            txtPath.Text = "C:\\Program Files\\" + AppName;
            txtPath.Font = new Font("Microsoft YaHei UI", 9f);
            Controls.Add(txtPath);

            Button btnBrowse = new Button();
            btnBrowse.Text = "浏览...";
            btnBrowse.Location = new Point(480, 44);
            btnBrowse.Size = new Size(75, 26);
            btnBrowse.Font = new Font("Microsoft YaHei UI", 9f);
            btnBrowse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        txtPath.Text = Path.Combine(dialog.SelectedPath, AppName);
                }
            };
            Controls.Add(btnBrowse);

            chkDesktop = new CheckBox();
            chkDesktop.Text = "创建桌面快捷方式";
            chkDesktop.Location = new Point(20, 85);
            chkDesktop.Size = new Size(200, 24);
            chkDesktop.Checked = true;
            chkDesktop.Font = new Font("Microsoft YaHei UI", 9f);
            Controls.Add(chkDesktop);

            // Read once here for the banner text. BtnInstall_Click reads it again to choose the
            // resource, so the banner and the extracted build match on the same machine.
            bool is64 = Environment.Is64BitOperatingSystem;
            string sysText = is64 ? "本机系统：64 位（将安装 64 位版本）" : "本机系统：32 位（将安装 32 位版本）";
            Panel banner = new Panel();
            banner.Location = new Point(20, 115);
            banner.Size = new Size(580, 32);
            banner.BackColor = Color.FromArgb(46, 164, 112);
            Controls.Add(banner);
            Label sysLabel = new Label();
            sysLabel.Text = sysText;
            sysLabel.Location = new Point(0, 0);
            sysLabel.Size = new Size(580, 32);
            sysLabel.BackColor = Color.FromArgb(46, 164, 112);
            sysLabel.ForeColor = Color.White;
            sysLabel.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            sysLabel.TextAlign = ContentAlignment.MiddleCenter;
            banner.Controls.Add(sysLabel);

            Label termsTitle = new Label();
            termsTitle.Text = "使用条款：";
            termsTitle.Location = new Point(20, 155);
            termsTitle.Size = new Size(200, 20);
            termsTitle.Font = new Font("Microsoft YaHei UI", 9f);
            Controls.Add(termsTitle);

            rdoAgree = new RadioButton();
            rdoAgree.Text = "同意";
            rdoAgree.Location = new Point(20, 180);
            rdoAgree.Size = new Size(80, 24);
            rdoAgree.Font = new Font("Microsoft YaHei UI", 9f);
            Controls.Add(rdoAgree);

            rdoDisagree = new RadioButton();
            rdoDisagree.Text = "不同意";
            rdoDisagree.Location = new Point(120, 180);
            rdoDisagree.Size = new Size(80, 24);
            // Disagree starts selected, so install stays disabled until the user switches to
            // Agree.
            rdoDisagree.Checked = true;
            rdoDisagree.Font = new Font("Microsoft YaHei UI", 9f);
            Controls.Add(rdoDisagree);

            TextBox txtTerms = new TextBox();
            txtTerms.Multiline = true;
            txtTerms.ReadOnly = true;
            txtTerms.ScrollBars = ScrollBars.Vertical;
            txtTerms.Location = new Point(20, 205);
            txtTerms.Size = new Size(580, 230);
            txtTerms.Font = new Font("Microsoft YaHei UI", 8.5f);
            txtTerms.Text = TERMS;
            Controls.Add(txtTerms);

            btnInstall = new Button();
            btnInstall.Text = "安装";
            btnInstall.Location = new Point(390, 470);
            btnInstall.Size = new Size(110, 36);
            btnInstall.BackColor = Color.FromArgb(189, 195, 199);
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.ForeColor = Color.White;
            btnInstall.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            btnInstall.Cursor = Cursors.Hand;
            // Starts disabled. The CheckedChanged handler below is what enables it, and it also
            // swaps the grey and green colours to match.
            btnInstall.Enabled = false;
            btnInstall.Click += BtnInstall_Click;
            // Radio buttons in the same container are mutually exclusive, so watching only
            // rdoAgree covers both choices: it fires when Agree gains or loses the check.
            rdoAgree.CheckedChanged += delegate
            {
                btnInstall.Enabled = rdoAgree.Checked;
                if (btnInstall.Enabled) btnInstall.BackColor = Color.FromArgb(46, 164, 112);
                else btnInstall.BackColor = Color.FromArgb(189, 195, 199);
            };
            Controls.Add(btnInstall);

            btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(515, 470);
            btnCancel.Size = new Size(100, 36);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.BackColor = Color.White;
            btnCancel.Font = new Font("Microsoft YaHei UI", 10f);
            btnCancel.Cursor = Cursors.Hand;
            // Closes without setting installPathResult, so OnFormClosed skips the success message.
            btnCancel.Click += delegate { Close(); };
            Controls.Add(btnCancel);

            lblCopyright = new Label();
            lblCopyright.Text = "© 2026 示例工作室版权所有，盗版必究    版本 " + AppVer;
            lblCopyright.Location = new Point(20, 525);
            lblCopyright.Size = new Size(580, 20);
            lblCopyright.ForeColor = Color.Gray;
            lblCopyright.Font = new Font("Microsoft YaHei UI", 8f);
            Controls.Add(lblCopyright);
        }

        private void BtnInstall_Click(object sender, EventArgs e)
        {
            // Checks agreement again, although the button is normally disabled unless Agree is
            // checked.
            if (!rdoAgree.Checked)
            {
                MessageBox.Show("请先同意使用条款才能继续安装！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only empty or whitespace input is rejected here. An invalid path surfaces as an
            // exception from CreateDirectory and lands in the outer catch.
            string installPath = txtPath.Text.Trim();
            if (string.IsNullOrEmpty(installPath))
            {
                MessageBox.Show("请选择安装目录！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // A failure here or in either ExtractResource call aborts the install with an
                // error box and leaves the form open for another try; any files already written
                // stay in place.
                if (!Directory.Exists(installPath)) Directory.CreateDirectory(installPath);

                bool is64 = Environment.Is64BitOperatingSystem;
                string exeDest = Path.Combine(installPath, "文件查重助手.exe");
                // Picks the 64-bit or 32-bit app build from the operating system's bitness, not
                // from this process's bitness.
                ExtractResource(is64 ? "Embedded.AppExe64" : "Embedded.AppExe86", exeDest);
                ExtractResource("Embedded.AppIco", Path.Combine(installPath, "app.ico"));
                try
                {
                    string uninstDest = Path.Combine(installPath, "uninstall.exe");
                    // Copies the running installer so the same exe can later act as the
                    // uninstaller via /uninstall. An existing copy is left as is, and any copy
                    // error is ignored.
                    if (!File.Exists(uninstDest)) File.Copy(Application.ExecutablePath, uninstDest, true);
                }
                catch { }

                // The shortcut, Start menu and registry steps each swallow their own errors, so a
                // failure in one does not stop the others or the install.
                if (chkDesktop.Checked)
                {
                    try
                    {
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        CreateShortcut(Path.Combine(desktop, "文件查重助手.lnk"), exeDest, installPath);
                    }
                    catch { }
                }
                try
                {
                    // Start menu shortcuts go in a per-user Programs subfolder named after the
                    // app, the same folder DoUninstall removes.
                    string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                    Directory.CreateDirectory(startMenu);
                    CreateShortcut(Path.Combine(startMenu, "文件查重助手.lnk"), exeDest, installPath);
                }
                catch { }
                try
                {
                    string uninstKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + RegKey;
                    // Writing under HKEY_LOCAL_MACHINE normally needs elevation. Without it this
                    // throws, the catch skips the step, and the app is installed with no
                    // Add/Remove Programs entry.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstKey))
                    {
                        key.SetValue("DisplayName", AppName);
                        key.SetValue("DisplayVersion", AppVer);
                        key.SetValue("Publisher", "示例工作室");
                        key.SetValue("InstallLocation", installPath);
                        // Quoted so install paths with spaces still work; /uninstall is the switch
                        // Main looks for to run DoUninstall instead of the form.
                        key.SetValue("UninstallString", "\"" + Path.Combine(installPath, "uninstall.exe") + "\" /uninstall");
                        key.SetValue("DisplayIcon", exeDest);
                        // Stored as DWORD values because SetValue infers the registry type from an
                        // int. NoModify and NoRepair hide those options in the programs list, and
                        // EstimatedSize is read in kilobytes.
                        key.SetValue("NoModify", 1);
                        key.SetValue("NoRepair", 1);
                        key.SetValue("EstimatedSize", 200);
                    }
                }
                catch { }

                // Recorded before Close so OnFormClosed, which runs during Close, sees a
                // successful install.
                installPathResult = installPath;
                is64Result = is64;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("安装失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CreateShortcut(string lnkPath, string targetExe, string workDir)
        {
            // Builds the shortcut through the WScript.Shell COM object by late binding, so no
            // interop assembly is needed. If the ProgID is missing, t is null and the next call
            // throws, which every caller catches.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { targetExe });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { workDir });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { AppName });
            // Nothing reaches the disk until Save runs; the property sets above only configure the
            // shortcut object.
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }

        /// <summary>
        /// Copies one embedded resource to dest, overwriting any existing file. A missing resource
        /// throws, so the install reports an error instead of silently leaving the file out.
        /// </summary>
        private void ExtractResource(string name, string dest)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new Exception("缺少嵌入资源: " + name);
                using (FileStream f = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    s.CopyTo(f);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The base call runs first, so FormClosed subscribers are notified before the success
            // message box blocks.
            base.OnFormClosed(e);
            if (installPathResult != null)
            {
                MessageBox.Show("安装完成！\n\n系统：" + (is64Result ? "64位" : "32位") + "\n安装位置：" + installPathResult, "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A launch failure is ignored because the install itself has already succeeded.
                try { Process.Start(Path.Combine(installPathResult, "文件查重助手.exe")); } catch { }
            }
        }

        // ---------------------------------------------------------
        // 卸载（由 安装目录\uninstall.exe /uninstall 调用）
        //   1) 先删掉 桌面快捷方式 + 开始菜单文件夹（以及菜单里的快捷方式）
        //   2) 再删掉安装的文件和已空的安装目录（由批处理延后删除，避免删自己）
        // ---------------------------------------------------------
        static void DoUninstall()
        {
            // The folder of the running uninstall.exe, which is the install folder because the
            // installer copied itself there. The trailing backslash is trimmed so the batch del
            // paths and rmdir get a plain folder path.
            string instDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

            DialogResult r = MessageBox.Show(
                "即将卸载 " + AppName + "：\n" + instDir +
                "\n\n将删除程序文件和开始菜单快捷方式。\n（你的个人文件不会被删除。）\n\n确定卸载吗？",
                AppName + " 卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Any answer other than Yes leaves everything untouched.
            if (r != DialogResult.Yes) return;

            // 1) 先删快捷方式 —— 桌面快捷方式 + 开始菜单 快捷方式
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "文件查重助手.lnk"));
            // Also checks the all-users desktop, although the installer writes its shortcut to the
            // per-user desktop.
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "文件查重助手.lnk"));
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            TryDeleteFile(Path.Combine(startMenu, "文件查重助手.lnk"));
            // A non-recursive Directory.Delete only removes an empty folder, so anything else left
            // in the Start menu folder makes this step fail silently.
            try { if (Directory.Exists(startMenu)) Directory.Delete(startMenu); }
            catch { }

            // 移除"添加/删除程序"注册项
            try
            {
                // Passing false suppresses the exception when the key is already gone; other
                // errors, such as lacking rights, are swallowed by the catch.
                Registry.LocalMachine.DeleteSubKey(
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + RegKey, false);
            }
            catch { }

            // 2) 延后删除安装的文件和已空的安装目录（本进程退出后）
            string bat = Path.Combine(Path.GetTempPath(), "mhn_uninstall_" + Guid.NewGuid().ToString("N") + ".bat");
            // The batch pauses about three seconds (four pings one second apart) before the
            // deletes, to give this process time to exit and release uninstall.exe inside instDir.
            // It deletes only the files the installer put there, then removes instDir only when
            // it is empty, so files of the user's in the folder stay. chcp 65001 makes cmd read
            // the lines after it as UTF-8, so the path survives any ANSI/OEM code page. Percent
            // signs are doubled because cmd expands %NAME% inside batch files; the batch deletes
            // itself as its last line.
            string batText =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "ping 127.0.0.1 -n 4 >nul\r\n" +
                "del \"" + Path.Combine(instDir, "文件查重助手.exe").Replace("%", "%%") + "\"\r\n" +
                "del \"" + Path.Combine(instDir, "app.ico").Replace("%", "%%") + "\"\r\n" +
                "del \"" + Path.Combine(instDir, "uninstall.exe").Replace("%", "%%") + "\"\r\n" +
                "rmdir \"" + instDir.Replace("%", "%%") + "\"\r\n" +
                "del \"" + bat.Replace("%", "%%") + "\"\r\n";
            // UTF-8 without a byte-order mark, which cmd would otherwise read as part of the first
            // command.
            File.WriteAllText(bat, batText, new UTF8Encoding(false));
            // The batch is started hidden and not awaited, so this process can exit and unlock its
            // files before the deletes run.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Shown right after the batch is started; the file deletes happen only after this
            // process exits and the batch's delay passes.
            MessageBox.Show("已卸载 " + AppName + "。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        static void TryDeleteFile(string path)
        {
            // Best effort: a missing file is skipped and any delete error is ignored, so uninstall
            // carries on.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Windows Forms and the COM shell object both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The switch is matched case-insensitively anywhere in the argument list. Uninstall
            // shows only message boxes, and Main returns right after it so the installer form
            // never opens.
            if (Array.Exists(args, delegate (string a) { return a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase); }))
            {
                DoUninstall();
                return;
            }
            // Without the switch, the installer window runs until it closes, and any success
            // handling happens in OnFormClosed.
            Application.Run(new InstallerForm());
        }
    }
}
